using System;
using System.IO;
using System.Text;
using System.Threading;
using GI_Subtitles.Common;
using log4net;

namespace GI_Subtitles.Services.Community
{
    /// <summary>
    /// File saves that cannot leave a half-written file behind. Every save goes
    /// through <see cref="WriteAllBytes"/>: the new content is written to a temporary
    /// file next to the target, then swapped into place.
    /// </summary>
    internal static class AtomicFile
    {
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        /// <summary>
        /// Shared by Swap and RestoreInterruptedSave. With 3, a swap waits 40 ms and then 80 ms
        /// before its third failure propagates, and a restore waits 100 ms and then 200 ms.
        /// </summary>
        private const int RestoreAttempts = 3;

        /// <summary>
        /// Saves text, UTF-8 without a starting marker, every time in the same form.
        /// </summary>
        public static void WriteAllText(string path, string contents)
            => WriteAllBytes(path, Utf8NoBom.GetBytes(contents ?? string.Empty));

        /// <summary>
        /// Saves <paramref name="bytes"/> into <paramref name="path"/> in two steps.
        /// </summary>
        /// <param name="path">Where the file should end up.</param>
        /// <param name="bytes">What to put in it.</param>
        public static void WriteAllBytes(string path, byte[] bytes)
        {
            // An empty path is rejected before anything touches the disk. Null bytes give an empty
            // file rather than an error.
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("path required", nameof(path));
            if (bytes == null)
                bytes = Array.Empty<byte>();

            // Resolved once, so the temp name, the directory created and the later tidy-up all
            // refer to the same folder.
            string full = Path.GetFullPath(path);
            string? dir = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // Unique per save - otherwise a second save, started while the first is
            // still being swapped in, would reopen the first one's file.
            string temp = full + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            try
            {
                // CreateNew fails rather than overwrite if the name is already taken, and
                // FileShare.None keeps other readers out while the file is half written.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to the disk, not just to the OS cache, before
                    // the swap. A power cut after the swap then cannot leave the target short.
                    stream.Flush(true);
                }
            }
            catch
            {
                // A failed write never reaches the target. The partial temp is removed so
                // RestoreInterruptedSave never mistakes it for a finished save.
                TryDelete(temp);
                throw;                                              // the running copy is still the old one
            }

            try
            {
                Swap(temp, full);
            }
            catch (Exception ex)
            {
                // When the target is gone, the written copy is all there is - it is
                // kept for a later restore.
                if (File.Exists(full))
                    TryDelete(temp);
                else
                    Logger.Log.Warn(Path.GetFileName(full) + " was not saved; the new copy is kept as "
                        + Path.GetFileName(temp) + ".");
                throw;
            }

            // Runs only after a successful swap. With the target present, no older .tmp of it
            // would ever be restored, so they are renamed out of the restore pattern.
            KeepLeftovers(full);
        }

        // Replaces the target with the temporary file, or moves it into place when
        // there is no target yet. A file held open by another program gets a few
        // quick retries.
        private static void Swap(string temp, string target)
        {
            // If the target vanishes between Exists and Replace, Replace throws
            // FileNotFoundException, which is an IOException, so the next attempt takes the Move
            // branch.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    if (File.Exists(target))
                        File.Replace(temp, target, destinationBackupFileName: null, ignoreMetadataErrors: true);
                    else
                        File.Move(temp, target, overwrite: true);
                    return;
                }
                catch (Exception ex) when (attempt < RestoreAttempts
                    && (ex is IOException || ex is UnauthorizedAccessException))
                {
                    // The third failure no longer passes the filter and propagates to
                    // WriteAllBytes.
                    Thread.Sleep(40 * attempt);
                }
            }
        }

        // ── What is left of a save that was interrupted ────────────────────────

        internal enum RestoreResult
        {
            /// <summary>Nothing was interrupted, or the file is fine as it is.</summary>
            NothingToRestore,
            Restored,
            /// <summary>There is a leftover, but it could not be read or put in place this time.</summary>
            Unreadable,
        }

        /// <summary>
        /// Swaps in a file that was written in full before a save was interrupted,
        /// for the caller to run before looking for <paramref name="path"/>.
        /// </summary>
        public static bool RecoverInterruptedSave(string path)
            => RestoreInterruptedSave(path) == RestoreResult.Restored;

        /// <summary>
        /// The same recovery, with its result. A leftover that cannot be read is
        /// tried again a moment later, up to <see cref="RestoreAttempts"/> times.
        /// </summary>
        public static RestoreResult RestoreInterruptedSave(string path)
        {
            // Only the final attempt passes lastAttempt, so only that one logs a failed copy.
            // Attempt 3 returns whatever it got.
            for (int attempt = 1; ; attempt++)
            {
                RestoreResult result = TryRestore(path, lastAttempt: attempt == RestoreAttempts);
                if (result != RestoreResult.Unreadable || attempt == RestoreAttempts)
                    return result;

                Thread.Sleep(100 * attempt);
            }
        }

        private static RestoreResult TryRestore(string path, bool lastAttempt)
        {
            string full;
            FileInfo? leftover = null;
            try
            {
                full = Path.GetFullPath(path);
                string? dir = Path.GetDirectoryName(full);
                // A leftover is only considered when the target is missing. While the file exists,
                // a .tmp is never preferred over it.
                if (File.Exists(full) || string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    return RestoreResult.NothingToRestore;

                // The newest temporary file written for this target.
                foreach (FileInfo candidate in new DirectoryInfo(dir)
                             .EnumerateFiles(Path.GetFileName(full) + ".*.tmp"))
                    if (leftover == null || candidate.LastWriteTimeUtc > leftover.LastWriteTimeUtc)
                        leftover = candidate;
                if (leftover == null)
                    return RestoreResult.NothingToRestore;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.Log.Warn("Could not look for an unfinished save of " + Path.GetFileName(path) + ": " + ex.Message);
                // A failed search counts as nothing to restore and is not retried. The caller then
                // treats the file as missing.
                return RestoreResult.NothingToRestore;
            }

            try
            {
                // Handed over rather than copied: the file it replaces is already gone.
                File.Move(leftover.FullName, full);
                Logger.Log.Warn(Path.GetFileName(full) + " was restored from a save that did not finish.");
                // Other leftovers of the same target are renamed aside now that it exists again.
                KeepLeftovers(full);
                return RestoreResult.Restored;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A save that created the target in the meantime is newer and is kept as it is.
                if (File.Exists(full))
                    return RestoreResult.NothingToRestore;
                // The leftover could not be moved - its content is written anew instead.
                try
                {
                    // This goes through a fresh temp and swap. The tidy-up inside WriteAllBytes
                    // then tries to rename the unmovable leftover aside.
                    WriteAllBytes(full, File.ReadAllBytes(leftover.FullName));
                    Logger.Log.Warn(Path.GetFileName(full) + " was restored from a copy of a save that did not finish ("
                        + ex.Message + ").");
                    return RestoreResult.Restored;
                }
                catch (Exception inner) when (inner is IOException || inner is UnauthorizedAccessException)
                {
                    // Earlier attempts return quietly, and RestoreInterruptedSave sleeps before
                    // trying again.
                    if (!lastAttempt)
                        return RestoreResult.Unreadable;
                    Logger.Log.Warn($"Could not restore {Path.GetFileName(full)} from {leftover.Name}, a save that did not finish "
                        + $"({inner.Message}); that file is kept and moved aside by a later save.");
                    return RestoreResult.Unreadable;
                }
            }
        }

        /// <summary>
        /// Sets a damaged file aside under a name ending in <c>.bad</c>. True when
        /// the path is free afterwards.
        /// </summary>
        public static bool SetAside(string path)
        {
            try
            {
                // A missing file counts as set aside, because the path is free.
                if (!File.Exists(path))
                    return true;
                File.Move(path, BackupName(path));
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.Log.Warn("Could not set the damaged " + Path.GetFileName(path) + " aside: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Tidies what <see cref="AtomicFile"/> may have left next to a file: temporary
        /// files of unfinished saves are kept under an <c>.unrestored-</c> name, and the
        /// backup files left by <see cref="File.Replace(string, string, string)"/> are deleted.
        /// </summary>
        private static void KeepLeftovers(string full)
        {
            try
            {
                string? dir = Path.GetDirectoryName(full);
                if (string.IsNullOrEmpty(dir))
                    return;

                // Kept names end in the stamp, not .tmp, so they drop out of both this pattern and
                // the restore search.
                foreach (string leftover in Directory.EnumerateFiles(dir, Path.GetFileName(full) + ".*.tmp"))
                    KeepUnrestored(full, leftover);

                foreach (string old in Directory.EnumerateFiles(dir, Path.GetFileName(full) + "~RF*.TMP"))
                    TryDelete(old);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.Log.Warn("Could not tidy the temp files of " + Path.GetFileName(full) + ": " + ex.Message);
            }
        }

        private static void KeepUnrestored(string full, string leftover)
        {
            // For User.json.1a2b3c4d.tmp the stamp is 1a2b3c4d, and the file becomes
            // User.json.unrestored-<UTC time to the millisecond>-1a2b3c4d.
            string stamp = Path.GetFileNameWithoutExtension(leftover);
            stamp = stamp.Substring(stamp.LastIndexOf('.') + 1);
            string kept = full + ".unrestored-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + stamp;
            try
            {
                File.Move(leftover, kept);
                Logger.Log.Warn($"The unfinished save {Path.GetFileName(leftover)} was kept as {Path.GetFileName(kept)}.");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Another save still has it in use.
            }
        }

        /// <summary>
        /// Writes <paramref name="contents"/> next to a file that could not be read,
        /// so nothing is lost for good. Null when even that copy cannot be written.
        /// </summary>
        public static string? KeepCopyAside(string path, string contents)
        {
            // This goes through WriteAllText, so the copy itself is never left half written.
            string backup = BackupName(path);
            try
            {
                WriteAllText(backup, contents);
                return backup;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.Log.Warn("Could not keep a copy of the damaged " + Path.GetFileName(path) + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// <c>.bad</c> next to <paramref name="path"/> when nothing has been set aside
        /// yet, otherwise a <c>.bad</c> name stamped with the current time.
        /// </summary>
        private static string BackupName(string path)
        {
            string bad = path + ".bad";
            if (!File.Exists(bad))
                return bad;
            // The stamp is UTC to the millisecond, for example User.json.<yyyyMMddHHmmssfff>.bad,
            // so an earlier .bad keeps its name.
            return path + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bad";
        }

        /// <summary>
        /// Never throws. It runs inside catch blocks, where the original exception must be the one
        /// that propagates.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                Logger.Log.Warn("Could not delete temp file " + Path.GetFileName(path) + ": " + ex.Message);
            }
        }
    }
}
