/*
 * Finds files with identical content under the option's target folders in three narrowing passes,
 * all run on a thread-pool task. A depth-first walk puts every eligible file in a bucket by exact
 * byte length. Buckets of two or more are split by a SHA-256 over at most the first and last 64
 * KB, and surviving sub-buckets are split again by a SHA-256 of the whole file. Each pass only
 * reads the previous pass's groups of two or more, so cheap checks discard most files before any
 * full read. Confirmed groups are ordered by wasted bytes and flattened into one row per file,
 * with throttled progress reports throughout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using WinFixCleanPortable.Helpers;
using WinFixCleanPortable.Models;

namespace WinFixCleanPortable.Services
{
    public class DuplicateFinderService
    {
        /// <summary>
        /// Colour strings handed to each result group's rows. Group N takes entry (N-1) modulo the
        /// palette length, so group 7 wraps back to the first entry.
        /// </summary>
        private static readonly string[] GroupPalette = new string[]
        {
            "#1E293B", "#172554", "#1E1B4B", "#14262E", "#271F33", "#1F2937"
        };

        // Protected Windows system directory names that the scan may skip.
        private static readonly HashSet<string> SkippedSystemDirs = new(StringComparer.OrdinalIgnoreCase)
        {
            "$Recycle.Bin",
            "System Volume Information",
            "Windows",
            "WinSxS"
        };

        // =======================================================================
        // 3-PHASE DUPLICATE FILE FINDER
        // Phase A: Size Grouping -> Phase B: Partial Hash (first/last 64KB) -> Phase C: Full SHA-256
        // =======================================================================
        public async Task<(List<DuplicateFileItem> Items, int TotalGroups, long WastedBytes)> FindDuplicatesAsync(
            DuplicateScanOptions options,
            IProgress<DuplicateScanProgress> progress,
            CancellationToken ct)
        {
            // The token given to Task.Run only stops a task that has not started yet. The
            // ThrowIfCancellationRequested calls inside stop one already running, and the caller
            // sees this as an OperationCanceledException from the awaited task.
            return await Task.Run(() =>
            {
                var roots = LargeArchiveScannerService.NormalizeRoots(options.TargetFolders);
                // Keyed by byte length; only lengths shared by two or more files go on to phase B.
                var sizeGroups = new Dictionary<long, List<FileInfo>>();
                int totalFilesScanned = 0;
                // Shared by all three phases so that progress reports go out at most once per 120
                // ms across the whole scan.
                var lastReportAt = DateTime.UtcNow;

                // An explicit stack instead of recursion gives a depth-first walk whose depth is
                // not limited by the call stack.
                var pendingDirs = new Stack<string>();
                foreach (var r in roots) pendingDirs.Push(r);

                // PHASE A: Recursively scan all target folders and group files by exact size
                while (pendingDirs.Count > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    string currentDir = pendingDirs.Pop();

                    IEnumerable<string> filePaths;
                    try
                    {
                        // A directory that cannot be listed is skipped together with everything
                        // below it, since none of its subfolders get pushed.
                        filePaths = Directory.EnumerateFiles(currentDir);
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (string filePath in filePaths)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Counted before any filter or failure, so FilesScanned includes skipped
                        // and unreadable files and exceeds the number put in buckets.
                        totalFilesScanned++;
                        try
                        {
                            FileInfo fi = new FileInfo(filePath);
                            
                            // Skip reparse points to avoid symlink loops, disk-triple-counting, and crashes
                            if ((fi.Attributes & FileAttributes.ReparsePoint) != 0)
                                continue;
                            
                            // A file is skipped when either the Hidden or the System attribute is
                            // set. Directories below are only tested for System.
                            if (options.SkipHiddenAndSystem && 
                                ((fi.Attributes & FileAttributes.System) != 0 || (fi.Attributes & FileAttributes.Hidden) != 0))
                                continue;

                            // Empty files are always excluded, even when MinFileSizeBytes is zero,
                            // so they never form a duplicate group.
                            if (fi.Length < options.MinFileSizeBytes || fi.Length == 0)
                                continue;

                            if (options.AllowedExtensions != null && options.AllowedExtensions.Count > 0)
                            {
                                // Compared against FileInfo.Extension, which includes the leading
                                // dot, using whatever comparer the set was built with.
                                if (!options.AllowedExtensions.Contains(fi.Extension))
                                    continue;
                            }

                            if (!sizeGroups.TryGetValue(fi.Length, out var group))
                            {
                                group = new List<FileInfo>(2);
                                sizeGroups[fi.Length] = group;
                            }
                            group.Add(fi);
                        }
                        catch { }

                        // The clock is only read every 256 files (low 8 bits zero), and a report
                        // is sent only if 120 ms have passed since the last one. Phase A always
                        // reports a fixed 15 percent.
                        if ((totalFilesScanned & 0xFF) == 0)
                        {
                            var elapsedMs = (DateTime.UtcNow - lastReportAt).TotalMilliseconds;
                            if (elapsedMs >= 120)
                            {
                                lastReportAt = DateTime.UtcNow;
                                progress?.Report(new DuplicateScanProgress
                                {
                                    Stage = $"Stage 1/3: Scanning folders... ({totalFilesScanned:N0} files)",
                                    FilesScanned = totalFilesScanned,
                                    PercentComplete = 15
                                });
                            }
                        }
                    }

                    // Without IncludeSubfolders only the root folders themselves are read.
                    if (options.IncludeSubfolders)
                    {
                        try
                        {
                            foreach (string subDir in Directory.EnumerateDirectories(currentDir))
                            {
                                ct.ThrowIfCancellationRequested();
                                try
                                {
                                    // A name in SkippedSystemDirs is only skipped when it sits
                                    // directly under a drive root, or when it starts with '$' or
                                    // "System Volume". C:\Windows is skipped because its parent
                                    // C:\ has no parent, while D:\Backup\Windows is still scanned
                                    // because D:\Backup has a parent.
                                    var subDirInfo = new DirectoryInfo(subDir);
                                    
                                    // Skip reparse points completely
                                    if ((subDirInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                                        continue;

                                    if (options.SkipHiddenAndSystem && 
                                        (subDirInfo.Attributes & FileAttributes.System) != 0)
                                        continue;

                                    // Defensive guard: also skip known system dirs by name
                                    if (SkippedSystemDirs.Contains(subDirInfo.Name))
                                    {
                                        // Skipped when directly under a drive root, or when it is a recycle-bin / volume-information folder
                                        if (subDirInfo.Parent?.Parent == null || 
                                            subDirInfo.Name.StartsWith('$') || 
                                            subDirInfo.Name.StartsWith("System Volume", StringComparison.OrdinalIgnoreCase))
                                            continue;
                                    }

                                    pendingDirs.Push(subDir);
                                }
                                catch { }
                            }
                        }
                        catch { }
                    }
                }

                // Filter out groups containing fewer than 2 files (singletons cannot be duplicates)
                var sizeCandidates = sizeGroups.Values.Where(g => g.Count > 1).ToList();
                // Total files across all same-size buckets; it is the denominator for phase B's
                // percentage.
                int candidateFilesCount = sizeCandidates.Sum(g => g.Count);

                progress?.Report(new DuplicateScanProgress
                {
                    Stage = $"Stage 2/3: Quick partial-hash check on {candidateFilesCount:N0} same-size candidates...",
                    FilesScanned = totalFilesScanned,
                    CandidatesCount = candidateFilesCount,
                    PercentComplete = 35
                });

                // PHASE B: Partial Hash checking (read first 64KB + last 64KB of candidate files)
                var partialGroups = new List<List<FileInfo>>();
                int processedInStageB = 0;

                foreach (var sizeGroup in sizeCandidates)
                {
                    ct.ThrowIfCancellationRequested();
                    // A fresh map per size bucket means files can only match others of the same
                    // length, so equal partial hashes from different sizes never merge.
                    var partialDict = new Dictionary<string, List<FileInfo>>();

                    foreach (var fi in sizeGroup)
                    {
                        ct.ThrowIfCancellationRequested();
                        processedInStageB++;

                        // A null result (locked, deleted or unreadable file) drops the file from
                        // all later phases.
                        string partialHash = ComputePartialHash(fi.FullName, fi.Length);
                        if (partialHash != null)
                        {
                            if (!partialDict.TryGetValue(partialHash, out var pList))
                            {
                                pList = new List<FileInfo>(2);
                                partialDict[partialHash] = pList;
                            }
                            pList.Add(fi);
                        }

                        // The clock is checked every 32 files, and the percentage runs linearly
                        // from 35 to 65. For example, 500 of 1,000 candidates gives 35 + 500 × 30
                        // / 1000 = 50.
                        if ((processedInStageB & 0x1F) == 0)
                        {
                            var elapsedMs = (DateTime.UtcNow - lastReportAt).TotalMilliseconds;
                            if (elapsedMs >= 120)
                            {
                                lastReportAt = DateTime.UtcNow;
                                double pct = candidateFilesCount > 0 ? (35.0 + (processedInStageB * 30.0 / candidateFilesCount)) : 65;
                                progress?.Report(new DuplicateScanProgress
                                {
                                    Stage = $"Stage 2/3: Quick fingerprinting ({processedInStageB:N0}/{candidateFilesCount:N0})...",
                                    FilesScanned = totalFilesScanned,
                                    CandidatesCount = candidateFilesCount,
                                    HashedCount = processedInStageB,
                                    PercentComplete = pct
                                });
                            }
                        }
                    }

                    // Only partial-hash buckets with two or more members are worth a full read.
                    foreach (var pGroup in partialDict.Values)
                    {
                        if (pGroup.Count > 1)
                            partialGroups.Add(pGroup);
                    }
                }

                // Denominator for phase C's percentage.
                int fullHashTotalToProcess = partialGroups.Sum(g => g.Count);

                // PHASE C: Full SHA-256 verification
                int processedInStageC = 0;
                // Each entry holds a full hex hash and the files that share it. One partial bucket
                // can yield several entries if its files split into different full hashes.
                var finalDuplicateConfirmations = new List<(string FullHash, List<FileInfo> Files)>();

                foreach (var partialGroup in partialGroups)
                {
                    ct.ThrowIfCancellationRequested();
                    var fullDict = new Dictionary<string, List<FileInfo>>();

                    foreach (var fi in partialGroup)
                    {
                        ct.ThrowIfCancellationRequested();
                        processedInStageC++;

                        // Cancellation thrown inside this call ends the whole scan. Any other
                        // failure gives null and drops the file.
                        string fullHash = ComputeFullSha256(fi.FullName, ct);
                        if (fullHash != null)
                        {
                            if (!fullDict.TryGetValue(fullHash, out var fList))
                            {
                                fList = new List<FileInfo>(2);
                                fullDict[fullHash] = fList;
                            }
                            fList.Add(fi);
                        }

                        // Phase C checks the time after every file because full reads are slow.
                        // Its percentage goes from 65 to 100; for example, 50 of 200 gives 65 + 50
                        // × 35 / 200 = 73.75.
                        var elapsedMs = (DateTime.UtcNow - lastReportAt).TotalMilliseconds;
                        if (elapsedMs >= 120)
                        {
                            lastReportAt = DateTime.UtcNow;
                            double pct = fullHashTotalToProcess > 0 ? (65.0 + (processedInStageC * 35.0 / fullHashTotalToProcess)) : 99;
                            progress?.Report(new DuplicateScanProgress
                            {
                                Stage = $"Stage 3/3: SHA-256 verifying ({processedInStageC:N0}/{fullHashTotalToProcess:N0})...",
                                FilesScanned = totalFilesScanned,
                                CandidatesCount = fullHashTotalToProcess,
                                HashedCount = processedInStageC,
                                DuplicateGroups = finalDuplicateConfirmations.Count,
                                PercentComplete = pct
                            });
                        }
                    }

                    foreach (var kvp in fullDict)
                    {
                        if (kvp.Value.Count > 1)
                        {
                            finalDuplicateConfirmations.Add((kvp.Key, kvp.Value));
                        }
                    }
                }

                // Calculate metrics, sort results by wasted space descending
                finalDuplicateConfirmations.Sort((a, b) =>
                {
                    // All files in a group came from one size bucket, so the first file's length
                    // stands for all. Waste counts every copy but one: 3 copies of 10 MB waste 20
                    // MB. The order is descending, and List.Sort is not stable, so ties keep no
                    // guaranteed order.
                    long wasteA = a.Files[0].Length * (a.Files.Count - 1);
                    long wasteB = b.Files[0].Length * (b.Files.Count - 1);
                    return wasteB.CompareTo(wasteA);
                });

                var resultItems = new List<DuplicateFileItem>();
                long totalWastedBytes = 0;
                int groupIndex = 1;

                foreach (var confirm in finalDuplicateConfirmations)
                {
                    string hash = confirm.FullHash;
                    var files = confirm.Files;

                    // Sort within group by oldest modified (keep oldest, recommend deleting newer clones)
                    files.Sort((a, b) => a.LastWriteTime.CompareTo(b.LastWriteTime));
                    
                    long sizeBytes = files[0].Length;
                    long groupWaste = sizeBytes * (files.Count - 1);
                    totalWastedBytes += groupWaste;

                    // A SHA-256 hex digest has 64 characters, so the header shows its first 10;
                    // the length check only guards shorter strings.
                    string hashShort = hash.Length >= 10 ? hash.Substring(0, 10) : hash;
                    string headerName = $"Group #{groupIndex}  •  {files.Count} identical copies  •  {FormatHelper.FormatBytes(sizeBytes)} each  •  Wasted: {FormatHelper.FormatBytes(groupWaste)}  (SHA-256: {hashShort})";
                    string gColor = GroupPalette[(groupIndex - 1) % GroupPalette.Length];

                    foreach (var fi in files)
                    {
                        // One row per file. Rows of one group share GroupId, header, colour and
                        // hash prefix, and groups appear in the waste order set above.
                        resultItems.Add(new DuplicateFileItem
                        {
                            GroupId = groupIndex,
                            GroupHeader = headerName,
                            GroupColor = gColor,
                            HashShort = hashShort,
                            FileName = fi.Name,
                            FullPath = fi.FullName,
                            DirectoryPath = fi.DirectoryName ?? string.Empty,
                            Extension = string.IsNullOrEmpty(fi.Extension) ? "(none)" : fi.Extension.ToUpperInvariant(),
                            SizeBytes = fi.Length,
                            LastModified = fi.LastWriteTime,
                            GroupCount = files.Count,
                            IsSelected = false // We enforce manual, non-auto-checked selection
                        });
                    }

                    groupIndex++;
                }

                // The final report at 100 percent carries the same totals that are returned below.
                progress?.Report(new DuplicateScanProgress
                {
                    Stage = $"Done! Found {finalDuplicateConfirmations.Count:N0} duplicate groups ({FormatHelper.FormatBytes(totalWastedBytes)} wasted).",
                    FilesScanned = totalFilesScanned,
                    CandidatesCount = fullHashTotalToProcess,
                    HashedCount = processedInStageC,
                    DuplicateGroups = finalDuplicateConfirmations.Count,
                    WastedBytes = totalWastedBytes,
                    PercentComplete = 100
                });

                // Items is flat, so callers regroup rows by GroupId; TotalGroups equals the number
                // of distinct GroupId values.
                return (resultItems, finalDuplicateConfirmations.Count, totalWastedBytes);
            }, ct);
        }

        /// <summary>
        /// Cheap fingerprint used only to split same-length files. Files up to 128 KB are hashed in
        /// full; larger ones are hashed over their first 64 KB followed by their last 64 KB. Any
        /// I/O error returns null.
        /// </summary>
        private static string? ComputePartialHash(string filePath, long fileLength)
        {
            try
            {
                // FileShare.ReadWrite lets the file be opened while another process has it open
                // for writing.
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536);
                using var sha = SHA256.Create();

                // For these small files the result is the complete SHA-256, since the head and
                // tail would cover the whole file anyway.
                if (fileLength <= 128 * 1024)
                {
                    return Convert.ToHexString(sha.ComputeHash(stream));
                }

                byte[] buffer = new byte[128 * 1024]; // 128KB buffer
                
                // Read first 64KB
                int readStart = stream.Read(buffer, 0, 65536);

                // Seek directly to last 64KB
                stream.Seek(-65536, SeekOrigin.End);
                // The tail lands right after the head in the same buffer. For a 1,048,576-byte
                // file this reads bytes 0–65,535 and then 983,040–1,048,575; the spans never
                // overlap because the file exceeds 128 KB.
                int readEnd = stream.Read(buffer, 65536, 65536);

                return Convert.ToHexString(sha.ComputeHash(buffer, 0, readStart + readEnd));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Streams the whole file through SHA-256 in 128 KB chunks, so memory use stays fixed
        /// whatever the file size.
        /// </summary>
        private static string? ComputeFullSha256(string filePath, CancellationToken ct)
        {
            try
            {
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 131072);
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                
                byte[] buffer = new byte[131072]; // 128KB read buffer
                int bytesRead;
                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked per chunk, so a cancel can abandon a multi-gigabyte read part way
                    // through.
                    ct.ThrowIfCancellationRequested();
                    sha.AppendData(buffer, 0, bytesRead);
                }
                
                return Convert.ToHexString(sha.GetCurrentHash());
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that cancellation ends the whole scan instead of being treated like
                // an unreadable file.
                throw;
            }
            catch
            {
                // Any other error (locked, deleted, access denied) yields null, which drops the
                // file from its group.
                return null;
            }
        }
    }
}
