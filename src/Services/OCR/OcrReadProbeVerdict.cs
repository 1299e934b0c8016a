namespace GI_Subtitles.Services.OCR
{
    /// <summary>What the read check on the GPU and on the CPU says about the GPU, as <see cref="OcrReadProbe.Decide"/> gives it.</summary>
    internal enum OcrReadProbeVerdict
    {
        /// <summary>No definite answer: a check did not run, or neither read.</summary>
        Inconclusive,
        GpuReads,
        /// <summary>The GPU did not read the word that the CPU did.</summary>
        GpuUnreadableCpuReads,
    }
}
