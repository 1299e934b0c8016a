/*
 * Lists Run entries to delete and an optional command to set.
 */
namespace GI_Subtitles.Services.Startup;

public sealed record RunKeyPlan(IReadOnlyList<string> Delete, string? SetCommand)
{
    public bool IsNoOp => Delete.Count == 0 && SetCommand is null;
}
