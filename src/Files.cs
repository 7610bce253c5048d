/*
 * Provides file helpers: PatientlyAsync reruns an action on a worker thread while it keeps failing
 * with IO or access errors; Delete removes a file or a whole folder tree; Size adds up the bytes
 * under a folder; Copy mirrors a folder tree.
 */
using System.IO;

namespace RecompCook;

/// <summary>
/// Little filesystem helpers shared by the uninstaller and the updater.
/// </summary>

public static class Files {
        // The game is running, or Defender is scanning, or Explorer is in the
        // folder; give it a moment and try again.
        public static async Task PatientlyAsync(Action what, CancellationToken ct) {
                // Makes up to 20 attempts, 500 ms apart; the 20th failure, or any other kind of
                // exception, propagates, and cancellation stops both the run and the wait.
                for (var attempt = 1; ; attempt++) {
                        try {
                                await Task.Run(what, ct);
                                return;
                        } catch (Exception ex) when (attempt < 20 && ex is IOException or UnauthorizedAccessException) {
                                await Task.Delay(500, ct);
                        }
                }
        }

        public static void Delete(string path) {
                if (File.Exists(path)) {
                        // Resetting the attributes first lets a read-only file be deleted.
                        File.SetAttributes(path, FileAttributes.Normal);
                        File.Delete(path);
                        return;
                }
                if (!Directory.Exists(path)) return;
                foreach (var item in new DirectoryInfo(path).EnumerateFileSystemInfos()) {
                        // A reparse point such as a junction is deleted as an entry rather than
                        // followed, so its target stays intact.
                        if (item is DirectoryInfo && (item.Attributes & FileAttributes.ReparsePoint) == 0)
                                Delete(item.FullName);
                        else {
                                if ((item.Attributes & FileAttributes.ReadOnly) != 0)
                                        item.Attributes &= ~FileAttributes.ReadOnly;
                                item.Delete();
                        }
                }
                // By now the folder is empty, so this non-recursive delete can succeed.
                Directory.Delete(path);
        }

        /// <summary>
        /// Counts a missing folder as 0 and skips inaccessible entries and reparse points.
        /// </summary>
        public static double Size(string path) => Directory.Exists(path)
                ? new DirectoryInfo(path)
                        .EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint })
                        .Sum(f => (double)f.Length)
                : 0;

        /// <summary>
        /// Files already at the target are overwritten, and extra files there are left in place.
        /// </summary>
        public static void Copy(string from, string to) {
                Directory.CreateDirectory(to);
                foreach (var dir in Directory.GetDirectories(from))
                        Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
                foreach (var file in Directory.GetFiles(from))
                        File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite: true);
        }
}
