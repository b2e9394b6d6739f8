/*
 * Two small rows of the main window: a drive offered for the large-file scan, with its free and
 * total space, and one file finding of the Windows repair page.
 */
using WinFixCleanPortable.Helpers;

namespace WinFixCleanPortable.Models;

public class DriveItem : ObservableItem
{
    private bool _isSelected;

    /// <summary>The drive root, such as C:\.</summary>
    public string Name { get; set; } = string.Empty;
    public long FreeBytes { get; set; }
    public long TotalBytes { get; set; }

    public string SpaceText => $"{Name}  ({FormatHelper.FormatBytes(FreeBytes)} free of {FormatHelper.FormatBytes(TotalBytes)})";
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
}

public class MissingFileItem
{
    public string FileName { get; set; } = string.Empty;
    /// <summary>Such as "Corrupt", "Repaired", "Cannot Repair", "OK" or "Missing".</summary>
    public string Status { get; set; } = string.Empty;
    /// <summary>Where the finding came from: the CBS log or the System32 check.</summary>
    public string Source { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
}
