/*
 * Checks that the embedded manifests load as exactly these five ids, that each reports no
 * problems, and that a GameRegistry built from them returns the same instance by game id, by wire
 * id and by every alias.
 */
using GI_Subtitles.Services.Games;

namespace Kaption.Tests;

public class GameManifestTests
{
    [Fact]
    public void Every_shipped_manifest_loads_and_the_registry_finds_it_by_id_alias_and_wire_id()
    {
        var manifests = GameManifestLoader.LoadEmbedded();
        Assert.Equal(new[] { "endfield", "genshin", "starrail", "wuwa", "zzz" },
            manifests.Select(m => m.Id).OrderBy(id => id, StringComparer.Ordinal));

        var registry = GameRegistry.FromManifests(manifests);
        foreach (var m in manifests)
        {
            Assert.Empty(GameManifestLoader.Problems(m));
            Assert.Same(m, registry.Find(m.GameId));
            Assert.Same(m, registry.FindByWireId(m.Id));
            // Aliases may be null, in which case an empty array stands in so there is simply
            // nothing to check.
            Assert.All(m.Aliases ?? Array.Empty<string>(), alias => Assert.Same(m, registry.Find(alias)));
        }
    }
}
