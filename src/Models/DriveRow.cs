/*
 * One partition of a disk, or the whole disk when no partition is listed, as the drive scan
 * reports it: disk facts, partition and volume facts, protection, and the problems found.
 */
using WinFixCleanPortable.Helpers;

namespace WinFixCleanPortable.Models;

public class DriveRow
{
    public int DiskNumber { get; set; }
    public string DiskName { get; set; } = string.Empty;
    public string BusType { get; set; } = string.Empty;
    public long DiskSizeBytes { get; set; }
    public string PartitionStyle { get; set; } = string.Empty;
    public bool DiskOffline { get; set; }
    public string OfflineReason { get; set; } = string.Empty;
    public bool DiskReadOnly { get; set; }
    public bool DiskIsSystem { get; set; }
    public bool DiskIsBoot { get; set; }
    public string DiskHealth { get; set; } = string.Empty;
    public bool IsProtected { get; set; }
    public string ProtectReason { get; set; } = string.Empty;

    /// <summary>0 on a whole-disk row; partitions are numbered from 1.</summary>
    public int PartitionNumber { get; set; }
    public string DriveLetter { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string FileSystem { get; set; } = string.Empty;
    public long PartitionSizeBytes { get; set; }
    public long FreeBytes { get; set; }
    public string PartitionType { get; set; } = string.Empty;
    public bool IsSpecialPartition { get; set; }
    public string VolumeHealth { get; set; } = string.Empty;

    public List<string> Problems { get; } = new();

    public bool IsWholeDiskRow => PartitionNumber <= 0;
    public bool IsNoMedia => DiskSizeBytes <= 0;
    public string DiskTitle => $"Disk {DiskNumber}: {DiskName}";
    public string LetterDisplay => string.IsNullOrEmpty(DriveLetter) ? "(no letter)" : DriveLetter + ":";
    public string SizeDisplay => FormatHelper.FormatBytes(IsWholeDiskRow ? DiskSizeBytes : PartitionSizeBytes);
}
