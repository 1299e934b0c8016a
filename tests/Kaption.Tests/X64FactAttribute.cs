using System.Runtime.InteropServices;

namespace Kaption.Tests;

/// <summary>A test that needs OpenCV's native runtime, which is packaged here for x64 processes only.</summary>
public sealed class X64FactAttribute : FactAttribute
{
    public X64FactAttribute()
    {
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            Skip = "OpenCV's native runtime is packaged for x64 only (OpenCvSharp4.official.runtime.linux-x64).";
    }
}
