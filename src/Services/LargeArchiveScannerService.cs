/*
 * Finds large files, archives, disk images, installers and videos under chosen folders and returns
 * them largest first. NormalizeRoots removes duplicate and nested roots so no folder is walked
 * twice. ScanAsync then walks all remaining roots on one shared stack on a worker thread, matching
 * each file by extension and size against LargeArchiveScanOptions. Classify supplies each match's
 * label and badge colour, and ShouldSkipSystemFolder prunes system folders. Throttled
 * ScanProgressInfo snapshots report progress, and one final snapshot reports the summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WinFixCleanPortable.Models;

namespace WinFixCleanPortable.Services;

public class LargeArchiveScanOptions
{
    public List<string> RootPaths { get; set; } = new();
    public long MinLargeFileBytes { get; set; } = 100 * 1024 * 1024; // 100 MB
    /// <summary>
    /// Applies to both archives and disk images. The default of 0 lets any size match.
    /// </summary>
    public long MinArchiveSizeBytes { get; set; }
    public bool IncludeLargeFiles { get; set; } = true;
    public bool IncludeArchives { get; set; } = true;
    public bool IncludeDiskImages { get; set; } = true;
    /// <summary>
    /// Off by default. When on, installers and videos match from a fixed 20 MB, whatever the two
    /// size fields say.
    /// </summary>
    public bool IncludeInstallersAndMedia { get; set; }
    public bool SkipSystemFolders { get; set; } = true;
}

public class ScanProgressInfo
{
    public int FilesScanned { get; set; }
    public int MatchesFound { get; set; }
    public long TotalMatchedBytes { get; set; }
    public string CurrentFolder { get; set; } = string.Empty;
    public string StageText { get; set; } = string.Empty;
}

public class LargeArchiveScannerService
{
    /// <summary>
    /// Lookups ignore case, so ".ZIP" and ".zip" both match. Entries carry the leading dot because
    /// FileInfo.Extension returns it.
    /// </summary>
    public static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".rar", ".7z", ".tar", ".gz", ".tgz", ".bz2", ".xz", ".cab", ".zst", ".lzma", ".zipx"
    };

    public static readonly HashSet<string> DiskImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".iso", ".img", ".vhd", ".vhdx", ".wim", ".esd", ".dmg", ".bin", ".cue", ".nrg", ".mdf", ".vmdk", ".ova"
    };

    public static readonly HashSet<string> InstallerMediaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".msi", ".msix", ".msp", ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".m4v"
    };

    private static readonly HashSet<string> SystemFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "$Recycle.Bin", "System Volume Information", "Windows", "ProgramData", "Program Files", "Program Files (x86)",
        "Recovery", "PerfLogs", "$WinREAgent", "Config.Msi", "MSOCache", "Windows.old", "WinSxS"
    };

    // Drop child folders whenever their parent is already in the list, keeping order by path length ascending so
    // shallower roots claim their children first.
    public static List<string> NormalizeRoots(IEnumerable<string> paths)
    {
        // Blank and nonexistent paths are dropped. Each remaining path is made absolute and
        // stripped of a trailing separator, so "D:\Data\" and "d:\data" count as one.
        var uniq = paths.Where(p => !string.IsNullOrWhiteSpace(p) && Directory.Exists(p))
            .Select(p => Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p.Length)
            .ToList();

        var result = new List<string>();
        foreach (var path in uniq)
        {
            // Appending the separator before StartsWith stops a sibling with a shared prefix from
            // being taken as a child. "D:\Data2" does not start with "D:\Data\", so both stay.
            bool isChild = result.Any(parent =>
                path.StartsWith(parent.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            // Trimming turns a drive root "C:\" into "C:", which on its own names the drive's
            // current directory, so the separator is put back.
            if (!isChild) result.Add(path.EndsWith(':') ? path + Path.DirectorySeparatorChar : path);
        }
        return result;
    }

    // Manual-stack DFS walker. Directory.EnumerateFiles + a stack avoids the enormous memory spikes of building
    // List<string> of every single path across the drive before processing them.
    public async Task<List<ScannedFileItem>> ScanAsync(LargeArchiveScanOptions options, IProgress<ScanProgressInfo>? progress, CancellationToken ct)
    {
        return await Task.Run(() =>
        {
            var results = new List<ScannedFileItem>();
            // Roots are normalized here, so callers may pass overlapping folders; nested ones are
            // walked once through their parent.
            var roots = NormalizeRoots(options.RootPaths);

            int filesScanned = 0;
            long totalMatchedBytes = 0;
            var lastReport = DateTime.UtcNow;

            var stack = new Stack<string>();
            foreach (var r in roots)
            {
                if (System.IO.Directory.Exists(r)) stack.Push(r);
            }

            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var currentDir = stack.Pop();

                IEnumerable<string> files;
                try
                {
                    files = Directory.EnumerateFiles(currentDir);
                }
                catch
                {
                    continue;
                }

                foreach (var file in files)
                {
                    ct.ThrowIfCancellationRequested();
                    // Counts every file seen, including links and files whose details could not be
                    // read, so it can exceed the number actually measured.
                    filesScanned++;

                    try
                    {
                        var fi = new FileInfo(file);
                        if ((fi.Attributes & FileAttributes.ReparsePoint) != 0) continue;

                        long size = fi.Length;
                        string ext = fi.Extension;

                        bool isDiskImg = DiskImageExtensions.Contains(ext);
                        bool isArchive = ArchiveExtensions.Contains(ext);
                        // Installers and videos use a fixed 20 MB floor independent of the
                        // options. For example, a 50 MB .mkv matches when
                        // IncludeInstallersAndMedia is on, even though it is under the 100 MB
                        // large-file default. With that option off they count as plain large files.
                        bool isInstallerMedia = options.IncludeInstallersAndMedia && InstallerMediaExtensions.Contains(ext) && size >= 20 * 1024 * 1024;
                        bool isLarge = size >= options.MinLargeFileBytes;

                        // A file matches if any enabled rule holds. One item is added even when
                        // several rules apply, such as a 150 MB .zip that is both an archive and
                        // large.
                        bool matched =
                            (options.IncludeDiskImages && isDiskImg && size >= options.MinArchiveSizeBytes) ||
                            (options.IncludeArchives && isArchive && size >= options.MinArchiveSizeBytes) ||
                            (options.IncludeLargeFiles && isLarge) ||
                            (options.IncludeInstallersAndMedia && isInstallerMedia);

                        if (matched)
                        {
                            var (categoryName, categoryColor) = Classify(ext, isDiskImg, isArchive, isInstallerMedia);
                            var item = new ScannedFileItem
                            {
                                FileName = fi.Name,
                                FullPath = fi.FullName,
                                DirectoryPath = fi.DirectoryName ?? string.Empty,
                                Extension = string.IsNullOrEmpty(ext) ? "(none)" : ext.ToUpperInvariant(),
                                Category = categoryName,
                                BadgeColor = categoryColor,
                                SizeBytes = size,
                                LastModified = fi.LastWriteTime,
                                IsArchive = isArchive,
                                IsDiskImage = isDiskImg,
                                IsLarge = isLarge,
                                IsInstallerOrMedia = isInstallerMedia
                            };

                            results.Add(item);
                            totalMatchedBytes += size;
                        }
                    }
                    catch { }

                    // Throttle UI updates to avoid flooding the UI thread with dispatcher events.
                    if ((filesScanned & 255) == 0 && (DateTime.UtcNow - lastReport).TotalMilliseconds >= 120)
                    {
                        // The check runs only on every 256th file, because the mask tests the low
                        // eight bits, and then it also needs 120 ms since the last report. For
                        // example, at file 512, 80 ms after the previous report, nothing is sent
                        // and the next chance is file 768.
                        lastReport = DateTime.UtcNow;
                        progress?.Report(new ScanProgressInfo
                        {
                            FilesScanned = filesScanned,
                            MatchesFound = results.Count,
                            TotalMatchedBytes = totalMatchedBytes,
                            CurrentFolder = currentDir,
                            StageText = $"Scanning files... ({filesScanned:N0} checked)"
                        });
                    }
                }

                // Queue child folders
                try
                {
                    foreach (var dir in Directory.EnumerateDirectories(currentDir))
                    {
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            var dInfo = new DirectoryInfo(dir);
                            if ((dInfo.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                            // Links are never followed, and pruned system folders are never
                            // pushed, so nothing beneath them is scanned.
                            if (options.SkipSystemFolders && ShouldSkipSystemFolder(dInfo)) continue;
                            stack.Push(dir);
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // Sort by largest size first
            results.Sort((a, b) => b.SizeBytes.CompareTo(a.SizeBytes));

            // Sent after the walk whatever the throttle last allowed, so the receiver gets final
            // totals. It is missed only when cancellation throws first.
            progress?.Report(new ScanProgressInfo
            {
                FilesScanned = filesScanned,
                MatchesFound = results.Count,
                TotalMatchedBytes = totalMatchedBytes,
                CurrentFolder = string.Empty,
                StageText = $"Completed: {results.Count:N0} items found ({filesScanned:N0} files scanned)"
            });

            return results;
        }, ct);
    }

    /// <summary>
    /// The order sets precedence: disk image beats archive, which beats installer or video, and
    /// anything matched only by size is a plain large file. Within the installer and video group,
    /// only .exe, .msi, .msix and .msp are labelled Installer; the rest are labelled video.
    /// </summary>
    private static (string name, string color) Classify(string ext, bool isDiskImg, bool isArchive, bool isInstallerMedia)
    {
        if (isDiskImg) return ("ISO / Disk Image", "#EC4899");
        if (isArchive) return ("ZIP / Archive", "#F59E0B");
        if (isInstallerMedia)
        {
            if (ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".msi", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".msix", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".msp", StringComparison.OrdinalIgnoreCase)) return ("Installer", "#8B5CF6");
            return ("Large Video", "#06B6D4");
        }
        return ("Large File", "#3B82F6");
    }

    /// <summary>
    /// "$Recycle.Bin" and "System Volume Information" are skipped at any depth. The other listed
    /// names are skipped only when the grandparent is null, meaning the folder sits directly under
    /// a drive root such as C:\Windows. A folder at D:\Games\Windows is still scanned.
    /// </summary>
    private static bool ShouldSkipSystemFolder(DirectoryInfo di)
    {
        if (SystemFolderNames.Contains(di.Name))
        {
            if (di.Name.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase) ||
                di.Name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)) return true;
            // Skip Windows/Program Files roots when scanning whole C: drive
            if (di.Parent?.Parent == null) return true;
        }
        return false;
    }
}
