using System.Collections.Generic;
using System.Text.Json.Nodes;
using GI_Subtitles.Core.Config;

namespace Kaption.Tests;

public class ConfigTests
{
    [Fact]
    public void A_value_written_survives_a_reload_from_config_json()
    {
        Config.Set("Test.Size", 31);
        Assert.Equal(31, (int)JsonNode.Parse(File.ReadAllText(Config.FilePath))!["Test.Size"]!);

        // Another writer (or the user) changes the file: the next read sees it.
        var file = JsonNode.Parse(File.ReadAllText(Config.FilePath))!.AsObject();
        file["Test.Size"] = 33;
        File.WriteAllText(Config.FilePath, file.ToJsonString());
        Assert.Equal(33, Config.Get("Test.Size", 0));
    }

    [Fact]
    public void SetMany_removes_a_key_given_null_and_writes_the_rest()
    {
        Config.Set("Test.Gone", true);
        Config.SetMany(new[]
        {
            new KeyValuePair<string, object?>("Test.Gone", null),
            new KeyValuePair<string, object?>("Test.Kept", "yes"),
        });
        Assert.False(Config.Has("Test.Gone"));
        Assert.Equal("yes", Config.Get<string>("Test.Kept"));
    }

    [Fact]
    public void A_missing_or_mistyped_key_gives_the_default()
    {
        Assert.Equal(7, Config.Get("Test.Missing", 7));
        Assert.Null(Config.Get<string[]?>("Test.Missing", null));
        Config.Set("Test.Word", "seven");
        Assert.Equal(7, Config.Get("Test.Word", 7));
    }

    [Fact]
    public void The_pad_reads_as_vertical_and_horizontal()
    {
        Config.Set("Pad", new[] { 12, -4 });
        Assert.Equal(12, Config.GetPad(0));
        Assert.Equal(-4, Config.GetPadHorizontal(0));
        Config.Set("Pad", 9);
        Assert.Equal(9, Config.GetPad(0));
        Assert.Equal(0, Config.GetPadHorizontal(0));
    }
}
