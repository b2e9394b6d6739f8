/*
 * Runs a PowerShell inventory of every disk and partition and parses its marked JSON output into
 * one DriveRow per visible partition, or one row per disk when none is shown. Each row gets
 * plain-language problem texts attached. The static Validate methods check a scanned row before
 * any PowerShell, chkdsk or registry action runs. Format and reset scripts start with a guard that
 * re-reads the disk and stops if it is a system or boot disk or its size differs from the scan, so
 * a scan must come before any of these actions. The class holds no instance state; the rows carry
 * all context between calls.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using WinFixCleanPortable.Helpers;
using WinFixCleanPortable.Models;

namespace WinFixCleanPortable.Services;

/// <summary>
/// Portable drive/disk repair service built on the Windows storage PowerShell cmdlets.
/// Inventories every PHYSICAL DISK (internal + USB, incl. offline/RAW/empty ones) plus partitions and
/// repairs USB sticks, SD cards and hard drives. Detects and fixes usability problems such as:
///   - disk OFFLINE / read-only flags
///   - RAW / unreadable / unformatted file systems
///   - Explorer/My Computer not showing it (missing drive letter)
///   - file-system errors (chkdsk)
/// Supported formats: exFAT, NTFS, FAT32.
/// </summary>
public class DriveRepairService
{
    /// <summary>File systems offered by the UI AND accepted by the back end.</summary>
    public static readonly string[] AllowedFileSystems = new[] { "exFAT", "NTFS", "FAT32" };

    /// <summary>
    /// 32 GiB, which is 34,359,738,368 bytes. Both validators refuse FAT32 only when the size is
    /// strictly greater than this.
    /// </summary>
    public const long Fat32MaxBytes = 32L * 1024 * 1024 * 1024;

    /// <summary>
    /// Partitions of these types count as special. Special partitions cannot be formatted or given
    /// a letter, and they are never flagged for a missing letter or a RAW file system.
    /// </summary>
    private static readonly HashSet<string> SpecialPartitionTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Reserved", "Recovery", "Unknown"
    };

    // ------------------------------ inventory ------------------------------

    private const string ListScript = """
        $ErrorActionPreference='Stop'
        $out = @()
        foreach ($d in @(Get-Disk)) {
          $pl = @()
          $parts = @()
          try { $parts = @(Get-Partition -DiskNumber $d.Number -ErrorAction Stop) } catch {}
          foreach ($p in $parts) {
            $v = $null
            try { $v = $p | Get-Volume -ErrorAction Stop } catch {}
            $dl = ''
            if ($p.DriveLetter -and [int][char]$p.DriveLetter -ne 0) { $dl = [string]$p.DriveLetter }
            $pl += [pscustomobject]@{
              PartitionNumber = [int]$p.PartitionNumber; DriveLetter = $dl; Size = [int64]$p.Size
              Type = [string]$p.Type; IsHidden = [bool]$p.IsHidden; IsSystem = [bool]$p.IsSystem; IsBoot = [bool]$p.IsBoot
              FileSystem = $(if ($v) { [string]$v.FileSystem } else { '' })
              Label = $(if ($v) { [string]$v.FileSystemLabel } else { '' })
              Free = $(if ($v) { [int64]$v.SizeRemaining } else { [int64]0 })
              Health = $(if ($v) { [string]$v.HealthStatus } else { '' })
            }
          }
          $out += [pscustomobject]@{
            Number = [int]$d.Number; Name = [string]$d.FriendlyName; Bus = [string]$d.BusType; Size = [int64]$d.Size
            Style = [string]$d.PartitionStyle; IsOffline = [bool]$d.IsOffline; IsReadOnly = [bool]$d.IsReadOnly
            IsSystem = [bool]$d.IsSystem; IsBoot = [bool]$d.IsBoot; Health = [string]$d.HealthStatus
            OfflineReason = [string]$d.OfflineReason; Partitions = $pl
          }
        }
        '@@JSON@@' + (ConvertTo-Json -InputObject @($out) -Depth 6 -Compress)
        """;

    /// <summary>
    /// Returns either the rows or an error message, never both. On failure the row list is empty
    /// rather than null.
    /// </summary>
    public async Task<(List<DriveRow> Rows, string? Error)> GetDrivesAsync(CancellationToken ct = default)
    {
        var r = await ProcessRunner.RunPowerShellAsync(ListScript, null, ct);
        // The marker separates the JSON from anything PowerShell printed before it, so warnings
        // printed ahead of the JSON do not break the parse.
        var marker = r.StdOut.IndexOf("@@JSON@@", StringComparison.Ordinal);
        if (marker < 0)
        {
            // Prefers stderr and falls back to stdout when stderr is blank.
            var err = string.IsNullOrWhiteSpace(r.StdErr) ? r.StdOut : r.StdErr;
            // Any text containing "Access" or "denied" is treated as missing elevation and
            // replaced with a hint to restart as admin.
            if (err.Contains("Access", StringComparison.OrdinalIgnoreCase) ||
                err.Contains("denied", StringComparison.OrdinalIgnoreCase))
            {
                err = "Access denied — please click 'Restart as Admin' to scan and fix drives.";
            }

            // Shorten keeps at most 300 characters of the raw error.
            return (new List<DriveRow>(), "Could not read disks: " + Shorten(err));
        }
        // Everything after the marker is the compressed JSON array.
        var json = r.StdOut[(marker + "@@JSON@@".Length)..].Trim();
        try
        {
            // Both letters are read at scan time so ParseDrivesJson can mark the disks that hold
            // them as protected.
            var rows = ParseDrivesJson(json, GetSystemDriveLetter(), GetAppDriveLetter());
            return (rows, null);
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Drive JSON parse failed", ex);
            return (new List<DriveRow>(), "Could not parse disk list: " + ex.Message);
        }
    }

    /// <summary>
    /// Takes the root of the Windows system directory, so "C:\" becomes "C". Falls back to "C" when
    /// no root is found.
    /// </summary>
    public static string GetSystemDriveLetter()
    {
        var root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        return root.TrimEnd('\\', ':').ToUpperInvariant();
    }

    /// <summary>
    /// Returns the upper-case letter of the drive the app runs from. Returns an empty string when
    /// the path has no ':' at index 1, such as a UNC path.
    /// </summary>
    public static string GetAppDriveLetter()
    {
        var root = Path.GetPathRoot(FormatHelper.GetPortableBaseDirectory()) ?? string.Empty;
        if (root.Length < 2 || root[1] != ':')
        {
            return string.Empty;
        }

        return root[..1].ToUpperInvariant();
    }

    /// <summary>Flatten the Get-Disk JSON into one <see cref="DriveRow"/> per partition (or per disk row when there is no partition).</summary>
    public static List<DriveRow> ParseDrivesJson(string json, string systemLetter, string appLetter)
    {
        var rows = new List<DriveRow>();
        using var doc = JsonDocument.Parse(json);
        // A lone object is wrapped in a one-item list, so both JSON shapes are handled.
        var disks = doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.EnumerateArray().ToList()
            : new List<JsonElement> { doc.RootElement };

        foreach (var d in disks)
        {
            var partitions = new List<JsonElement>();
            // "Partitions" may be missing, a single object or an array. All three cases become a
            // list.
            if (d.TryGetProperty("Partitions", out var parts))
            {
                if (parts.ValueKind == JsonValueKind.Array)
                {
                    partitions = parts.EnumerateArray().ToList();
                }
                else if (parts.ValueKind == JsonValueKind.Object)
                {
                    partitions.Add(parts);
                }
            }

            // Only one-character values count, so unlettered partitions, whose letter is empty,
            // drop out.
            var letters = partitions.Select(p => Str(p, "DriveLetter").ToUpperInvariant())
                .Where(l => l.Length == 1).ToList();

            var isSys = Bool(d, "IsSystem");
            var isBoot = Bool(d, "IsBoot");
            var holdsSys = letters.Contains(systemLetter);
            var holdsApp = !string.IsNullOrEmpty(appLetter) && letters.Contains(appLetter);

            // The reasons are checked in this order: a boot disk or the disk holding the Windows
            // letter, then a disk flagged IsSystem, then the disk the app runs from. An empty
            // string means the disk is unprotected.
            var protectReason = isBoot || holdsSys
                ? "Windows system disk — cannot be formatted or reset"
                : isSys
                    ? "Contains the boot (EFI) partition — cannot be formatted or reset"
                    : holdsApp
                        ? "This portable app is running from this disk — copy it elsewhere first"
                        : string.Empty;

            // Local factory that builds a new row filled with the disk-level fields. It is used
            // both for partition rows and for the whole-disk fallback row.
            DriveRow MakeBase() => new()
            {
                DiskNumber = Int(d, "Number"), DiskName = Str(d, "Name"), BusType = Str(d, "Bus"),
                DiskSizeBytes = Long(d, "Size"), PartitionStyle = Str(d, "Style"),
                DiskOffline = Bool(d, "IsOffline"), OfflineReason = Str(d, "OfflineReason"),
                DiskReadOnly = Bool(d, "IsReadOnly"), DiskIsSystem = isSys, DiskIsBoot = isBoot,
                DiskHealth = Str(d, "Health"), IsProtected = protectReason.Length > 0, ProtectReason = protectReason
            };

            var diskProtected = protectReason.Length > 0;
            // Counts the rows added for this disk. If it stays at zero, one whole-disk row is
            // added below.
            var added = 0;
            foreach (var p in partitions)
            {
                var type = Str(p, "Type");
                // A partition is special if it is hidden, is a system partition, or has a type in
                // SpecialPartitionTypes.
                var hidden = Bool(p, "IsHidden") || Bool(p, "IsSystem") || SpecialPartitionTypes.Contains(type);
                var letter = Str(p, "DriveLetter").ToUpperInvariant();
                // Hidden partitions without a drive letter are skipped on protected disks,
                // and hidden "Reserved" partitions without a letter are skipped on every disk.
                if (hidden && (diskProtected || type.Equals("Reserved", StringComparison.OrdinalIgnoreCase)) && letter.Length == 0)
                {
                    continue;
                }

                var row = MakeBase();
                row.PartitionNumber = Int(p, "PartitionNumber");
                row.DriveLetter = letter;
                row.Label = Str(p, "Label");
                row.FileSystem = Str(p, "FileSystem");
                row.PartitionSizeBytes = Long(p, "Size");
                row.FreeBytes = Long(p, "Free");
                row.PartitionType = type;
                row.IsSpecialPartition = hidden;
                row.VolumeHealth = Str(p, "Health");
                // This runs after every field is set, because DetectProblems reads DriveLetter,
                // FileSystem and VolumeHealth.
                DetectProblems(row);
                rows.Add(row);
                added++;
            }

            // Reached when the disk has no partitions or every partition was skipped as hidden.
            if (added == 0)
            {
                var whole = MakeBase();
                // A size of zero or less is taken as an empty slot. Only the no-media text is
                // added, and the disk-level checks are skipped.
                if (whole.DiskSizeBytes <= 0)
                {
                    whole.Problems.Add("No media inserted (empty card reader slot or disconnected device) — insert the card/drive and Rescan");
                    rows.Add(whole);
                }
                else
                {
                    // Adds the disk-level offline, read-only and health texts. Whether the
                    // partition checks also run depends on IsWholeDiskRow.
                    DetectProblems(whole);
                    // A RAW partition style means there is no partition table. The unallocated
                    // text needs a scan that found no partitions at all, so a disk whose
                    // partitions were all skipped as hidden gets neither text.
                    if (whole.PartitionStyle.Equals("RAW", StringComparison.OrdinalIgnoreCase))
                    {
                        whole.Problems.Add("Not initialized (no partition table) — use 'Full Reset & Format'");
                    }
                    else if (partitions.Count == 0)
                    {
                        whole.Problems.Add("No partitions (unallocated) — use 'Full Reset & Format'");
                    }
                    rows.Add(whole);
                }
            }
        }

        // Sorting by disk and then by partition number keeps each disk's rows together, whatever
        // order the script returned them in.
        return rows.OrderBy(r => r.DiskNumber).ThenBy(r => r.PartitionNumber).ToList();
    }

    /// <summary>
    /// Appends problem texts to the row; an empty list means no problem was found. The disk-level
    /// checks run for every row, so each partition row of an offline disk repeats the offline text.
    /// </summary>
    private static void DetectProblems(DriveRow r)
    {
        if (r.DiskOffline)
        {
            // With OfflineReason "Policy" this gives "Disk is OFFLINE (Policy) — click 'Bring
            // Online'". A blank reason leaves out the brackets.
            r.Problems.Add("Disk is OFFLINE" + (string.IsNullOrWhiteSpace(r.OfflineReason) ? "" : " (" + r.OfflineReason + ")") + " — click 'Bring Online'");
        }

        if (r.DiskReadOnly)
        {
            r.Problems.Add("Disk is READ-ONLY / write-protected — click 'Clear Read-Only'");
        }

        // A blank health value is treated as unknown rather than as a problem. Any other value
        // that is not "Healthy" is flagged.
        if (!string.IsNullOrWhiteSpace(r.DiskHealth) && !r.DiskHealth.Equals("Healthy", StringComparison.OrdinalIgnoreCase))
        {
            r.Problems.Add($"Disk health: {r.DiskHealth} — hardware may be failing, back up data now");
        }

        // A whole-disk row has no volume, so the letter, file-system and volume-health checks are
        // skipped.
        if (r.IsWholeDiskRow)
        {
            return;
        }

        if (string.IsNullOrEmpty(r.DriveLetter) && !r.IsSpecialPartition)
        {
            r.Problems.Add("No drive letter (not visible in Explorer) — click 'Assign Drive Letter'");
        }

        if (!r.IsSpecialPartition)
        {
            // A blank file system counts as RAW, since the script writes '' when Get-Volume failed
            // for the partition.
            if (string.IsNullOrWhiteSpace(r.FileSystem) || r.FileSystem.Equals("RAW", StringComparison.OrdinalIgnoreCase))
            {
                r.Problems.Add("RAW / unreadable file system — try 'Repair', otherwise 'Format'");
            }
        }

        // This check also runs for special partitions.
        if (!string.IsNullOrWhiteSpace(r.VolumeHealth) && !r.VolumeHealth.Equals("Healthy", StringComparison.OrdinalIgnoreCase))
        {
            r.Problems.Add($"File system errors ({r.VolumeHealth}) — click 'Repair (CHKDSK)'");
        }
    }

    // ------------------------------ validation ------------------------------

    public static (bool Ok, string Msg) ValidateFormatPartition(DriveRow r, string fileSystem)
    {
        // Checks run in order and the first failure wins. Protection is checked first, so a
        // protected disk shows its reason even when the chosen file system is also invalid.
        if (r.IsProtected)
        {
            return (false, $"Blocked: {r.ProtectReason}.");
        }

        if (r.IsWholeDiskRow)
        {
            return (false, "This disk has no partition — use 'Full Reset & Format Whole Disk'.");
        }

        if (r.IsSpecialPartition)
        {
            return (false, "Blocked: this is a special (EFI/Recovery/hidden) partition.");
        }

        // The name must match an AllowedFileSystems entry exactly, including case, because it is
        // inserted unquoted into the PowerShell script.
        if (!AllowedFileSystems.Contains(fileSystem))
        {
            return (false, "Unsupported file system.");
        }

        // A 64 GiB partition is refused. A partition of exactly 32 GiB passes, because the test is
        // strictly greater than the limit.
        if (fileSystem == "FAT32" && r.PartitionSizeBytes > Fat32MaxBytes)
        {
            return (false, "FAT32 cannot be used on partitions larger than 32 GB — choose exFAT (works on TV/phones/Mac/Windows) or NTFS.");
        }

        return (true, string.Empty);
    }

    /// <summary>
    /// Compares against the whole-disk size rather than a partition size, because a reset replaces
    /// every partition.
    /// </summary>
    public static (bool Ok, string Msg) ValidateResetDisk(DriveRow r, string fileSystem)
    {
        if (r.DiskSizeBytes <= 0)
        {
            return (false, "No media in this device (empty card reader?) — insert the card/drive and click Rescan.");
        }

        // Also checks the disk's raw boot and system flags. The message falls back to "system
        // disk" when no reason text was set.
        if (r.IsProtected || r.DiskIsBoot || r.DiskIsSystem)
        {
            return (false, $"Blocked: {(string.IsNullOrEmpty(r.ProtectReason) ? "system disk" : r.ProtectReason)}.");
        }

        if (!AllowedFileSystems.Contains(fileSystem))
        {
            return (false, "Unsupported file system.");
        }

        if (fileSystem == "FAT32" && r.DiskSizeBytes > Fat32MaxBytes)
        {
            return (false, "FAT32 cannot be used on disks larger than 32 GB — choose exFAT or NTFS.");
        }

        return (true, string.Empty);
    }

    /// <summary>
    /// Repair needs a letter, because chkdsk is called with "X:". The Windows and app letters are
    /// read again at call time, not taken from the scan.
    /// </summary>
    public static (bool Ok, string Msg) ValidateRepair(DriveRow r)
    {
        if (string.IsNullOrEmpty(r.DriveLetter))
        {
            return (false, "Assign a drive letter first, then run Repair.");
        }

        if (r.DriveLetter == GetSystemDriveLetter())
        {
            return (false, "The Windows drive can't be repaired while running — use 'Windows Repair' → CHKDSK online scan instead.");
        }

        if (r.DriveLetter == GetAppDriveLetter())
        {
            return (false, "This app is running from this drive — copy it to another drive first.");
        }

        return (true, string.Empty);
    }

    /// <summary>
    /// Only a real, unlettered and non-special partition passes this check.
    /// </summary>
    public static (bool Ok, string Msg) ValidateAssignLetter(DriveRow r)
    {
        if (r.IsWholeDiskRow)
        {
            return (false, "This disk has no partition yet — use 'Full Reset & Format'.");
        }

        if (!string.IsNullOrEmpty(r.DriveLetter))
        {
            return (false, $"Already has drive letter {r.DriveLetter}:.");
        }

        if (r.IsSpecialPartition)
        {
            return (false, "Special (EFI/Recovery/hidden) partitions should not get a drive letter.");
        }

        return (true, string.Empty);
    }

    // ------------------------------ repair actions ------------------------------

    /// <summary>File-system safe label: letters/digits/space/_/-/., length-limited (32 NTFS, 11 otherwise).</summary>
    public static string SanitizeLabel(string? label, string fileSystem)
    {
        // Removes everything except word characters, whitespace, '-' and '.', then trims, so
        // "My*USB!" becomes "MyUSB". Quote characters are removed too, so the label cannot close
        // the single-quoted string it is placed in inside the scripts.
        var cleaned = System.Text.RegularExpressions.Regex.Replace(label ?? string.Empty, @"[^\w\s\-\.]", "").Trim();
        // Example: "Holiday Photos Backup" has 21 characters, so on exFAT it is cut to "Holiday
        // Pho" (11 characters).
        var cap = fileSystem == "NTFS" ? 32 : 11;
        if (cleaned.Length > cap)
        {
            cleaned = cleaned[..cap];
        }
        // An empty label, or one with every character stripped, falls back to "USB_DRIVE".
        return string.IsNullOrWhiteSpace(cleaned) ? "USB_DRIVE" : cleaned;
    }

    /// <summary>
    /// Prefix for the destructive scripts. It re-reads the disk by number and throws, which ends
    /// the script under the Stop preference, if the disk is now a system or boot disk or its byte
    /// size differs from the scanned one. It also leaves $d set for the lines that follow.
    /// </summary>
    private static string GuardScript(DriveRow r) => $$"""
$ErrorActionPreference='Stop'
$d = Get-Disk -Number {{r.DiskNumber}}
if ($d.IsSystem -or $d.IsBoot) { throw 'BLOCKED: protected system/boot disk' }
if ([int64]$d.Size -ne {{r.DiskSizeBytes}}) { throw 'BLOCKED: the disk changed since the last scan (re-plugged?) - click Rescan and try again' }
""";

    /// <summary>
    /// Clears the offline flag. Under the Stop preference a failure ends the script before the
    /// success line is printed.
    /// </summary>
    public Task<ProcessResult> BringOnlineAsync(DriveRow r, Action<string> log)
        => ProcessRunner.RunPowerShellAsync($"""
$ErrorActionPreference='Stop'; Set-Disk -Number {r.DiskNumber} -IsOffline $false; 'Disk {r.DiskNumber} is now ONLINE'
""", log);

    public Task<ProcessResult> ClearReadOnlyAsync(DriveRow r, Action<string> log)
        => ProcessRunner.RunPowerShellAsync($"""
$ErrorActionPreference='Stop'; Set-Disk -Number {r.DiskNumber} -IsReadOnly $false; 'Read-only flag cleared on disk {r.DiskNumber}'
""", log);

    /// <summary>
    /// Windows picks the letter. The partition is then read again to report which letter was given.
    /// </summary>
    public Task<ProcessResult> AssignLetterAsync(DriveRow r, Action<string> log)
        => ProcessRunner.RunPowerShellAsync($"$ErrorActionPreference='Stop'; Add-PartitionAccessPath -DiskNumber {r.DiskNumber} -PartitionNumber {r.PartitionNumber} -AssignDriveLetter; " +
            $$"""
$p = Get-Partition -DiskNumber {{r.DiskNumber}} -PartitionNumber {{r.PartitionNumber}}; "Assigned drive letter: $($p.DriveLetter):"
""", log);

    /// <summary>
    /// Refreshes the Windows storage cache. It does not re-read the disk list; GetDrivesAsync must
    /// be called again to see any changes.
    /// </summary>
    public Task<ProcessResult> RescanHardwareAsync(Action<string> log)
        => ProcessRunner.RunPowerShellAsync("Update-HostStorageCache; 'Storage hardware rescanned'", log);

    /// <summary>
    /// /f fixes errors and /x dismounts the volume first. Cancellation is passed through to the
    /// chkdsk process. chkdsk exits 1 when it found and fixed errors and 2 after a cleanup, so both
    /// count as a finished repair.
    /// </summary>
    public async Task<ProcessResult> RepairAsync(DriveRow r, Action<string> log, CancellationToken ct = default)
    {
        var result = await ProcessRunner.RunAsync("chkdsk.exe", $"{r.DriveLetter}: /f /x", log, ct);
        return result.ExitCode is 1 or 2 ? new ProcessResult { ExitCode = 0, StdOut = result.StdOut, StdErr = result.StdErr } : result;
    }

    public Task<ProcessResult> FormatPartitionAsync(DriveRow r, string fs, string label, bool quick, Action<string> log, CancellationToken ct = default)
    {
        var lbl = SanitizeLabel(label, fs);
        // Quick mode leaves out -Full; otherwise a full format is requested.
        var mode = quick ? string.Empty : "-Full";
        // After formatting, a partition left without a letter gets one, so it shows in Explorer.
        // The last line reports the final letter.
        return ProcessRunner.RunPowerShellAsync(GuardScript(r) + $$"""

$r = Format-Partition -DiskNumber {{r.DiskNumber}} -PartitionNumber {{r.PartitionNumber}} -FileSystem {{fs}} -NewFileSystemLabel '{{lbl}}' {{mode}} -Confirm:$false -Force
$p = Get-Partition -DiskNumber {{r.DiskNumber}} -PartitionNumber {{r.PartitionNumber}}
if (-not $p.DriveLetter -or [int][char]$p.DriveLetter -eq 0) { $p | Add-PartitionAccessPath -AssignDriveLetter; $p = Get-Partition -DiskNumber {{r.DiskNumber}} -PartitionNumber {{r.PartitionNumber}} }
"FORMAT OK: $($p.DriveLetter): {{fs}} '{{lbl}}'"
""", log, ct);
    }

    /// <summary>
    /// Wipes the whole disk and creates one partition that uses all of its space.
    /// </summary>
    public Task<ProcessResult> ResetAndFormatDiskAsync(DriveRow r, string fs, string label, string partitionStyle, Action<string> log, CancellationToken ct = default)
    {
        var lbl = SanitizeLabel(label, fs);
        // Any value other than "GPT", compared case-insensitively, becomes MBR.
        var ps = partitionStyle.Equals("GPT", StringComparison.OrdinalIgnoreCase) ? "GPT" : "MBR";
        // The steps run in this order. The disk is brought online and made writable first. $d is
        // then re-read so the RAW check sees the current style, and only a non-RAW disk is
        // cleared. Initialize-Disk errors are ignored so a failure there does not stop the run.
        // The new partition pauses two seconds before Format-Volume runs on it.
        return ProcessRunner.RunPowerShellAsync(GuardScript(r) + $$"""

if ($d.IsOffline) { Set-Disk -Number {{r.DiskNumber}} -IsOffline $false; 'Disk brought online' }
if ($d.IsReadOnly) { Set-Disk -Number {{r.DiskNumber}} -IsReadOnly $false; 'Read-only cleared' }
$d = Get-Disk -Number {{r.DiskNumber}}
if ($d.PartitionStyle -ne 'RAW') { Clear-Disk -Number {{r.DiskNumber}} -RemoveData -RemoveOEM -Confirm:$false; 'Old partitions removed' }
Initialize-Disk -Number {{r.DiskNumber}} -PartitionStyle {{ps}} -ErrorAction SilentlyContinue
'Disk initialized ({{ps}})'
$p = New-Partition -DiskNumber {{r.DiskNumber}} -UseMaximumSize -AssignDriveLetter
Start-Sleep -Seconds 2
$v = Format-Volume -Partition $p -FileSystem {{fs}} -NewFileSystemLabel '{{lbl}}' -Confirm:$false -Force
"RESET + FORMAT OK: $($v.DriveLetter): {{fs}} '{{lbl}}' ($([math]::Round($v.Size/1GB,2)) GB)"
""", log, ct);
    }

    /// <summary>
    /// Removes every known USB write-protection policy flag (GPO + registry) so formatting/writing works.
    /// Checked values:
    ///   - StorageDevicePolicies\WriteProtect (group policy "Removable Disks: Deny write access")
    ///   - RemovableStorageDevices policy deny-write / deny-read / deny-all
    /// </summary>
    public static List<string> RemoveUsbWriteProtectionPolicies()
    {
        // Each registry value is handled on its own. A failure on one is reported, and the
        // remaining values are still checked.
        var report = new List<string>();

        void Fix(string subKey, string valueName)
        {
            try
            {
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey, writable: true);
                // A missing key is reported as OK, and nothing is created.
                if (k == null)
                {
                    report.Add($"OK (not present): HKLM\\{subKey}\\{valueName}");
                    return;
                }

                var cur = k.GetValue(valueName);
                // Only a non-zero value is rewritten, as a DWORD 0. Missing or zero values are
                // left as they are. A value that Convert.ToInt32 cannot convert throws and
                // produces a FAILED entry.
                if (cur != null && Convert.ToInt32(cur) != 0)
                {
                    k.SetValue(valueName, 0, Microsoft.Win32.RegistryValueKind.DWord);
                    report.Add($"FIXED: HKLM\\{subKey}\\{valueName} was {cur} → set to 0");
                }
                else
                {
                    report.Add($"OK: HKLM\\{subKey}\\{valueName} = {cur ?? "not set"}");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including lack of write access to HKLM, becomes a FAILED line
                // instead of stopping the other checks.
                report.Add($"FAILED: HKLM\\{subKey}\\{valueName} ({ex.Message}) — run as Admin");
            }
        }

        // The report has one line per value, in the order of these calls.
        Fix(@"SYSTEM\CurrentControlSet\Control\StorageDevicePolicies", "WriteProtect");
        Fix(@"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices\{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}", "Deny_Write");
        Fix(@"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices\{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}", "Deny_Read");
        Fix(@"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices", "Deny_All");

        // The whole report is logged as one line and also returned to the caller.
        AppLogger.LogInfo("USB write-protection policy check: " + string.Join(" | ", report));
        return report;
    }

    // ------------------------------ json helpers ------------------------------

    private static string Str(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? string.Empty).Replace("\0", "").Trim() : string.Empty;

    /// <summary>
    /// Only a JSON true counts. A missing property, false, or any other kind gives false.
    /// </summary>
    private static bool Bool(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A missing or non-numeric value gives 0. GetInt32 throws on a number outside int range, and
    /// GetDrivesAsync reports that as a parse error.
    /// </summary>
    private static int Int(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    /// <summary>
    /// A missing or non-numeric value gives 0, which ParseDrivesJson reads as an empty slot when it
    /// is the disk size.
    /// </summary>
    private static long Long(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

    /// <summary>
    /// Strings of up to 300 characters are trimmed. Longer strings are cut to 300 characters and
    /// "..." is appended, without trimming.
    /// </summary>
    private static string Shorten(string s) => s.Length <= 300 ? s.Trim() : s[..300] + "...";
}
