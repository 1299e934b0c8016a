/*
 * Plain mutable holder for a file path, support id, size in bytes and a list of notes.
 */
using System.Collections.Generic;

namespace GI_Subtitles.Services.Diagnostics;

public sealed class DiagnosticBundleResult
{
    public string FilePath { get; set; }

    public string SupportId { get; set; }

    public long SizeBytes { get; set; }
    /// <summary>
    /// Callers add to this one list; the property has no setter to replace it.
    /// </summary>
    public List<string> Notes { get; } = new();
}
