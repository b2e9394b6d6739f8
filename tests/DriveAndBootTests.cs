// Tests drive scan parsing and action guards, and boot store parsing, entry checks,
// boot action guards and arguments, and EFI leftover cleanup.
using WinFixCleanPortable.Models;
using static WinFixCleanPortable.Services.BootManagerService;
using static WinFixCleanPortable.Services.DriveRepairService;
using BA = WinFixCleanPortable.Services.BootManagerService.BootAction;

namespace Tests;

public class DriveAndBootTests
{
    [Fact]
    public void ParseDrivesJson_RowsOrderProtectionProblems()
    {
        var json = """
[{'Number':4,'Size':9,'Style':'RAW','Partitions':[]},
{'Number':1,'Size':9,'IsOffline':true,'OfflineReason':'Policy','Partitions':[
{'PartitionNumber':2,'DriveLetter':'F','FileSystem':'NTFS'},
{'PartitionNumber':1,'DriveLetter':'','FileSystem':'NTFS'}]},
{'Number':0,'Size':9,'IsSystem':true,'Partitions':[
{'PartitionNumber':1,'Type':'System','IsSystem':true},
{'PartitionNumber':2,'Type':'Reserved','IsHidden':true},
{'PartitionNumber':3,'DriveLetter':'C','FileSystem':'NTFS'}]},
{'Number':3,'Size':0,'Style':'RAW','Partitions':[]},
{'Number':2,'Size':9,'IsReadOnly':true,'Partitions':{'PartitionNumber':1,'DriveLetter':'e','FileSystem':'RAW'}}]
""".Replace('\'', '"');
        var rows = ParseDrivesJson(json, "C", "");
        string P(int i) => string.Join("|", rows[i].Problems);

        Assert.Equal(new[] { "0/3/True", "1/1/False", "1/2/False", "2/1/False", "3/0/False", "4/0/False" },
            rows.Select(r => $"{r.DiskNumber}/{r.PartitionNumber}/{r.IsProtected}"));
        Assert.Contains("Windows system disk", rows[0].ProtectReason);
        Assert.Empty(rows[0].Problems);
        Assert.Matches(@"OFFLINE \(Policy\).*No drive letter", P(1));
        Assert.Single(rows[2].Problems);
        Assert.Equal("E", rows[3].DriveLetter);
        Assert.Matches("READ-ONLY.*RAW", P(3));
        Assert.Contains("No media", Assert.Single(rows[4].Problems));
        Assert.Contains("Not initialized", Assert.Single(rows[5].Problems));
    }

    [Fact]
    public void DriveValidators_BlockUnsafeActions()
    {
        const long GiB = 1L << 30;
        DriveRow R(int part = 1, long size = GiB, string l = "", bool sp = false, bool prot = false, long disk = GiB, bool boot = false, bool sys = false)
            => new() { PartitionNumber = part, PartitionSizeBytes = size, DriveLetter = l, IsSpecialPartition = sp,
                IsProtected = prot, DiskSizeBytes = disk, DiskIsBoot = boot, DiskIsSystem = sys };
        bool F(DriveRow r, string fs = "NTFS") => ValidateFormatPartition(r, fs).Ok;
        bool Reset(DriveRow r) => ValidateResetDisk(r, "exFAT").Ok;
        bool L(DriveRow r) => ValidateAssignLetter(r).Ok;

        Assert.False(F(R(prot: true)) || F(R(part: 0)) || F(R(sp: true)) || F(R(), "ntfs") || F(R(size: 32 * GiB + 1), "FAT32"));
        Assert.False(Reset(R(disk: 0)) || Reset(R(boot: true)) || Reset(R(sys: true)));
        Assert.True(F(R()) && F(R(size: 32 * GiB), "FAT32") && Reset(R()) && L(R()) && ValidateRepair(R(l: "E")).Ok);
        Assert.False(L(R(l: "E")) || L(R(part: 0)) || L(R(sp: true)) || ValidateRepair(R()).Ok);
    }

    [Theory]
    [InlineData("My'USB\"*! Holiday", "exFAT", "MyUSB Holid")]
    [InlineData("Holiday Photos Backup 2024 Summer", "NTFS", "Holiday Photos Backup 2024 Summe")]
    [InlineData("'$&", "NTFS", "USB_DRIVE")]
    public void SanitizeLabel_StripsAndCaps(string label, string fs, string expected)
        => Assert.Equal(expected, SanitizeLabel(label, fs));

    private static string G(char c) => $"{{{new string(c, 8)}-1111-2222-3333-{new string(c, 12)}}}";
    private static readonly string A = G('a'), B = G('b'), C = G('c'), U = G('d');

    private static string Sec(string title, string id, params string[] kv)
        => title + "\r\n-----\r\nidentifier  " + id + "\r\n" + string.Join("\r\n", kv) + "\r\n\r\n";

    [Fact]
    public void Bcdedit_ParsedAndEntriesClassified()
    {
        var s = ParseBcdeditOutput(
            Sec("Boot Manager", BootMgrGuid, "displayorder  " + A, "              " + B, "timeout       30") +
            Sec("Loader", A, "device  partition=C:") +
            Sec("Loader", B, "device  unknown") +
            Sec("Loader", C, @"device  partition=\Device\Vol4") +
            Sec("Firmware", U, @"path  \EFI\ubuntu\shimx64.efi", "description  ubuntu"));
        Assert.Equal(5, s.Count);
        var order = s[0].GetAll("displayorder");
        Assert.Equal(new[] { A, B }, order);
        Assert.Equal("30", s[0].Get("zeitlimit", "TIMEOUT"));

        BootEntryItem W(int i) => BuildEntry(s[i], false, A, A, order, null);
        Assert.Equal("Windows (running now) True OK", $"{W(1).Kind} {W(1).IsProtected} {W(1).Status}");
        Assert.StartsWith("Broken", W(2).Status);
        Assert.Equal("Hidden from menu", W(3).Status);
        using var esp = new TempDir();
        var linux = BuildEntry(s[4], true, A, A, new() { U }, esp.Path);
        Assert.Matches(@"^Linux / Other OS \(GRUB\) False Stale", $"{linux.Kind} {linux.IsProtected} {linux.Status}");
    }

    [Fact]
    public void ValidateAction_And_BuildCommandArgs()
    {
        bool Ok(BA a, bool fw = false, string st = "OK", string kind = "", bool prot = false, bool def = false, string? id = null)
            => ValidateAction(new() { Identifier = id ?? B, IsFirmware = fw, Status = st, Kind = kind, IsProtected = prot, IsDefault = def }, a).Ok;

        Assert.True(Ok(BA.Delete) && Ok(BA.Hide) && Ok(BA.SetDefault) && Ok(BA.BootFirst, fw: true));
        Assert.False(Ok(BA.Delete, prot: true) || Ok(BA.Hide, def: true));
        Assert.False(Ok(BA.SetDefault, fw: true) || Ok(BA.SetDefault, st: "Broken")
            || Ok(BA.SetDefault, kind: "Windows Recovery"));
        Assert.False(Ok(BA.BootFirst) || Ok(BA.BootFirst, true, "Stale"));
        Assert.False(Ok(BA.Show, id: "{current}"));

        BootEntryItem w = new() { Identifier = B }, fw = new() { Identifier = B, IsFirmware = true };
        Assert.Equal($"/delete {B} /cleanup", BuildCommandArgs(w, BA.Delete));
        Assert.Equal($"/set {FwBootMgrGuid} displayorder {B} /remove", BuildCommandArgs(fw, BA.Hide));
        Assert.Equal($"/displayorder {B} /remove", BuildCommandArgs(w, BA.Hide));
        Assert.Equal($"/set {B} description \"My Test  100\"", BuildCommandArgs(w, BA.Rename, "My \"Test\" & 100%|<>^"));
    }

    [Fact]
    public void EfiFolders_ListedAndLeftoverDeletedWithBackup()
    {
        using var esp = new TempDir();
        foreach (var f in new[] { "Microsoft/bootmgfw.efi", "Boot/bootx64.efi", "ubuntu/shimx64.efi", "Tools/d.bin" })
            esp.File("EFI/" + f, "abc");
        var list = ListEfiFolders(esp.Path, []);
        Assert.Equal(new[] { "Tools/False/False", "ubuntu/False/True", "Boot/True/False", "Microsoft/True/False" },
            list.Select(i => $"{i.Name}/{i.IsProtected}/{i.IsSelected}"));
        Assert.Equal(new[] { "OEM / Other", "Linux / GRUB leftover" }, list.Take(2).Select(i => i.Kind));
        Assert.False(ListEfiFolders(esp.Path, [new() { IsFirmware = true, Path = @"\EFI\ubuntu\a.efi" }])[1].IsSelected);

        Assert.False(BackupAndDeleteEfiFolder(esp.Path, new() { Name = "Microsoft" }).Ok || BackupAndDeleteEfiFolder(esp.Path, new() { Name = ".." }).Ok);

        var backups = Path.Combine(AppContext.BaseDirectory, "EFI_Backups");
        var before = Directory.CreateDirectory(backups).GetDirectories().Select(d => d.FullName).ToList();
        try
        {
            Assert.True(BackupAndDeleteEfiFolder(esp.Path, list[1]).Ok);
            Assert.False(Directory.Exists(esp.Path + "/EFI/ubuntu"));
            var made = Assert.Single(Directory.GetDirectories(backups).Except(before));
            Assert.Equal("abc", File.ReadAllText(made + "/shimx64.efi"));
        }
        finally
        {
            foreach (var d in Directory.GetDirectories(backups).Except(before)) Directory.Delete(d, true);
            if (!Directory.EnumerateFileSystemEntries(backups).Any()) Directory.Delete(backups);
        }
    }
}
