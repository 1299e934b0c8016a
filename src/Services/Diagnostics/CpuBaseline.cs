using System;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Text;

namespace GI_Subtitles.Services.Diagnostics;

/// <summary>
/// Reading the CPU's feature bits and describing them, next to what the runtime enables,
/// for the reports.
/// </summary>
public static class CpuBaseline
{
    /// <summary>
    /// Whether this process runs as x86 or x64, the only architectures CPUID is read on.
    /// </summary>
    private static bool IsX86 =>
        RuntimeInformation.ProcessArchitecture is Architecture.X86 or Architecture.X64;

    /// <summary>
    /// What the CPU reports about itself, ignoring the OS. Null means "no CPUID on this CPU",
    /// which is a different sentence from "CPUID says zero".
    /// </summary>
    public static CpuFeatures? ReadHardware()
    {
        // CPUID exists only on x86 and x64; elsewhere there is no reading at all, hence null.
        if (!IsX86) return null;
        try
        {
            int maxLeaf = X86Base.CpuId(0, 0).Eax;
            // The extended max leaf is read regardless; the unsigned compare below decides whether
            // it is usable.
            int maxExtLeaf = X86Base.CpuId(unchecked((int)0x80000000), 0).Eax;
            // Leaves above the reported maximum are not queried; their bits read as zero, so the
            // features count as absent.
            int leaf1Ecx = maxLeaf >= 1 ? X86Base.CpuId(1, 0).Ecx : 0;
            int leaf7Ebx = maxLeaf >= 7 ? X86Base.CpuId(7, 0).Ebx : 0;
            // Compared as unsigned because extended leaf numbers have the top bit set and are
            // negative as int.
            int ext1Ecx = unchecked((uint)maxExtLeaf) >= 0x80000001u
                ? X86Base.CpuId(unchecked((int)0x80000001), 0).Ecx : 0;
            return CpuFeatures.FromCpuid(leaf1Ecx, leaf7Ebx, ext1Ecx);
        }
        catch (PlatformNotSupportedException)
        {
            // Thrown when X86Base is not supported by this runtime even on an x86 process.
            return null;
        }
    }

    /// <summary>
    /// CPUID.80000002H..80000004H (EAX:EBX:ECX:EDX each): the 48-byte NUL-padded processor brand.
    /// Empty when the leaves or the instruction are unavailable.
    /// </summary>
    public static string ReadBrand()
    {
        if (!IsX86) return "";
        try
        {
            // All three brand leaves up to 80000004H must exist, otherwise there is no brand.
            if (unchecked((uint)X86Base.CpuId(unchecked((int)0x80000000), 0).Eax) < 0x80000004u) return "";

            var bytes = new byte[48];
            for (int part = 0; part < 3; part++)
            {
                var regs = X86Base.CpuId(unchecked((int)(0x80000002 + part)), 0);
                // Each leaf fills 16 bytes in EAX, EBX, ECX, EDX order; part 2 writes bytes 32 to
                // 47.
                BitConverter.TryWriteBytes(bytes.AsSpan(part * 16), regs.Eax);
                BitConverter.TryWriteBytes(bytes.AsSpan(part * 16 + 4), regs.Ebx);
                BitConverter.TryWriteBytes(bytes.AsSpan(part * 16 + 8), regs.Ecx);
                BitConverter.TryWriteBytes(bytes.AsSpan(part * 16 + 12), regs.Edx);
            }
            // Trailing NULs are removed before trimming, since Trim alone does not strip them.
            return Encoding.ASCII.GetString(bytes).TrimEnd('\0').Trim();
        }
        catch (PlatformNotSupportedException)
        {
            return "";
        }
    }

    /// <summary>
    /// "CPU: brand; level …; AVX …, AVX2 …; runtime .NET …" for the reports.
    /// </summary>
    public static string DescribeCurrent() =>
        Describe(ReadBrand(), ReadHardware(), Avx.IsSupported, Avx2.IsSupported, Environment.Version);

    /// <summary>
    /// Takes the readings as values rather than reading them again, so every shape of
    /// answer is testable.
    /// </summary>
    public static string Describe(string brand, CpuFeatures? hardware, bool runtimeAvx, bool runtimeAvx2, Version runtime)
    {
        var sb = new StringBuilder("CPU: ");
        // A missing brand is written as "(no name)" so the line keeps its shape.
        sb.Append(string.IsNullOrWhiteSpace(brand) ? "(no name)" : brand.Trim());
        sb.Append("; level ").Append(hardware is { } f ? LevelName(f.Level) : "unknown");
        sb.Append("; AVX ").Append(YesNo(runtimeAvx, hardware?.Avx));
        sb.Append(", AVX2 ").Append(YesNo(runtimeAvx2, hardware?.Avx2));
        sb.Append("; runtime .NET ").Append(runtime);
        // The note appears only when AVX2 is off in this process on runtime major version 11 or
        // later.
        if (!runtimeAvx2 && runtime.Major >= 11)
            sb.Append(
                ". Without AVX2 the runtime compiles its precompiled start-up code again: expect a slower start");
        return sb.ToString();
    }

    /// <summary>
    /// The level by its conventional name ("x86-64-v2" and so on).
    /// </summary>
    public static string LevelName(X86Level level) => level switch
    {
        X86Level.V1 => "x86-64-v1",
        X86Level.V2 => "x86-64-v2",
        X86Level.V3 => "x86-64-v3",
        _ => "unknown",
    };

    // Names the runtime switch, and whether the CPU itself has the capability when the
    // switch is off. `hardware` is null when there was no CPUID to read.
    private static string YesNo(bool runtime, bool? hardware) => runtime
        ? "yes"
        : hardware == true
            ? "no (the CPU has it; turned off for this process)"
            : "no";
}
