/*
 * Describes six junk categories, measures them, and deletes exactly what was measured.
 * BuildDefaultCategories produces the items with display paths and default selection. AnalyzeAsync
 * walks each category's folders on a worker thread and stores every counted file in the item's
 * FilePaths, along with size, count and status. CleanSelectedAsync deletes those stored paths for
 * selected items and then clears them, so cleaning depends on a prior analysis. The recycle bin is
 * handled apart through ShellFileHelper and is queried fresh on both passes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WinFixCleanPortable.Helpers;
using WinFixCleanPortable.Models;

namespace WinFixCleanPortable.Services;

public class JunkCleanerService
{
    /// <summary>
    /// Builds a fresh list on each call. The Id strings are the keys both later methods switch on,
    /// so renaming one here breaks both. PathsSummary is display text only: AnalyzeAsync chooses
    /// the scanned folders again, and for crash dumps it also includes the Windows Minidump folder.
    /// </summary>
    public List<JunkCategoryItem> BuildDefaultCategories()
    {
        var userTemp = Path.GetTempPath();
        var winDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
        var localApp = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);

        return new List<JunkCategoryItem>
        {
            new()
            {
                Id = "user_temp", Name = "User Temporary Files",
                Description = "App installers, cache files, and temporary working data created by programs.",
                PathsSummary = userTemp, RequiresAdmin = false, IsSelected = true
            },
            new()
            {
                Id = "win_temp", Name = "Windows System Temp",
                Description = "Temporary files created by Windows services and installers.",
                PathsSummary = Path.Combine(winDir, "Temp"), RequiresAdmin = true, IsSelected = true
            },
            new()
            {
                Id = "win_update", Name = "Windows Update Download Cache",
                Description = "Old downloaded Windows Update packages stored in SoftwareDistribution\\Download.",
                PathsSummary = Path.Combine(winDir, "SoftwareDistribution", "Download"),
                RequiresAdmin = true, IsSelected = false
            },
            new()
            {
                Id = "crash_dumps", Name = "Crash Dumps & Error Logs",
                Description = "Application crash dump (.dmp) files and Windows minidumps.",
                PathsSummary = Path.Combine(localApp, "CrashDumps"), RequiresAdmin = false, IsSelected = true
            },
            new()
            {
                Id = "prefetch", Name = "Windows Prefetch Cache",
                Description = "Old application launch trace files (Windows rebuilds needed ones automatically).",
                PathsSummary = Path.Combine(winDir, "Prefetch"), RequiresAdmin = true, IsSelected = false
            },
            new()
            {
                Id = "recycle_bin", Name = "Windows Recycle Bin",
                Description = "Deleted files currently waiting inside the Recycle Bin across all drives.",
                PathsSummary = "All Drives ($Recycle.Bin)", RequiresAdmin = false, IsSelected = false
            }
        };
    }

    /// <summary>
    /// Analyzes every category regardless of IsSelected. It writes results straight into the given
    /// items from a thread-pool thread.
    /// </summary>
    public async Task AnalyzeAsync(List<JunkCategoryItem> categories, System.IProgress<string>? progress, System.Threading.CancellationToken ct = default)
    {
        await Task.Run(() =>
        {
            var winDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
            var localApp = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);

            foreach (var c in categories)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report($"Analyzing {c.Name}...");
                // Cleared first so a re-analysis replaces, rather than appends to, the list that
                // CleanSelectedAsync deletes from.
                c.FilePaths.Clear();

                if (c.Id == "recycle_bin")
                {
                    var (bytes, count) = ShellFileHelper.QueryRecycleBin();
                    c.SizeBytes = bytes;
                    // The count is clamped to the int range before assignment, while the status
                    // text uses the unclamped count.
                    c.FileCount = (int)System.Math.Min(count, int.MaxValue);
                    c.Status = count > 0 ? $"Ready ({count:N0} items)" : "Empty";
                    continue;
                }

                var paths = c.Id switch
                {
                    "user_temp"    => new[] { Path.GetTempPath() },
                    "win_temp"     => new[] { Path.Combine(winDir, "Temp") },
                    "win_update"   => new[] { Path.Combine(winDir, "SoftwareDistribution", "Download") },
                    "crash_dumps"  => new[] { Path.Combine(localApp, "CrashDumps"), Path.Combine(winDir, "Minidump") },
                    "prefetch"     => new[] { Path.Combine(winDir, "Prefetch") },
                    _              => System.Array.Empty<string>()
                };
                long total = 0;
                int fileCount = 0;
                bool hadAccessDenied = false;

                foreach (var path in paths)
                {
                    if (!System.IO.Directory.Exists(path)) continue;

                    // Depth-first walk with an explicit stack, so tree depth does not grow the
                    // call stack, and an error in one folder skips only that folder.
                    var stack = new System.Collections.Generic.Stack<string>();
                    stack.Push(path);

                    while (stack.Count > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        var current = stack.Pop();

                        try
                        {
                            foreach (var f in System.IO.Directory.EnumerateFiles(current))
                            {
                                try
                                {
                                    var fi = new System.IO.FileInfo(f);
                                    // Links are neither counted nor queued (see below), which
                                    // keeps the walk inside the real folder tree and stops a
                                    // junction from looping back.
                                    if ((fi.Attributes & System.IO.FileAttributes.ReparsePoint) != 0) continue;
                                    total += fi.Length;
                                    fileCount++;
                                    // Each counted file is recorded here, and this list is exactly
                                    // what CleanSelectedAsync will try to delete.
                                    c.FilePaths.Add(f);
                                }
                                catch
                                {
                                    // locked / protected files are safe to skip
                                }
                            }

                            foreach (var d in System.IO.Directory.EnumerateDirectories(current))
                            {
                                try
                                {
                                    var di = new System.IO.DirectoryInfo(d);
                                    if ((di.Attributes & System.IO.FileAttributes.ReparsePoint) != 0) continue;
                                    stack.Push(d);
                                }
                                catch { }
                            }
                        }
                        catch (System.UnauthorizedAccessException)
                        {
                            hadAccessDenied = true;
                        }
                        catch { }
                    }
                }

                c.SizeBytes = total;
                c.FileCount = fileCount;
                // "Needs Admin" appears only when nothing was found and some folder was denied.
                // For example, 3 readable files plus one denied subfolder reports "Ready (3
                // files)".
                c.Status = fileCount > 0 ? $"Ready ({fileCount:N0} files)" : (hadAccessDenied ? "Needs Admin" : "Clean");
            }
        }, ct);
    }

    /// <summary>
    /// Deletes files only, never folders, and returns totals summed across the selected categories.
    /// Cancellation throws out of the loop, so partial totals are not returned, though files
    /// already deleted stay deleted.
    /// </summary>
    public async Task<(int deleted, int failed, long bytes)> CleanSelectedAsync(List<JunkCategoryItem> categories, System.IProgress<string>? progress, System.Threading.CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            int totalDeleted = 0, totalFailed = 0;
            long totalFreed = 0;

            foreach (var c in categories.Where(c => c.IsSelected))
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report($"Cleaning {c.Name}...");

                if (c.Id == "recycle_bin")
                {
                    var (bytes, count) = ShellFileHelper.QueryRecycleBin();
                    // The bin is emptied only when the fresh query finds items. The freed size and
                    // count come from that query, not from the emptying call.
                    if (count > 0 && ShellFileHelper.EmptyRecycleBin())
                    {
                        totalFreed += bytes;
                        totalDeleted += (int)System.Math.Min(count, int.MaxValue);
                        c.SizeBytes = 0;
                        c.FileCount = 0;
                        c.Status = "Emptied";
                    }
                    else
                    {
                        // "Skipped" covers a non-empty bin that EmptyRecycleBin reported as not
                        // emptied. Nothing is added to the failed total.
                        c.Status = count == 0 ? "Already empty" : "Skipped";
                    }
                    continue;
                }

                int deleted = 0, failed = 0;
                long freedBytes = 0;

                foreach (var path in c.FilePaths)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        // A file that is already gone since analysis is skipped without counting
                        // as deleted or failed.
                        if (!System.IO.File.Exists(path)) continue;
                        // Size is read just before deletion, so freed bytes reflect the file at
                        // that moment rather than at analysis time.
                        var len = new System.IO.FileInfo(path).Length;
                        System.IO.File.Delete(path);
                        deleted++;
                        freedBytes += len;
                    }
                    catch
                    {
                        failed++; // likely in use
                    }
                }

                totalDeleted += deleted;
                totalFailed += failed;
                totalFreed += freedBytes;

                // Subtracting the freed bytes leaves the size of what remains, and clamping at 0
                // covers files that grew after analysis. For example, 500 bytes analyzed, then one
                // file grown to 600 and deleted, gives 0 rather than -100.
                c.SizeBytes = System.Math.Max(0, c.SizeBytes - freedBytes);
                // From here on, FileCount holds the number of deletions that failed.
                c.FileCount = failed;
                c.Status = $"Cleaned {deleted:N0} ({failed:N0} in-use skipped)";
                // Cleared so that a second clean without re-analysis deletes nothing and reports 0
                // cleaned.
                c.FilePaths.Clear();
            }

            return (totalDeleted, totalFailed, totalFreed);
        }, ct);
    }
}
