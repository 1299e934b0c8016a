using GI_Subtitles.Services.Security;

namespace GI_Subtitles;

/// <summary>The one licence holder the whole program asks for the activation.</summary>
public partial class App
{
    public static LicenseService LicenseService { get; } = new();
}
