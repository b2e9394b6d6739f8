/*
 * One junk category. Analysis sets its size, count, status and the exact files it counted;
 * cleaning deletes those files and updates the same fields, which the grid shows as they change.
 */
namespace WinFixCleanPortable.Models;

public class JunkCategoryItem : ObservableItem
{
    private bool _isSelected;
    private long _sizeBytes;
    private int _fileCount;
    private string _status = "Not analyzed";

    /// <summary>Key the junk service switches on.</summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string PathsSummary { get; set; } = string.Empty;
    public bool RequiresAdmin { get; set; }
    public List<string> FilePaths { get; } = new();

    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    public long SizeBytes { get => _sizeBytes; set => Set(ref _sizeBytes, value); }
    public int FileCount { get => _fileCount; set => Set(ref _fileCount, value); }
    public string Status { get => _status; set => Set(ref _status, value); }
}
