/*
 * Holds a duplicate-file scan's input and reported state. The options give the folders, an
 * optional extension set, a minimum size (1024 bytes by default) and filters. The progress object
 * holds running counts, wasted bytes, the percentage done and the stage text.
 */
namespace WinFixCleanPortable.Services;

public class DuplicateScanOptions
{
    public List<string> TargetFolders { get; set; } = new();

    public HashSet<string>? AllowedExtensions { get; set; }

    public long MinFileSizeBytes { get; set; } = 1024;

    public bool IncludeSubfolders { get; set; } = true;

    public bool SkipHiddenAndSystem { get; set; } = true;
}

public class DuplicateScanProgress
{
    public int FilesScanned { get; set; }

    public int CandidatesCount { get; set; }

    public int HashedCount { get; set; }

    public int DuplicateGroups { get; set; }

    public long WastedBytes { get; set; }

    public double PercentComplete { get; set; }

    public string Stage { get; set; } = string.Empty;
}
