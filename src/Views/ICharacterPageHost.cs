using System;
using System.Threading.Tasks;
using GI_Subtitles.Services.Translation;

namespace GI_Subtitles.Views
{
    /// <summary>
    /// The window hosting <see cref="CharactersPage"/>: it owns the translation pack, the current
    /// game and the build-card job the page reads live.
    /// </summary>
    public interface ICharacterPageHost
    {
        OptimizedMatcher CharacterPack { get; }
        bool IsCharacterPackReady { get; }
        string CharacterGame { get; }
        Task OpenBuildCardAsync(Action<string> note);
    }
}
