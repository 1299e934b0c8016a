/*
 * Holds what is known of one DXGI adapter as an immutable record; LooksSoftware marks an adapter
 * software when flag bit 2 is set or one vendor and device pair matches, and ToString gives a
 * one-line summary.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;

namespace GI_Subtitles.Services.Capture;

/// <summary>One DXGI adapter.</summary>
internal sealed record GpuAdapterInfo(
    int Index,
    string Description,
    uint VendorId,
    uint DeviceId,
    ulong DedicatedMb,
    long Luid,
    bool IsSoftware)
{
    /// <summary>A pure function of the adapter's flags and ids.</summary>
    internal static bool LooksSoftware(uint flags, uint vendorId, uint deviceId) =>
        (flags & 2u) != 0 || (vendorId == 0x1414 && deviceId == 0x008C);

    /// <summary>
    /// Ids print as four uppercase hex digits, so device 0x8C shows as 0x008C; ", software" goes
    /// inside the closing parenthesis only when IsSoftware is true.
    /// </summary>
    public override string ToString() =>
        $"[{Index}] {Description} (vendor 0x{VendorId:X4}, device 0x{DeviceId:X4}, {DedicatedMb} MB dedicated{(IsSoftware ? ", software)" : ")")}";
}
