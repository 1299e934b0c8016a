namespace GI_Subtitles.Core.Settings
{
    /// <summary>Where a view model reads and writes its settings; tests hand in their own.</summary>
    public interface ISettingsStore
    {
        T Get<T>(string key, T defaultValue);

        void Set<T>(string key, T value);
    }
}
