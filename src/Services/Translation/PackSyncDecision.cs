/*
 * Decides whether an installed pack must be downloaded, is up to date, or only needs relabelling,
 * by comparing the manifest entry already held with newly published metadata. The checks run in
 * order: a missing entry or cache means download, then a matching version and file hash means up
 * to date. Next comes the published content hash against the installed pack's hash, and last the
 * recorded published hash and size.
 */
using GI_Subtitles.Services.Network;

namespace GI_Subtitles.Services.Translation;

public static class PackSyncDecision
{
    public static (PackSyncAction Action, string Reason) Decide(
        DictionarySyncService.ManifestEntry? existing, bool localExists, FileMetadata meta,
        PackRecord? record, Func<string?>? localPackSha)
    {
        if (existing is null)
            return (PackSyncAction.Download, "new");
        if (!localExists)
            return (PackSyncAction.Download, "cache-missing");

        bool versionSame = string.Equals(existing.Version, meta.Version, StringComparison.Ordinal);
        // An empty recorded hash never counts as unchanged, so entries without one fall through to
        // the later checks.
        bool claimedUnchanged = !string.IsNullOrEmpty(existing.FileSha256)
                                && string.Equals(existing.FileSha256, meta.Sha256, StringComparison.OrdinalIgnoreCase);
        if (versionSame && claimedUnchanged)
            return (PackSyncAction.UpToDate, "up-to-date");

        string? contentSha = meta.ContentSha256;
        if (!string.IsNullOrEmpty(contentSha))
        {
            var packSha = record?.PackSha256;
            // The record's hash is preferred, and localPackSha is invoked only when the record
            // lacks one.
            if (string.IsNullOrEmpty(packSha))
                packSha = localPackSha?.Invoke();
            if (!string.IsNullOrEmpty(packSha)
                && string.Equals(packSha, contentSha, StringComparison.OrdinalIgnoreCase))
                return (PackSyncAction.Relabel, "pack_sha256 matches the installed pack");
            // Once a content hash is published, the record's published-file check below is never
            // reached.
            return (PackSyncAction.Download,
                string.IsNullOrEmpty(packSha) ? "installed pack unreadable" : "content changed (pack_sha256 differs)");
        }

        if (record is not null
            && !string.IsNullOrEmpty(record.DistSha256)
            && string.Equals(record.DistSha256, meta.Sha256, StringComparison.OrdinalIgnoreCase)
            && record.DistSize == meta.Size)
            return (PackSyncAction.Relabel, "same published file (file_sha256 and size)");

        // A version change is reported first, then a missing recorded hash, then a differing hash.
        var reason = !versionSame ? $"version {existing.Version}→{meta.Version}"
                   : string.IsNullOrEmpty(existing.FileSha256) ? "sha-unrecorded (legacy manifest)"
                   : "content-changed (sha differs)";
        return (PackSyncAction.Download, reason);
    }
}
