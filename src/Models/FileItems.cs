/*
 * Result rows of the large-file scan and the duplicate scan. Both carry the user's check mark,
 * which the grids change, and a readable size.
 */
using WinFixCleanPortable.Helpers;

namespace WinFixCleanPortable.Models;

public class ScannedFileItem : ObservableItem
{
    private bool _isSelected;

    public string FileName { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public string DirectoryPath { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string BadgeColor { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTime LastModified { get; set; }
    public bool IsArchive { get; set; }
    public bool IsDiskImage { get; set; }
    public bool IsLarge { get; set; }
    public bool IsInstallerOrMedia { get; set; }

    public string SizeFormatted => FormatHelper.FormatBytes(SizeBytes);
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
}

public class DuplicateFileItem : ObservableItem
{
    private bool _isSelected;

    /// <summary>Shared by every copy of one content; groups are numbered from 1.</summary>
    public int GroupId { get; set; }
    public string GroupHeader { get; set; } = string.Empty;
    public string GroupColor { get; set; } = string.Empty;
    public string HashShort { get; set; } = string.Empty;
    public int GroupCount { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public string DirectoryPath { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTime LastModified { get; set; }

    public string SizeFormatted => FormatHelper.FormatBytes(SizeBytes);
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
}
