/*
 * Passes ISettingsStore calls to Config, sharing its cache and whole-file save; the private
 * constructor leaves Instance the only store.
 */
namespace GI_Subtitles.Core.Settings
{
    /// <summary>The settings store over the program's config.json.</summary>
    public sealed class ConfigSettingsStore : ISettingsStore
    {
        public static readonly ConfigSettingsStore Instance = new();

        private ConfigSettingsStore() { }

        public T Get<T>(string key, T defaultValue) => Config.Config.Get(key, defaultValue);

        public void Set<T>(string key, T value) => Config.Config.Set(key, value);
    }
}
