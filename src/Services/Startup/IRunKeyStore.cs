namespace GI_Subtitles.Services.Startup;

/// <summary>
/// The user's Run key as name/command pairs, behind an interface so the startup plan can be applied
/// without the registry.
/// </summary>
public interface IRunKeyStore
{
    IReadOnlyDictionary<string, string> ReadAll();

    void Set(string name, string command);

    void Delete(string name);
}
