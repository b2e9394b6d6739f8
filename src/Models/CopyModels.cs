/*
 * Input, plan rows, progress and summary of a smart fast copy or move. The plan service fills each
 * CopyPlanItem with source and destination facts and a decision; the grid and the bulk buttons
 * may change the decision before the plan runs, and the run writes the status back.
 */
namespace WinFixCleanPortable.Models;

public enum CopyDecision
{
    CopyNew,
    UseSourceReplaceDest,
    KeepBothRename,
    KeepDestinationSkip,
    SkipIdenticalDuplicate
}

public enum ConflictPolicy
{
    KeepBetterQuality,
    AskUserToChoose,
    KeepLargerSize,
    KeepNewerDate,
    SkipDuplicatesAndExisting,
    OverwriteExisting,
    KeepBothRename
}

public class FastCopyOptions
{
    /// <summary>Folders and single files, in the order they were added.</summary>
    public List<string> SourcePaths { get; set; } = new();
    public string DestinationFolder { get; set; } = string.Empty;
    public bool IsMoveMode { get; set; }
    public bool PreserveFolderStructure { get; set; } = true;
    public int ThreadCount { get; set; } = 4;
    public bool SkipContentDuplicatesByHash { get; set; } = true;
    public bool VerifyAfterCopy { get; set; } = true;
    public ConflictPolicy Policy { get; set; } = ConflictPolicy.KeepBetterQuality;
    /// <summary>Attempts per file before it counts as failed.</summary>
    public int MaxRetries { get; set; } = 3;
}

public class CopyPlanItem : ObservableItem
{
    private CopyDecision _decision;
    private string _status = string.Empty;
    private string _statusColor = string.Empty;
    private string _reason = string.Empty;
    private string _recommendedWinner = string.Empty;

    public string SourcePath { get; set; } = string.Empty;
    /// <summary>Where the file goes; a keep-both run replaces it with the renamed path.</summary>
    public string DestinationPath { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;

    public long SourceSize { get; set; }
    public DateTime SourceModified { get; set; }
    public long SourcePixels { get; set; }
    public string SourceQualityInfo { get; set; } = string.Empty;

    public bool DestinationExists { get; set; }
    public long DestSize { get; set; }
    public DateTime? DestModified { get; set; }
    public long DestPixels { get; set; }
    public string DestQualityInfo { get; set; } = string.Empty;

    public bool IsExactContentDuplicate { get; set; }
    public string ExistingDuplicatePath { get; set; } = string.Empty;

    /// <summary>A different file already sits at the destination path.</summary>
    public bool IsConflict => DestinationExists && !IsExactContentDuplicate;

    public CopyDecision Decision
    {
        get => _decision;
        set => Set(ref _decision, value, nameof(Decision), nameof(DecisionText));
    }

    public string DecisionText => Decision switch
    {
        CopyDecision.CopyNew => "Copy (New)",
        CopyDecision.UseSourceReplaceDest => "Replace with Source",
        CopyDecision.KeepBothRename => "Keep Both (Rename)",
        CopyDecision.KeepDestinationSkip => "Keep Destination",
        _ => "Skip (Identical)"
    };

    public string Status { get => _status; set => Set(ref _status, value); }
    public string StatusColor { get => _statusColor; set => Set(ref _statusColor, value); }
    public string Reason { get => _reason; set => Set(ref _reason, value); }
    public string RecommendedWinner { get => _recommendedWinner; set => Set(ref _recommendedWinner, value); }
}

public class FastCopyProgress
{
    public string Stage { get; set; } = string.Empty;
    public double PercentComplete { get; set; }
    public int CompletedFiles { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFile { get; set; } = string.Empty;
    public long BytesTransferred { get; set; }
    public long TotalBytesToTransfer { get; set; }
    public double SpeedBytesPerSec { get; set; }
}

public class FastCopySummary
{
    public int TotalScanned { get; set; }
    public int CopiedNew { get; set; }
    public int ReplacedBetterQuality { get; set; }
    public int RenamedKeptBoth { get; set; }
    public int SkippedDuplicates { get; set; }
    public int SkippedKeptDestination { get; set; }
    public int FailedCount { get; set; }
    public int VerifiedMissingCount { get; set; }
    public long TotalBytesCopied { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<string> Errors { get; set; } = new();
}
