namespace GI_Subtitles.Services.Diagnostics;

/// <summary>The x86-64 microarchitecture levels, in order, so a CPU's level can be compared with the one required.</summary>
public enum X86Level
{
    V1 = 1,
    V2,
    V3,
}
