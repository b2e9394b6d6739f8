/*
 * A boot menu entry as the boot service reads and classifies it, and one folder of the EFI
 * system partition with its kind and the entries that use it.
 */
namespace WinFixCleanPortable.Models;

public class BootEntryItem
{
    public bool IsFirmware { get; set; }
    /// <summary>Which menu holds the entry: the Windows boot menu or the UEFI firmware menu.</summary>
    public string Store { get; set; } = string.Empty;
    public string Identifier { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Device { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public bool IsCurrent { get; set; }
    public bool IsDefault { get; set; }
    public bool InMenu { get; set; }

    public string Kind { get; set; } = string.Empty;
    public string KindColor { get; set; } = string.Empty;
    public bool IsProtected { get; set; }
    public string ProtectReason { get; set; } = string.Empty;
    public string Advice { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string StatusColor { get; set; } = string.Empty;

    public string DisplayName => string.IsNullOrWhiteSpace(Description) ? Identifier : Description;
}

public class EfiFolderItem : ObservableItem
{
    private bool _isSelected;

    public string Name { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string ReferencedBy { get; set; } = string.Empty;
    public bool IsProtected { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string KindColor { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;

    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
}
