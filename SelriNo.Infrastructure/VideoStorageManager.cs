/*
 * Keeps a video folder's total size at or under a byte limit by deleting the oldest finished
 * clips, and reports the folder's current usage. The public entry points first validate the root
 * and then wait on one shared single-slot semaphore, which is also held while publishing clips, so
 * scanning, cleanup and publishing never overlap within this class. Scan walks the tree and
 * collects video files. Enforce deletes the oldest collected files first, skipping locked ones,
 * then rescans to confirm the total. Every touched path is checked against the root, and folders
 * that are reparse points are refused.
 */
using SelriNo.Core;

namespace SelriNo.Infrastructure;

public static class VideoStorageManager
{
    /// <summary>
    /// Decimal gigabytes, not binary ones: 2.5 GB becomes 2,500,000,000 bytes.
    /// </summary>
    private const long BytesPerGb = 1_000_000_000;
    private static readonly SemaphoreSlim CleanupGate = new(1, 1);
    /// <summary>
    /// The case-insensitive comparer lets ".MP4" match ".mp4".
    /// </summary>
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mkv", ".mov", ".avi", ".webm", ".wmv", ".asf", ".mpeg", ".mpg",
        ".ts", ".mts", ".m2ts", ".3gp", ".3g2", ".flv"
    };
    /// <summary>
    /// Incomplete marks names ending in ".partial.mp4". Such files count toward usage but are never
    /// deleted.
    /// </summary>
    private sealed record VideoFile(string Path, long Length, DateTime CreatedUtc, bool Incomplete);

    /// <summary>
    /// Requires an absolute path, normalizes it, and rejects the drive or share root itself. For
    /// example, "D:\Videos\" returns "D:\Videos", while "D:\" throws.
    /// </summary>
    public static string ValidateRoot(string root)
    {
        if (!Path.IsPathFullyQualified(root)) throw new ArgumentException("Choose an absolute video folder path.");
        string full = TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (string.Equals(full, TrimEndingDirectorySeparator(Path.GetPathRoot(full)!), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Choose a dedicated video folder below the drive/share root, such as D:\\ValsalinVideos.");
        return full;
    }

    /// <summary>Drops one trailing separator unless the path is a root; Mono lacks the Path method.</summary>
    private static string TrimEndingDirectorySeparator(string path) =>
        path.Length > Path.GetPathRoot(path)!.Length ? path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : path;

    public static async Task EnsureWithinLimitAsync(string root, decimal maximumGb, CancellationToken cancellation)
    {
        if (maximumGb < AppSettings.MinimumStorageGb || maximumGb > AppSettings.MaximumStorageGbAllowed)
            throw new RecordingException("Maximum Storage is invalid. Choose a value from 0.1 to 1,000,000 GB in Settings.");
        string fullRoot = ValidateRoot(root);
        // checked makes an out-of-range product throw rather than wrap around.
        long maximumBytes = checked((long)(maximumGb * BytesPerGb));
        await CleanupGate.WaitAsync(cancellation).ConfigureAwait(false);
        // Only IO and access errors are rewrapped. The low 16 bits of HResult are reported as the
        // Windows error code.
        try { await Task.Run(() => Enforce(fullRoot, maximumBytes, cancellation), cancellation).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { if (ex is RecordingException) throw; throw new RecordingException($"Could not check or limit video storage in {fullRoot} " + $"(Windows error {ex.HResult & 0xFFFF}). Recording was not started."); }
        finally { CleanupGate.Release(); }
    }

    public static async Task<long> GetUsageAsync(string root, CancellationToken cancellation)
    {
        string fullRoot = ValidateRoot(root);
        await CleanupGate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                // If the root does not exist yet, usage is 0 rather than an error.
                try { File.GetAttributes(fullRoot); } catch (DirectoryNotFoundException) { return 0L; } catch (FileNotFoundException) { return 0L; }
                return Scan(fullRoot, cancellation).Sum(file => file.Length);
            }, cancellation).ConfigureAwait(false);
        }
        finally { CleanupGate.Release(); }
    }

    /// <summary>
    /// Runs the caller's action under the same gate, so clips never appear in the middle of a scan
    /// or deletion pass. This wait cannot be cancelled.
    /// </summary>
    internal static async Task PublishClipsAsync(Action publish)
    {
        await CleanupGate.WaitAsync().ConfigureAwait(false);
        try { publish(); } finally { CleanupGate.Release(); }
    }

    private static void Enforce(string root, long maximumBytes, CancellationToken cancellation)
    {
        List<VideoFile> files = Scan(root, cancellation);
        long used = files.Sum(file => file.Length);
        if (used <= maximumBytes) return;
        // Oldest creation time goes first. Path breaks ties, so the order stays the same from run
        // to run.
        foreach (VideoFile file in files.Where(file => !file.Incomplete).OrderBy(file => file.CreatedUtc)
                                       .ThenBy(file => file.Path, StringComparer.OrdinalIgnoreCase))
        {
            cancellation.ThrowIfCancellationRequested();
            if (used <= maximumBytes) return;
            // Rechecks the boundary and the parent chain right before deleting, because the folder
            // may have changed since the scan.
            EnsureInsideRoot(root, file.Path);
            VerifyDirectories(root, Path.GetDirectoryName(file.Path)!);
            try
            {
                // An entry that has become a folder or link is not opened, but its scanned length
                // still comes off the running total. The rescan below settles the real figure.
                if ((File.GetAttributes(file.Path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                { used -= file.Length; continue; }
                using FileStream exclusive = new(file.Path, FileMode.Open, FileAccess.Read, FileShare.None,
                    1, FileOptions.DeleteOnClose);
                // FileShare.None makes the open fail while anyone else holds the file, and
                // DeleteOnClose removes the file when the stream is disposed.
                used -= file.Length;
            }
            catch (FileNotFoundException) { used -= file.Length; }
            catch (DirectoryNotFoundException) { used -= file.Length; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { /* Locked/read-only: preserve it, continue with newer deletion candidates. */ }
            if (used <= maximumBytes) return;
        }
        // Rescans because the running total only estimates what was freed.
        used = Scan(root, cancellation).Sum(file => file.Length);
        if (used > maximumBytes)
            throw new RecordingException($"Video storage is {(decimal)used / BytesPerGb:0.00} GB, above the " +
                $"{(decimal)maximumBytes / BytesPerGb:0.##} GB limit. Could not free enough space: remaining clips " +
                "are active/incomplete, locked or cannot be deleted. Stop other recordings, release open clips, or " +
                "increase Maximum Storage. Recording was not started.");
    }

    /// <summary>
    /// Walks the tree with an explicit stack instead of recursion. Access errors are not ignored,
    /// so they propagate to the callers. Hidden and system files are included.
    /// </summary>
    private static List<VideoFile> Scan(string root, CancellationToken cancellation)
    {
        List<VideoFile> files = [];
        Stack<string> folders = new();
        folders.Push(root);
        EnumerationOptions options = new()
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = false,
            AttributesToSkip = 0,
            ReturnSpecialDirectories = false
        };
        while (folders.TryPop(out string? folder))
        {
            cancellation.ThrowIfCancellationRequested();
            VerifyDirectories(root, folder);
            foreach (FileSystemInfo entry in new DirectoryInfo(folder).EnumerateFileSystemInfos("*", options))
            {
                cancellation.ThrowIfCancellationRequested();
                EnsureInsideRoot(root, entry.FullName);
                try
                {
                    FileAttributes attributes = entry.Attributes;
                    // Reparse points, whether files or folders, are neither followed nor counted.
                    if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
                    if ((attributes & FileAttributes.Directory) != 0) { folders.Push(entry.FullName); continue; }
                    // Extension is the final suffix only, so "clip.partial.mp4" is kept as ".mp4".
                    if (entry is not FileInfo file || !VideoExtensions.Contains(file.Extension)) continue;
                    files.Add(new(file.FullName, file.Length, file.CreationTimeUtc,
                        file.Name.EndsWith(".partial.mp4", StringComparison.OrdinalIgnoreCase)));
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
            }
        }
        return files;
    }

    /// <summary>
    /// With root D:\V, "D:\V\a\x.mp4" gives "a\x.mp4" and passes. "D:\W\x" gives "..\W\x" and
    /// throws, and a path on another drive comes back fully qualified and also throws.
    /// </summary>
    private static void EnsureInsideRoot(string root, string path)
    {
        string relative = Path.GetRelativePath(root, Path.GetFullPath(path));
        if (Path.IsPathFullyQualified(relative) || relative == ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
            relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
            throw new RecordingException("Storage cleanup encountered a path outside the configured video folder. Recording was not started.");
    }
    /// <summary>
    /// Walks upward from directory to root, testing each level including the root. For D:\V\a\b it
    /// checks b, then a, then V. Running past the drive root without a match throws.
    /// </summary>
    private static void VerifyDirectories(string root, string directory)
    {
        EnsureInsideRoot(root, directory);
        string current = directory;
        while (true)
        {
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new RecordingException("Storage cleanup cannot use symbolic-link or junction folders. " +
                    "Choose a regular video folder in Settings.");
            if (string.Equals(current, root, StringComparison.OrdinalIgnoreCase)) return;
            current = Path.GetDirectoryName(current) ?? throw new RecordingException(
                "Could not verify the video folder boundary. Recording was not started.");
        }
    }
}
