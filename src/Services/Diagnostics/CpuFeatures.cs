namespace GI_Subtitles.Services.Diagnostics;

/// <summary>
/// The CPUID bits this application looks at, already read out of the hardware.
/// The fields are named after what their bits are, as in the architecture manuals.
/// </summary>
/// <remarks>
/// The "meets" comparisons test the bits each level is named for.
/// </remarks>
/// <param name="Cx16">CPUID.01H:ECX.CX16 [bit 13].</param>
/// <param name="Popcnt">CPUID.01H:ECX.POPCNT [bit 23].</param>
/// <param name="Sse3">CPUID.01H:ECX.SSE3 [bit 0].</param>
/// <param name="Ssse3">CPUID.01H:ECX.SSSE3 [bit 9].</param>
/// <param name="Sse41">CPUID.01H:ECX.SSE4.1 [bit 19].</param>
/// <param name="Sse42">CPUID.01H:ECX.SSE4.2 [bit 20].</param>
/// <param name="OsXsave">CPUID.01H:ECX.OSXSAVE [bit 27].</param>
/// <param name="Avx">CPUID.01H:ECX.AVX [bit 28].</param>
/// <param name="Avx2">CPUID.(EAX=07H,ECX=0):EBX.AVX2 [leaf 7, bit 5].</param>
/// <param name="Bmi1">CPUID.(EAX=07H,ECX=0):EBX.BMI1 [leaf 7, bit 3].</param>
/// <param name="Bmi2">CPUID.(EAX=07H,ECX=0):EBX.BMI2 [leaf 7, bit 8].</param>
/// <param name="F16c">CPUID.01H:ECX.F16C [bit 29].</param>
/// <param name="Fma">CPUID.01H:ECX.FMA [bit 12].</param>
/// <param name="Lzcnt">CPUID.(EAX=80000001H):ECX.LZCNT [extended leaf 1, bit 5].</param>
/// <param name="Movbe">CPUID.01H:ECX.MOVBE [bit 22].</param>
public readonly record struct CpuFeatures(
    bool Cx16,
    bool Popcnt,
    bool Sse3,
    bool Ssse3,
    bool Sse41,
    bool Sse42,
    bool OsXsave,
    bool Avx,
    bool Avx2,
    bool Bmi1,
    bool Bmi2,
    bool F16c,
    bool Fma,
    bool Lzcnt,
    bool Movbe)
{
    /// <summary>
    /// x86-64-v2: CMPXCHG16B, POPCNT, SSE3, SSSE3, SSE4.1, SSE4.2.
    /// </summary>
    public bool MeetsV2 => Cx16 && Popcnt && Sse3 && Ssse3 && Sse41 && Sse42;

    /// <summary>
    /// x86-64-v3: v2 plus OSXSAVE, AVX, AVX2, BMI1, BMI2, F16C, FMA, LZCNT and MOVBE.
    /// This value is about the CPU, not whether the OS offers it to this process.
    /// </summary>
    public bool MeetsV3 => MeetsV2 && OsXsave && Avx && Avx2 && Bmi1 && Bmi2 && F16c && Fma && Lzcnt && Movbe;

    /// <summary>
    /// Each level needs the ones below, so v3 bits without full v2 still report V1.
    /// </summary>
    public X86Level Level
        => MeetsV3 ? X86Level.V3 : MeetsV2 ? X86Level.V2 : X86Level.V1;

    /// <summary>
    /// <paramref name="required"/> measured against <see cref="Level"/>. V1 always passes.
    /// </summary>
    public bool Meets(X86Level required) => required <= X86Level.V1 || Level >= required;

    /// <summary>
    /// The decoding, checkable without the instruction: takes the registers CPUID returned
    /// for leaf 1 (ECX), leaf 7 (EBX) and extended leaf 1 (ECX).
    /// </summary>
    public static CpuFeatures FromCpuid(int leaf1Ecx, int leaf7Ebx, int ext1Ecx) => new(
        Cx16: Bit(leaf1Ecx, 13),
        Popcnt: Bit(leaf1Ecx, 23),
        Sse3: Bit(leaf1Ecx, 0),
        Ssse3: Bit(leaf1Ecx, 9),
        Sse41: Bit(leaf1Ecx, 19),
        Sse42: Bit(leaf1Ecx, 20),
        OsXsave: Bit(leaf1Ecx, 27),
        Avx: Bit(leaf1Ecx, 28),
        Avx2: Bit(leaf7Ebx, 5),
        Bmi1: Bit(leaf7Ebx, 3),
        Bmi2: Bit(leaf7Ebx, 8),
        F16c: Bit(leaf1Ecx, 29),
        Fma: Bit(leaf1Ecx, 12),
        Lzcnt: Bit(ext1Ecx, 5),
        Movbe: Bit(leaf1Ecx, 22));

    /// <summary>
    /// Bit 31 gives int.MinValue as the mask; the nonzero test still handles it correctly.
    /// </summary>
    private static bool Bit(int register, int bit) => (register & (1 << bit)) != 0;
}
