using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Kaption.Tests;

/// <summary>The resource dictionaries against the keys the source under src/ looks up.</summary>
public class StringResourceTests
{
    private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
    private static readonly string Src = FindSrc();

    /// <summary>
    /// Lookups with no fallback: XAML resource references; the keys handed to FindResource or
    /// SetResourceReference; and "Prefix_Name" keys carried as data, unless an English text or an
    /// <c>english.Word</c> follows as their fallback, or they go to TryFindResource.
    /// </summary>
    private static readonly Regex XamlLookup = new(@"\{(?:Dynamic|Static)Resource\s+(\w+)\}");
    private static readonly Regex[] CodeLookups =
    [
        new(@"(?<!Try)FindResource\(""(\w+)""\)"),
        new(@"(?<=SetResourceReference\([^;]*)""(\w+)"""),
        new(@"(?<!TryFindResource\()""([A-Za-z]*[a-z]_[A-Z0-9]\w*[A-Za-z0-9])""(?!\s*,\s*(\$?""[^""_]*""|\w+\.\w+\)))"),
    ];

    [Fact]
    public void Both_languages_hold_the_same_keys()
    {
        var english = KeysIn(Path.Combine(Src, "Resources", "Strings.en-US.xaml"));
        Assert.NotEmpty(english);
        Assert.Equal(english.Order(), KeysIn(Path.Combine(Src, "Resources", "Strings.pl-PL.xaml")).Order());
    }

    /// <summary>Strings are found in the Strings files; brushes, styles and templates in the other dictionaries.</summary>
    [Fact]
    public void Every_key_looked_up_without_a_fallback_is_defined()
    {
        var defined = Files(Src, "*.xaml").SelectMany(KeysIn).ToHashSet();
        // The C# under Themes/ builds the dictionaries rather than looking keys up in them.
        var code = new[] { "Views", "Services" }.SelectMany(d => Files(Path.Combine(Src, d), "*.cs")).Select(File.ReadAllText);
        var lookedUp = Files(Src, "*.xaml").Select(File.ReadAllText).SelectMany(x => Matches(XamlLookup, x))
            .Concat(code.SelectMany(c => CodeLookups.SelectMany(r => Matches(r, c))));
        Assert.Empty(lookedUp.Where(k => !defined.Contains(k)).Distinct().Order());
    }

    private static IEnumerable<string> Matches(Regex regex, string text) =>
        regex.Matches(text).Select(m => m.Groups[1].Value);

    private static HashSet<string> KeysIn(string xaml) =>
        XDocument.Load(xaml).Descendants().Select(e => (string?)e.Attribute(Xaml + "Key")).OfType<string>().ToHashSet();

    private static IEnumerable<string> Files(string dir, string pattern) =>
        Directory.EnumerateFiles(dir, pattern, SearchOption.AllDirectories)
            .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                        && !f.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"));

    private static string FindSrc()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "Kaption.csproj")))
            dir = dir.Parent ?? throw new DirectoryNotFoundException("src/Kaption.csproj not found above the test output.");
        return Path.Combine(dir.FullName, "src");
    }
}
