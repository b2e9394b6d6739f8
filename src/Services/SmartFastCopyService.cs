/*
 * Plans and then carries out a copy of files and folders into one destination folder, skipping
 * content already present and settling name clashes by policy. BuildPlanAsync enumerates sources,
 * hashes only files whose sizes match a destination file or an earlier source, and turns each file
 * into a CopyPlanItem whose decision comes from a SHA-256 match, from ApplyConflictDecision via
 * CompareQuality, or from a plain new copy. ExecutePlanAsync takes such a plan, copies the items
 * that need writing in parallel through temporary files with retries and checks, and then audits
 * the results. The plan must be built first, and execution mutates the same item objects the
 * planner returned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using WinFixCleanPortable.Models;
using WinFixCleanPortable.Helpers;

namespace WinFixCleanPortable.Services
{
    /// <summary>
    /// High-performance Smart Fast Copy & De-Duplication Engine.
    /// Features buffered multithreaded copy, SHA-256 content hashing, and smart quality conflict resolution.
    /// </summary>
    public class SmartFastCopyService
    {
        /// <summary>
        /// Extensions for which InspectQuality tries to read pixel dimensions, matched
        /// case-insensitively; any other file reports 0 pixels, so CompareQuality falls back to
        /// size and then date.
        /// </summary>
        private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".ico" };
        /// <summary>
        /// Folder names that SafeEnumerateFiles never descends into, matched by name alone at any
        /// depth and ignoring case.
        /// </summary>
        private static readonly HashSet<string> SkippedSystemDirs = new(StringComparer.OrdinalIgnoreCase) { "$Recycle.Bin", "System Volume Information" };

        /// <summary>
        /// Scans source paths, computes hashes, compares against destination, and generates a transfer plan.
        /// </summary>
        public async Task<List<CopyPlanItem>> BuildPlanAsync(FastCopyOptions options, IProgress<FastCopyProgress>? progress, CancellationToken ct)
        {
            // Planning does synchronous file I/O and hashing on a thread-pool thread; the token
            // cancels both the queued task and the loops inside it.
            return await Task.Run(() =>
            {
                // A destination is a precondition; without it no destination path can be formed.
                if (string.IsNullOrWhiteSpace(options.DestinationFolder))
                    throw new InvalidOperationException("Destination folder is required.");

                // An absolute destination makes the later path comparisons with full source paths
                // meaningful.
                string destNorm = Path.GetFullPath(options.DestinationFolder);

                progress?.Report(new FastCopyProgress { Stage = "Analyzing destination folder for existing files & duplicates...", PercentComplete = 10 });

                // Step 1: Pre-scan destination folder and group existing files by size
                var destSizeGroups = new Dictionary<long, List<string>>();
                // Hash cache keyed by destination path; a file that could not be hashed is stored
                // as an empty string so it is not read again. The size pre-scan and the
                // name-collision check below both use it.
                var destHashCache = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // Destination files are only listed, not hashed, here; hashing happens later and
                // only for files whose length equals a source file's length. With hash
                // de-duplication off, destSizeGroups stays empty and the content check against the
                // destination never runs.
                if (options.SkipContentDuplicatesByHash && Directory.Exists(destNorm))
                {
                    foreach (var destFile in SafeEnumerateFiles(destNorm, ct))
                    {
                        // A file that vanishes or cannot be read between listing and FileInfo is
                        // silently left out of the size groups.
                        try
                        {
                            var fi = new FileInfo(destFile);
                            if (!destSizeGroups.TryGetValue(fi.Length, out var list))
                            {
                                list = new List<string>(1);
                                destSizeGroups[fi.Length] = list;
                            }
                            list.Add(fi.FullName);
                        }
                        catch { }
                    }
                }

                progress?.Report(new FastCopyProgress { Stage = "Discovering all source files (zero-missing crawl)...", PercentComplete = 25 });

                // Step 2: Enumerate all source files safely
                var sourceFiles = new List<(string FullPath, string RelativePath)>();
                // Prevents the same physical file from being planned twice when source entries
                // overlap, such as a folder and one of its subfolders; the first entry that
                // reaches a file decides its relative path.
                var seenSrcPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Counts source entries that are existing folders. Only with two or more is each
                // folder's name put in front of its files' relative paths: sources C:\A and D:\B
                // each holding x.txt map to A\x.txt and B\x.txt, while a single source folder maps
                // x.txt to the destination root.
                var sourceDirs = options.SourcePaths.Count(Directory.Exists);
                var addFolderPrefixForFiles = sourceDirs > 1;

                foreach (var src in options.SourcePaths)
                {
                    ct.ThrowIfCancellationRequested();
                    // A file given directly always lands in the destination root under its own
                    // name, whatever PreserveFolderStructure says.
                    if (File.Exists(src))
                    {
                        string fp = Path.GetFullPath(src);
                        if (seenSrcPaths.Add(fp))
                            sourceFiles.Add((fp, Path.GetFileName(fp)));
                    }
                    else if (Directory.Exists(src))
                    {
                        // Trimming the trailing separator lets GetFileName return the folder name;
                        // for a drive root such as D:\ it still returns empty.
                        string rootNorm = Path.TrimEndingDirectorySeparator(Path.GetFullPath(src));
                        var folderName = Path.GetFileName(rootNorm);
                        // Fallback name for a drive root: D:\ has its colon and backslash stripped
                        // and becomes D.
                        if (string.IsNullOrWhiteSpace(folderName))
                            folderName = rootNorm.Replace(":", "").Replace("\\", "");

                        foreach (var file in SafeEnumerateFiles(rootNorm, ct))
                        {
                            string fp = Path.GetFullPath(file);
                            if (!seenSrcPaths.Add(fp))
                                continue;

                            string rel;
                            // Flattened mode puts every file in the destination root by name, so
                            // equal names from different subfolders reach the collision handling
                            // below.
                            if (!options.PreserveFolderStructure)
                            {
                                rel = Path.GetFileName(fp);
                            }
                            else
                            {
                                // Path of the file below its source folder, e.g. root C:\Pics and
                                // file C:\Pics\2020\a.jpg give 2020\a.jpg.
                                rel = Path.GetRelativePath(rootNorm, fp);
                                if (addFolderPrefixForFiles)
                                {
                                    rel = Path.Combine(folderName, rel);
                                }
                            }
                            sourceFiles.Add((fp, rel));
                        }
                    }
                }

                // The plan keeps the order in which source files were enumerated.
                var plan = new List<CopyPlanItem>(sourceFiles.Count);
                // Maps each destination path to the item of this run currently chosen to write it,
                // so later sources with the same target are judged against that item instead of
                // the disk.
                var destPathDecisions = new Dictionary<string, CopyPlanItem>(StringComparer.OrdinalIgnoreCase);
                // Source items that will be written, grouped by length, which are the only
                // candidates for the duplicate-within-source check.
                var sourceSizeGroups = new Dictionary<long, List<CopyPlanItem>>();
                // Source hashes by path; an empty string marks a source that could not be hashed.
                var sourceHashCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // First source item seen for each hash; later matching sources become duplicates
                // of it.
                var sourceHashToEntry = new Dictionary<string, CopyPlanItem>(StringComparer.OrdinalIgnoreCase);
                // First destination file seen for each hash, filled lazily as same-size
                // destination files are hashed.
                var hashToDestPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                int totalItems = sourceFiles.Count;
                // Progress is reported at most about every 120 ms to limit report traffic on large
                // trees.
                DateTime lastProgressReport = DateTime.UtcNow;

                for (int i = 0; i < totalItems; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var (srcPath, relPath) = sourceFiles[i];

                    if ((DateTime.UtcNow - lastProgressReport).TotalMilliseconds >= 120)
                    {
                        lastProgressReport = DateTime.UtcNow;
                        // The comparison loop is mapped onto 30–98 percent: item 50 of 100 gives
                        // 30 + 50 × 68 / 100 = 64.
                        double pct = 30 + (totalItems > 0 ? i * 68.0 / totalItems : 68);
                        progress?.Report(new FastCopyProgress
                        {
                            Stage = $"Comparing duplicates & file quality ({i + 1:N0}/{totalItems:N0})...",
                            CompletedFiles = i,
                            TotalFiles = totalItems,
                            PercentComplete = pct,
                            CurrentFile = Path.GetFileName(srcPath)
                        });
                    }

                    FileInfo srcInfo;
                    try
                    {
                        srcInfo = new FileInfo(srcPath);
                        // A source that no longer exists or cannot be read is dropped and gets no
                        // plan entry.
                        if (!srcInfo.Exists) continue;
                    }
                    catch { continue; }

                    // GetFullPath normalizes the combined path so it can be compared to source
                    // paths and used as a dictionary key.
                    string destFull = Path.GetFullPath(Path.Combine(destNorm, relPath));

                    // Skip if source and dest are the exact same physical file
                    if (srcPath.Equals(destFull, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Compute quality details for source immediately
                    var (srcPixels, srcQualityInfo) = InspectQuality(srcPath, srcInfo.Extension);

                    // Only source-side fields are set here; the branches below add destination
                    // data and the decision.
                    var item = new CopyPlanItem
                    {
                        SourcePath = srcPath,
                        DestinationPath = destFull,
                        RelativePath = relPath,
                        FileName = srcInfo.Name,
                        SourceSize = srcInfo.Length,
                        SourceModified = srcInfo.LastWriteTime,
                        SourcePixels = srcPixels,
                        SourceQualityInfo = srcQualityInfo
                    };

                    // Computed lazily, at most once per source, and only when some file of equal
                    // length exists; it stays null when no size match is found or the file cannot
                    // be read.
                    string? sourceHash = null;

                    // DEDUPE Step A: Check source content hash against existing destination files
                    if (options.SkipContentDuplicatesByHash)
                    {
                        // Equal length is required for equal content, so sources with no same-size
                        // destination file are never hashed here.
                        if (destSizeGroups.TryGetValue(srcInfo.Length, out var matchingDestPaths))
                        {
                            sourceHash = ComputeSha256(srcPath, ct);
                            if (sourceHash != null)
                            {
                                // Compare against existing destination files of same size
                                foreach (var destFile in matchingDestPaths)
                                {
                                    // Each same-size destination file is hashed once for the whole
                                    // run thanks to the cache; unreadable ones yield an empty
                                    // string and are not indexed.
                                    string destHash = destHashCache.GetOrAdd(destFile, p => ComputeSha256(p, ct) ?? string.Empty);
                                    if (!string.IsNullOrEmpty(destHash))
                                    {
                                        // TryAdd keeps the first path per hash, so when the
                                        // destination already holds several copies the first one
                                        // hashed is reported.
                                        hashToDestPath.TryAdd(destHash, destFile);
                                    }
                                }

                                // The lookup covers every destination file hashed so far, not only
                                // this size group, which is equivalent because equal hashes imply
                                // equal length.
                                if (hashToDestPath.TryGetValue(sourceHash, out var matchedDestPath))
                                {
                                    item.IsExactContentDuplicate = true;
                                    item.ExistingDuplicatePath = matchedDestPath;
                                    item.Decision = CopyDecision.SkipIdenticalDuplicate;
                                    item.RecommendedWinner = "Skip (100% Identical)";
                                    item.Reason = "Exact SHA-256 match already exists at destination: " + Path.GetFileName(matchedDestPath);
                                    item.Status = "Duplicate (Skip)";
                                    item.StatusColor = "#64748B";
                                    plan.Add(item);
                                    continue;
                                }
                            }
                        }

                        // DEDUPE Step B: Check SOURCE hashes against previously added SOURCE hashes
                        if (sourceSizeGroups.TryGetValue(srcInfo.Length, out var srcGroups))
                        {
                            // Only reached when an earlier source that will be written has the
                            // same length, so unique sizes are never hashed.
                            if (sourceHash == null)
                                sourceHash = ComputeSha256(srcPath, ct);

                            if (sourceHash != null)
                            {
                                // Resolve hashes for existing source group files
                                foreach (var prevItem in srcGroups)
                                {
                                    // Earlier items that had no size peer when added were not
                                    // hashed then; they are hashed now, on the first peer, and a
                                    // failed hash is cached as empty so it is not retried.
                                    if (!sourceHashCache.TryGetValue(prevItem.SourcePath, out var prevHash))
                                    {
                                        prevHash = ComputeSha256(prevItem.SourcePath, ct) ?? string.Empty;
                                        sourceHashCache[prevItem.SourcePath] = prevHash;
                                        if (!string.IsNullOrEmpty(prevHash))
                                            sourceHashToEntry.TryAdd(prevHash, prevItem);
                                    }
                                }

                                // The earlier item stays in the plan as the copy that gets
                                // written; this later one is skipped and points back to it.
                                if (sourceHashToEntry.TryGetValue(sourceHash, out var duplicateSourceItem))
                                {
                                    item.IsExactContentDuplicate = true;
                                    item.ExistingDuplicatePath = duplicateSourceItem.SourcePath;
                                    item.Decision = CopyDecision.SkipIdenticalDuplicate;
                                    item.RecommendedWinner = "Skip (Duplicate in Source)";
                                    item.Reason = "Exact SHA-256 duplicate of earlier source file: " + duplicateSourceItem.RelativePath;
                                    item.Status = "Duplicate (Skip)";
                                    item.StatusColor = "#64748B";
                                    plan.Add(item);
                                    continue;
                                }
                            }
                        }
                    }

                    // Check destination paths in current run for name collisions
                    bool existsOnDiskFresh = File.Exists(destFull);
                    // True when an earlier source of this run is set to write the same path,
                    // either as a new copy or as a replacement.
                    bool inCurrentRun = destPathDecisions.TryGetValue(destFull, out var earlierDecision);

                    // A file that an earlier source in this run already replaces is judged against that source.
                    if (existsOnDiskFresh && !inCurrentRun)
                    {
                        // Disk file at the target with no earlier claim from this run: its size,
                        // date and pixels are read so the policy can compare them.
                        var destInfo = new FileInfo(destFull);
                        var (destPixels, destQualityInfo) = InspectQuality(destFull, destInfo.Extension);
                        item.DestinationExists = true;
                        item.DestSize = destInfo.Length;
                        item.DestModified = destInfo.LastWriteTime;
                        item.DestPixels = destPixels;
                        item.DestQualityInfo = destQualityInfo;

                        // Hash check against original destination database
                        if (srcInfo.Length == destInfo.Length)
                        {
                            if (sourceHash == null)
                                sourceHash = ComputeSha256(srcPath, ct);

                            // Reuses any hash computed during the content check so the destination
                            // file is read at most once.
                            string destFreshHash = destHashCache.GetOrAdd(destFull, p => ComputeSha256(p, ct) ?? string.Empty);
                            // A source that could not be hashed never counts as identical here and
                            // goes on to the quality comparison.
                            if (!string.IsNullOrEmpty(sourceHash) && sourceHash == destFreshHash)
                            {
                                item.IsExactContentDuplicate = true;
                                item.ExistingDuplicatePath = destFull;
                                item.Decision = CopyDecision.SkipIdenticalDuplicate;
                                item.RecommendedWinner = "Skip (100% Identical)";
                                item.Reason = "Destination already has the exact same file (SHA-256 verified).";
                                item.Status = "Identical (Skip)";
                                item.StatusColor = "#64748B";
                                plan.Add(item);
                                continue;
                            }
                        }

                        // Smart Quality comparison against destination original
                        ApplyConflictDecision(item, options.Policy);
                        // Example under KeepBetterQuality: a 12 MP source over an 8 MP file on
                        // disk replaces it, and any later same-named source is weighed against the
                        // 12 MP source.
                        if (item.Decision == CopyDecision.UseSourceReplaceDest)
                            destPathDecisions[destFull] = item;
                    }
                    else if (inCurrentRun && earlierDecision != null)
                    {
                        // The earlier winner stands in as the destination, so the disk file, if
                        // any, is not looked at again for this path.
                        item.DestinationExists = true;
                        item.DestSize = earlierDecision.SourceSize;
                        item.DestModified = earlierDecision.SourceModified;
                        item.DestPixels = earlierDecision.SourcePixels;
                        item.DestQualityInfo = earlierDecision.SourceQualityInfo;

                        // For a rename policy this yields KeepBothRename, which never claims the
                        // path, so the earlier item keeps it.
                        ApplyConflictDecision(item, options.Policy);

                        // If incoming source is higher quality, replace the earlier decision
                        if (item.Decision == CopyDecision.UseSourceReplaceDest)
                        {
                            // The earlier item is already in the plan list and is demoted in
                            // place. Example with three same-named new images of 1, 4 and 2 MP:
                            // the first is CopyNew, the second replaces it and demotes it, the
                            // third loses to the second.
                            earlierDecision.Decision = CopyDecision.KeepDestinationSkip;
                            earlierDecision.Status = "Lower Quality (Skip)";
                            earlierDecision.StatusColor = "#64748B";
                            earlierDecision.Reason = "Replaced by higher-quality source: " + item.SourcePath;
                            destPathDecisions[destFull] = item;
                        }
                    }
                    else
                    {
                        // Neither a disk file nor an earlier source occupies this target, so the
                        // file is copied as is.
                        item.Decision = CopyDecision.CopyNew;
                        item.RecommendedWinner = "Copy (New File)";
                        item.Reason = "New file — will be copied and verified.";
                        item.Status = "Ready to Copy";
                        item.StatusColor = "#3B82F6";
                        destPathDecisions[destFull] = item;
                    }

                    // Record source quality data for cross-checking subsequent duplicates in batch
                    if (item.Decision != CopyDecision.SkipIdenticalDuplicate && item.Decision != CopyDecision.KeepDestinationSkip)
                    {
                        if (!sourceSizeGroups.TryGetValue(srcInfo.Length, out var groupList))
                        {
                            groupList = new List<CopyPlanItem>(1);
                            sourceSizeGroups[srcInfo.Length] = groupList;
                        }
                        groupList.Add(item);

                        if (sourceHash != null)
                        {
                            sourceHashCache[item.SourcePath] = sourceHash;
                            // TryAdd keeps the first item per hash, matching the rule that the
                            // earliest source wins.
                            sourceHashToEntry.TryAdd(sourceHash, item);
                        }
                    }

                    // Duplicates were added with their own continue above; sources that vanished
                    // or equal their own target are not in the plan at all.
                    plan.Add(item);
                }

                progress?.Report(new FastCopyProgress
                {
                    Stage = $"Analysis complete: {plan.Count:N0} files planned.",
                    CompletedFiles = totalItems,
                    TotalFiles = totalItems,
                    PercentComplete = 100
                });

                // Items still carry planning-time status; ExecutePlanAsync changes Status, Reason
                // and, for renames, DestinationPath on these same objects.
                return plan;
            }, ct);
        }

        /// <summary>
        /// Sets Decision, Reason, Status and StatusColor from the item's source and destination
        /// fields and the policy. RecommendedWinner always reflects CompareQuality, even under
        /// policies that ignore quality, and AskUserToChoose is decided exactly like
        /// KeepBetterQuality. A policy matched by no case leaves Decision and Reason as they were.
        /// </summary>
        public static void ApplyConflictDecision(CopyPlanItem item, ConflictPolicy policy)
        {
            long srcPixels = item.SourcePixels;
            long srcSize = item.SourceSize;
            DateTime srcDate = item.SourceModified;

            long destPixels = item.DestPixels;
            long destSize = item.DestSize;
            // A missing destination date becomes DateTime.MinValue, so any real source date counts
            // as newer.
            DateTime destDate = item.DestModified ?? DateTime.MinValue;

            // The quality result is computed for every policy because it feeds RecommendedWinner.
            var (srcWins, qualityReason) = CompareQuality(srcPixels, srcSize, srcDate, destPixels, destSize, destDate);

            item.RecommendedWinner = srcWins ? "Source (Better Quality)" : "Destination (Better Quality)";

            switch (policy)
            {
                case ConflictPolicy.KeepBetterQuality:
                case ConflictPolicy.AskUserToChoose:
                    if (srcWins)
                    {
                        item.Decision = CopyDecision.UseSourceReplaceDest;
                        item.Reason = "Better quality in Source: " + qualityReason;
                        item.Status = "Replace (Better Quality)";
                        item.StatusColor = "#10B981";
                    }
                    else
                    {
                        item.Decision = CopyDecision.KeepDestinationSkip;
                        item.Reason = "Better/equal quality in Destination: " + qualityReason;
                        item.Status = "Keep Dest (Better)";
                        item.StatusColor = "#F59E0B";
                    }
                    break;

                case ConflictPolicy.KeepLargerSize:
                    // Equal sizes keep the destination; only a strictly larger source replaces it.
                    if (item.SourceSize > item.DestSize)
                    {
                        item.Decision = CopyDecision.UseSourceReplaceDest;
                        item.Reason = $"Source is larger ({FormatHelper.FormatBytes(item.SourceSize)} > {FormatHelper.FormatBytes(item.DestSize)})";
                        item.Status = "Replace (Larger)";
                        item.StatusColor = "#10B981";
                    }
                    else
                    {
                        item.Decision = CopyDecision.KeepDestinationSkip;
                        item.Reason = "Destination is larger or equal (" + FormatHelper.FormatBytes(item.DestSize) + ")";
                        item.Status = "Keep Dest (Larger)";
                        item.StatusColor = "#F59E0B";
                    }
                    break;

                case ConflictPolicy.KeepNewerDate:
                    // Equal timestamps keep the destination; only a strictly newer source replaces
                    // it.
                    if (srcDate > destDate)
                    {
                        item.Decision = CopyDecision.UseSourceReplaceDest;
                        item.Reason = $"Source is newer ({item.SourceModified:yyyy-MM-dd HH:mm})";
                        item.Status = "Replace (Newer)";
                        item.StatusColor = "#10B981";
                    }
                    else
                    {
                        item.Decision = CopyDecision.KeepDestinationSkip;
                        item.Reason = $"Destination is newer or equal ({item.DestModified:yyyy-MM-dd HH:mm})";
                        item.Status = "Keep Dest (Newer)";
                        item.StatusColor = "#F59E0B";
                    }
                    break;

                case ConflictPolicy.SkipDuplicatesAndExisting:
                    // Any name clash is skipped here; content duplicates were already caught
                    // before this method is called.
                    item.Decision = CopyDecision.KeepDestinationSkip;
                    item.Reason = "Policy: Skip existing files at destination.";
                    item.Status = "Skip (Exists)";
                    item.StatusColor = "#64748B";
                    break;

                case ConflictPolicy.OverwriteExisting:
                    item.Decision = CopyDecision.UseSourceReplaceDest;
                    item.Reason = "Policy: Always overwrite destination with source.";
                    item.Status = "Overwrite";
                    item.StatusColor = "#3B82F6";
                    break;

                case ConflictPolicy.KeepBothRename:
                    // The final unique name is chosen only at execution time, under a lock, so
                    // concurrent renames get distinct paths.
                    item.Decision = CopyDecision.KeepBothRename;
                    item.Reason = "Policy: Keep both files by auto-renaming incoming file.";
                    item.Status = "Rename (Keep Both)";
                    item.StatusColor = "#8B5CF6";
                    break;
            }
        }

        /// <summary>
        /// Executes the copy plan in parallel with buffered reads, retries, verification, and progress speed calculation.
        /// </summary>
        public async Task<FastCopySummary> ExecutePlanAsync(List<CopyPlanItem> plan, FastCopyOptions options, IProgress<FastCopyProgress>? progress, CancellationToken ct)
        {
            // Drives both the live speed figures and the elapsed time in the summary.
            var sw = Stopwatch.StartNew();
            var summary = new FastCopySummary { TotalScanned = plan.Count };
            var errors = new ConcurrentBag<string>();
            // Guards reservedPaths and the directory creation for renamed items, which several
            // workers touch at once.
            var renameLock = new object();
            var reservedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Only these three decisions write anything; both skip decisions are only counted.
            var activeItems = plan.Where(p => p.Decision == CopyDecision.CopyNew || p.Decision == CopyDecision.UseSourceReplaceDest || p.Decision == CopyDecision.KeepBothRename).ToList();
            // Paths the other copies will write count as taken, so a renamed copy never lands on one.
            reservedPaths.UnionWith(activeItems.Where(p => p.Decision != CopyDecision.KeepBothRename).Select(p => p.DestinationPath));
            summary.SkippedDuplicates = plan.Count(p => p.Decision == CopyDecision.SkipIdenticalDuplicate);
            summary.SkippedKeptDestination = plan.Count(p => p.Decision == CopyDecision.KeepDestinationSkip);

            // Uses plan-time sizes, so if a source changes size afterwards the byte percentage is
            // off, which the 99 percent cap below keeps from exceeding 100.
            long totalBytesToCopy = activeItems.Sum(x => x.SourceSize);
            long bytesTransferred = 0;
            int completedCount = 0;
            int copiedNew = 0, replaced = 0, renamed = 0, failed = 0;
            // Stopwatch timestamp of the last progress report, shared by all workers and updated
            // with interlocked operations.
            long lastReportTicks = 0; // reduced UI spam

            // The worker count is kept within 1–16: 0 becomes 1 and 32 becomes 16.
            int threads = Math.Clamp(options.ThreadCount, 1, 16);
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = threads,
                CancellationToken = ct
            };

            // Cancellation surfaces as an OperationCanceledException from this await, so the
            // method then returns no summary.
            await Parallel.ForEachAsync(activeItems, parallelOptions, async (item, token) =>
            {
                string finalDest = item.DestinationPath;

                // KeepBothRename: securely allocate unique name
                if (item.Decision == CopyDecision.KeepBothRename)
                {
                    // Choosing and reserving the name in one locked step keeps two renames of the
                    // same file apart: the first gets name (2).ext and the second, seeing it
                    // reserved, gets name (3).ext.
                    lock (renameLock)
                    {
                        finalDest = GetUniqueDestinationPath(item.DestinationPath, reservedPaths);
                        reservedPaths.Add(finalDest);
                        
                        // Ensure directory is created if RelativePath has subfolders
                        var destDir = Path.GetDirectoryName(finalDest);
                        if (!string.IsNullOrEmpty(destDir))
                            Directory.CreateDirectory(destDir);
                    }
                    // Storing the final name lets the audit and the UI see where the copy actually
                    // went.
                    item.DestinationPath = finalDest;
                }

                item.Status = "Copying...";
                item.StatusColor = "#3B82F6";

                bool success = false;
                string? lastError = null;

                // Total attempts equal MaxRetries, with at least one: 3 gives three tries and 0
                // still gives one.
                for (int attempt = 1; attempt <= Math.Max(1, options.MaxRetries); attempt++)
                {
                    token.ThrowIfCancellationRequested();
                    // Bytes counted by this attempt, so a failure can remove them from the shared
                    // total.
                    long attemptBytes = 0;
                    try
                    {
                        var destDir = Path.GetDirectoryName(finalDest);
                        if (!string.IsNullOrEmpty(destDir))
                            Directory.CreateDirectory(destDir);

                        // Write to temporary file
                        string tempDest = finalDest + $".wfc_{Environment.CurrentManagedThreadId}_{Guid.NewGuid():N}.tmp";
                        // The temporary name is unique per thread and call and sits beside the
                        // final file, so the later File.Move stays within one folder; the finally
                        // below removes it if anything fails.
                        try
                        {
                            // The callback runs for each written chunk; attemptBytes belongs to
                            // this item's current attempt, while bytesTransferred is shared by all
                            // workers.
                            await CopyFileBufferedAsync(item.SourcePath, tempDest, (chunkBytes) =>
                            {
                                attemptBytes += chunkBytes;
                                var current = Interlocked.Add(ref bytesTransferred, chunkBytes);
                                
                                // Lock-free rate-limited UI throttling (throttled to once per ~125ms globally)
                                long ticks = Stopwatch.GetTimestamp();
                                // Stopwatch.Frequency / 8 is a 125 ms window; CompareExchange lets
                                // only one worker per window win the slot and report, and the rest
                                // skip without waiting.
                                long lastTicks = Interlocked.Read(ref lastReportTicks);
                                if ((ticks - lastTicks) > (Stopwatch.Frequency / 8) && 
                                    Interlocked.CompareExchange(ref lastReportTicks, ticks, lastTicks) == lastTicks)
                                {
                                    double elapsed = Math.Max(0.1, sw.Elapsed.TotalSeconds);
                                    // Byte-based percent is held at 99 until the final report; if
                                    // every active file is empty it falls back to finished files
                                    // over active files.
                                    double pct = totalBytesToCopy > 0 ? Math.Min(99.0, (current * 100.0 / totalBytesToCopy)) : (activeItems.Count > 0 ? (completedCount * 100.0 / activeItems.Count) : 100.0);
                                    progress?.Report(new FastCopyProgress
                                    {
                                        Stage = $"Copying with {threads} threads ({completedCount:N0}/{activeItems.Count:N0} files)...",
                                        CompletedFiles = completedCount,
                                        TotalFiles = activeItems.Count,
                                        BytesTransferred = current,
                                        TotalBytesToTransfer = totalBytesToCopy,
                                        SpeedBytesPerSec = current / elapsed,
                                        PercentComplete = pct,
                                        CurrentFile = item.FileName
                                    });
                                }
                            }, token);

                            // Verify copy byte match + SHA-256 verification
                            if (options.VerifyAfterCopy)
                            {
                                item.Status = "Verifying...";
                                // Both files are read again in full; a source that cannot be
                                // hashed counts as a mismatch and triggers a retry.
                                string? srcFinalHash = ComputeSha256(item.SourcePath, token);
                                string? destFinalHash = ComputeSha256(tempDest, token);
                                if (string.IsNullOrEmpty(srcFinalHash) || srcFinalHash != destFinalHash)
                                    throw new IOException("Post-copy SHA-256 verification mismatch!");
                            }
                            else
                            {
                                // Without hashing, only the length is checked against the
                                // planning-time size, so a source whose size changed since
                                // planning fails every attempt.
                                var destInfo = new FileInfo(tempDest);
                                if (destInfo.Length != item.SourceSize)
                                    throw new IOException("Post-copy file size mismatch!");
                            }

                            // Preserve modification timestamp
                            File.SetLastWriteTimeUtc(tempDest, File.GetLastWriteTimeUtc(item.SourcePath));

                            // Atomic replace/finalize
                            File.Move(tempDest, finalDest, overwrite: true);

                            // Handle Move operation
                            if (options.IsMoveMode && File.Exists(finalDest))
                            {
                                // The source is removed only after the final file exists; failing
                                // to delete it does not fail the item, which still counts as
                                // copied and gets an error entry.
                                try { File.Delete(item.SourcePath); }
                                catch (Exception ex)
                                {
                                    item.Reason = "Copied, but the source could not be deleted: " + ex.Message;
                                    errors.Add($"{item.SourcePath} -> source not deleted: {ex.Message}");
                                }
                            }

                            // Leaving the loop here skips the remaining attempts.
                            success = true;
                            break; // Succeeded!
                        }
                        finally
                        {
                            // After a successful move the temporary file is gone, so this only
                            // cleans up after a failed attempt; errors while deleting it are
                            // ignored.
                            if (File.Exists(tempDest))
                            {
                                try { File.Delete(tempDest); } catch { }
                            }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // Bytes of a failed attempt are not copied bytes.
                        Interlocked.Add(ref bytesTransferred, -attemptBytes);
                        // Cancellation was rethrown above and never reaches this retry path.
                        lastError = ex.Message;
                        // Waits 250 ms after the first failure, 500 ms after the second and so on;
                        // no wait follows the last attempt.
                        if (attempt < options.MaxRetries)
                        {
                            await Task.Delay(250 * attempt, token); // linear backoff
                        }
                    }
                }

                // Success is counted by the planned decision, so each finished item lands in
                // exactly one summary counter.
                if (success)
                {
                    if (item.Decision == CopyDecision.UseSourceReplaceDest)
                        Interlocked.Increment(ref replaced);
                    else if (item.Decision == CopyDecision.KeepBothRename)
                        Interlocked.Increment(ref renamed);
                    else
                        Interlocked.Increment(ref copiedNew);

                    // The check mark in this status is what the audit after the loop looks for.
                    item.Status = options.VerifyAfterCopy ? "Verified ✓" : "Copied ✓";
                    item.StatusColor = "#10B981";
                }
                else
                {
                    Interlocked.Increment(ref failed);
                    item.Status = "Failed";
                    item.StatusColor = "#EF4444";
                    // Only the last attempt's error message is kept for the item.
                    item.Reason = lastError ?? "Unknown I/O error";
                    errors.Add($"{item.SourcePath} -> {lastError}");
                }

                // Counts every finished item, successful or not; the progress text reads this
                // number.
                Interlocked.Increment(ref completedCount);
            });

            // Final Safety Belt Audit: check all items that reported "✓"
            int auditMissingCount = 0;
            // Runs after all workers finish: an item marked with a check mark whose file is absent
            // at its DestinationPath is flagged, while still remaining in the copied counters.
            foreach (var item in activeItems)
            {
                if (item.Status.Contains('✓') && !File.Exists(item.DestinationPath))
                {
                    auditMissingCount++;
                    item.Status = "Missing after audit!";
                    item.StatusColor = "#EF4444";
                    errors.Add($"Audit failed — missing at destination: {item.DestinationPath}");
                }
            }

            sw.Stop();
            summary.CopiedNew = copiedNew;
            summary.ReplacedBetterQuality = replaced;
            summary.RenamedKeptBoth = renamed;
            summary.FailedCount = failed;
            summary.VerifiedMissingCount = auditMissingCount;
            // Net of rolled-back failed attempts, so it sums only bytes from attempts that did not
            // throw.
            summary.TotalBytesCopied = bytesTransferred;
            summary.Elapsed = sw.Elapsed;
            summary.Errors = errors.ToList();

            // A zero elapsed time gives a speed of 0 instead of dividing by zero.
            double avgSpeed = sw.Elapsed.TotalSeconds > 0 ? bytesTransferred / sw.Elapsed.TotalSeconds : 0;
            progress?.Report(new FastCopyProgress
            {
                Stage = $"Completed in {sw.Elapsed:mm\\:ss\\.f}  •  Avg Speed: {FormatHelper.FormatBytes((long)avgSpeed)}/s  •  Missing: {auditMissingCount}",
                CompletedFiles = activeItems.Count,
                TotalFiles = activeItems.Count,
                BytesTransferred = bytesTransferred,
                TotalBytesToTransfer = totalBytesToCopy,
                SpeedBytesPerSec = avgSpeed,
                PercentComplete = 100
            });

            return summary;
        }

        /// <summary>
        /// Streams the source into destPath in 1 MB chunks, reporting each chunk's size after it is
        /// written. The source is opened allowing other readers, the destination is created or
        /// truncated and held exclusively, and any I/O error propagates to the caller's retry loop.
        /// </summary>
        private static async Task CopyFileBufferedAsync(string sourcePath, string destPath, Action<int> onBytesCopied, CancellationToken ct)
        {
            // 1 MB buffer with sequential I/O hints
            const int bufferSize = 1048576; 
            // SequentialScan hints at front-to-back reading; Asynchronous lets ReadAsync and
            // WriteAsync use overlapped I/O.
            var options = FileOptions.SequentialScan | FileOptions.Asynchronous;

            await using var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, options);
            await using var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize, options);

            var buffer = new byte[bufferSize];
            int read;
            // A read of 0 bytes marks end of file; each chunk is written before its byte count is
            // reported.
            while ((read = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                onBytesCopied(read);
            }
            // Flushing before disposal makes write errors surface here, inside the caller's try
            // block, before the file is checked and moved.
            await dst.FlushAsync(ct);
        }

        /// <summary>
        /// Decides in three tiers: pixel count when both sides have one and they differ, then file
        /// size when it differs, then modification date, with ties going to the destination.
        /// Example: 12 MP against 8 MP wins on resolution; two non-images of 3 MB and 2 MB are
        /// decided by size; equal sizes with equal dates keep the destination.
        /// </summary>
        public static (bool srcWins, string reason) CompareQuality(long srcPixels, long srcSize, DateTime srcDate, long destPixels, long destSize, DateTime destDate)
        {
            // A zero on either side, a non-image or an undecodable file, skips the resolution
            // tier.
            if (srcPixels > 0 && destPixels > 0 && srcPixels != destPixels)
            {
                bool srcWins = srcPixels > destPixels;
                // Megapixels are pixels divided by one million: 4000 × 3000 = 12,000,000 shows as
                // 12 MP.
                double srcMp = srcPixels / 1e6;
                double destMp = destPixels / 1e6;
                return (srcWins, srcWins ? $"Higher resolution ({srcMp:0.##} MP vs {destMp:0.##} MP)" : $"Destination has higher resolution ({destMp:0.##} MP vs {srcMp:0.##} MP)");
            }
            if (srcSize != destSize)
            {
                return (srcSize > destSize, 
                        srcSize > destSize ? $"Higher quality / larger size ({FormatHelper.FormatBytes(srcSize)} vs {FormatHelper.FormatBytes(destSize)})" : 
                                             $"Destination has larger size ({FormatHelper.FormatBytes(destSize)} vs {FormatHelper.FormatBytes(srcSize)})");
            }
            // Equal dates make dateWins false, so the destination is kept.
            bool dateWins = srcDate > destDate;
            return (dateWins, dateWins ? $"Same size, Source is newer ({srcDate:yyyy-MM-dd HH:mm})" : $"Same size, Destination is newer or same ({destDate:yyyy-MM-dd HH:mm})");
        }

        /// <summary>
        /// Returns the first frame's pixel count and a width x height label for image extensions,
        /// using the WPF decoder with delayed creation; any decode or I/O failure, and every other
        /// extension, yields (0, empty). Sharing with writers lets files open in other programs
        /// still be inspected.
        /// </summary>
        private static (long pixels, string info) InspectQuality(string filePath, string ext)
        {
            if (!ImageExtensions.Contains(ext)) return (0, string.Empty);
            try
            {
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation, System.Windows.Media.Imaging.BitmapCacheOption.None);
                if (decoder.Frames.Count > 0)
                {
                    var f = decoder.Frames[0];
                    int w = f.PixelWidth, h = f.PixelHeight;
                    // Multiplying as long avoids int overflow: 50,000 × 50,000 is 2.5 billion,
                    // above int.MaxValue.
                    if (w > 0 && h > 0) return ((long)w * h, $"{w}x{h}");
                }
            }
            catch { }
            return (0, string.Empty);
        }

        /// <summary>
        /// Returns the original path if neither the disk nor the reserved set holds it, otherwise
        /// the first free name (n).ext counting from 2, e.g. photo.jpg, then photo (2).jpg, then
        /// photo (3).jpg. The caller must hold renameLock and add the result to reservedPaths.
        /// </summary>
        private static string GetUniqueDestinationPath(string originalPath, HashSet<string> reservedPaths)
        {
            // Checking both the disk and the reserved set covers files already present and files
            // other workers are about to write.
            if (!File.Exists(originalPath) && !reservedPaths.Contains(originalPath))
                return originalPath;

            var dir = Path.GetDirectoryName(originalPath) ?? string.Empty;
            var name = Path.GetFileNameWithoutExtension(originalPath);
            var ext = Path.GetExtension(originalPath);

            int counter = 2;
            while (true)
            {
                var candidate = Path.Combine(dir, $"{name} ({counter}){ext}");
                if (!File.Exists(candidate) && !reservedPaths.Contains(candidate))
                    return candidate;
                counter++;
            }
        }

        /// <summary>
        /// Streams the file through SHA-256 in 128 KB chunks and returns the digest as uppercase
        /// hex, or null if the file cannot be opened or read. Cancellation is rethrown rather than
        /// turned into null, so callers can tell the two apart.
        /// </summary>
        private static string? ComputeSha256(string filePath, CancellationToken ct)
        {
            try
            {
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize: 131072);
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[131072];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked per chunk so hashing a large file can stop partway.
                    ct.ThrowIfCancellationRequested();
                    sha.AppendData(buffer, 0, read);
                }
                // A SHA-256 digest is 32 bytes, giving a 64-character hex string.
                return Convert.ToHexString(sha.GetCurrentHash());
            }
            catch (OperationCanceledException) { throw; }
            catch { return null; }
        }

        /// <summary>
        /// Lazy depth-first walk with an explicit stack, so deep trees cannot overflow the call
        /// stack. Each folder's files are yielded before its subfolders are queued, and the last
        /// subfolder pushed is visited first. Folders that cannot be listed are skipped silently,
        /// and because the method is an iterator all of this runs only as the caller enumerates.
        /// </summary>
        private static IEnumerable<string> SafeEnumerateFiles(string rootDir, CancellationToken ct)
        {
            var stack = new Stack<string>();
            stack.Push(rootDir);

            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var dir = stack.Pop();

                IEnumerable<string> files;
                // A folder whose listing fails, such as one denied to the current user, is dropped
                // along with everything beneath it.
                try { files = Directory.EnumerateFiles(dir); }
                catch { continue; } // permission denied, skip

                foreach (var f in files)
                {
                    ct.ThrowIfCancellationRequested();
                    yield return f;
                }

                try
                {
                    foreach (var subdir in Directory.EnumerateDirectories(dir))
                    {
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            // A subfolder whose attributes cannot be read is skipped rather than
                            // ending the walk.
                            var di = new DirectoryInfo(subdir);
                            // Skip reparse points (symlinks/junctions) to prevent infinite cycles, and skip protected system folders
                            if ((di.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                            // Matched by folder name only, so a folder with one of these names is
                            // skipped at any depth.
                            if (SkippedSystemDirs.Contains(di.Name)) continue;

                            stack.Push(subdir);
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }
    }
}
