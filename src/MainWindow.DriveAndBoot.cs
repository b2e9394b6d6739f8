/*
 * Runs the drive-repair and boot-menu parts of the main window. Each button handler follows the
 * same steps: check admin rights, take the selected grid row, have the repair or boot service
 * validate the action, confirm with the user, then await the service call. Drive actions all go
 * through RunDriveActionAsync, which logs the result and rescans so the grid shows the disk's new
 * state. Boot actions also rescan after applying. The last scan results are kept in _driveRows and
 * _bootEntries. Full reset reads _driveRows to list the disk's letters, so it depends on a prior
 * scan. Service progress goes through DriveLog and BootLog, which add a timestamp.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinFixCleanPortable.Helpers;
using WinFixCleanPortable.Models;
using WinFixCleanPortable.Services;
using WinFixCleanPortable.Views;

namespace WinFixCleanPortable;

public partial class MainWindow
{
    /// <summary>
    /// Uses a synchronous Dispatcher.Invoke so service callbacks on worker threads can append to
    /// the UI text box, and the caller waits until the line is written.
    /// </summary>
    private void DriveLog(string line)
    {
        Dispatcher.Invoke(new Action(() =>
        {
            DriveLogBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}");
            DriveLogBox.ScrollToEnd();
        }));
    }

    /// <summary>
    /// Busy mode shows an indeterminate bar and disables the scan, repair and format buttons, so
    /// a second disk action cannot start while one runs.
    /// </summary>
    private void SetDriveBusy(bool busy, string status)
    {
        DriveStatusText.Text = status;
        DriveProgressBar.Visibility = busy ? Visibility.Visible : Visibility.Hidden;
        DriveProgressBar.IsIndeterminate = busy;
        DriveScanBtn.IsEnabled = !busy;
        DriveActionsPanel.IsEnabled = DriveFormatPanel.IsEnabled = !busy;
    }

    private async Task ScanDrivesAsync()
    {
        SetDriveBusy(true, "Scanning all disks, partitions and volumes...");

        // The grid is rebound and the scanned-once flag is set before the error check, so whatever
        // rows the service returned are still shown when it also reports an error.
        var (rows, error) = await _driveService.GetDrivesAsync();
        _drivesScannedOnce = true;
        _driveRows = rows;
        DrivesGrid.ItemsSource = _driveRows;

        if (error != null)
        {
            DriveLog(error);
            SetDriveBusy(false, error);
            return;
        }

        // Counts only rows with problems that are neither protected nor without media; for
        // example, 5 rows with 2 problem rows, one of them protected, gives 1.
        int problems = rows.Count(r => r.Problems.Count > 0 && !r.IsProtected && !r.IsNoMedia);
        // A disk yields several rows, one per partition or volume, so disks are counted by
        // distinct DiskNumber; two disks with 3 and 2 rows read "2 disk(s), 5 item(s)".
        SetDriveBusy(false, $"Found {rows.Select(r => r.DiskNumber).Distinct().Count()} disk(s), {rows.Count} item(s) — {problems} need fixing.");
        DriveLog($"Scan complete: {rows.Count} rows, {problems} with problems.");
    }

    private void DriveScan_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureAdminOrPrompt("Drive Fix & Format")) return;
        // The scan task is discarded, so the click handler returns at once while the scan keeps
        // running on the UI context.
        _ = ScanDrivesAsync();
    }

    // ---------- Row-level repairs ----------
    private DriveRow? SelectedDrive()
    {
        // Callers stop when this returns null; the user has already been told to pick a row.
        if (DrivesGrid.SelectedItem is DriveRow d) return d;
        MessageBox.Show("Select a drive row first.", "No Drive Selected", MessageBoxButton.OK, MessageBoxImage.Information);
        return null;
    }

    /// <summary>
    /// Shared wrapper for every row repair: logs a header, awaits the service call, records the
    /// exit code and combined output, then rescans.
    /// </summary>
    private async Task RunDriveActionAsync(string title, Func<Task<ProcessResult>> action)
    {
        SetDriveBusy(true, title + "...");
        DriveLog("=== " + title + " ===");
        try
        {
            var r = await action();
            DriveLog(r.Success ? "✓ " + title + " finished." : $"✗ {title} failed (exit {r.ExitCode}).");
            AppLogger.LogInfo($"Drive action '{title}': exit={r.ExitCode} {r.Combined.Trim()}");
            // The rescan runs before any failure box, so the grid already shows the new state
            // behind the message, and the rescan's own SetDriveBusy(false, ...) ends busy mode.
            await ScanDrivesAsync();
            if (!r.Success)
            {
                MessageBox.Show($"{title} failed:\n\n{r.Combined.Trim()}", "Drive Fix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            // An exception skips the rescan, so busy mode is cleared here with the error text
            // instead.
            AppLogger.LogError("Drive action '" + title + "'", ex);
            SetDriveBusy(false, "Error: " + ex.Message);
        }
    }

    private async void DriveRescanHw_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureAdminOrPrompt("Rescan Hardware")) return;
        await RunDriveActionAsync("Rescan storage hardware", () => _driveService.RescanHardwareAsync(DriveLog));
    }

    private void DriveWriteProtect_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureAdminOrPrompt("Remove USB Write-Protection")) return;
        // A synchronous static call on the UI thread; each returned line is logged, and a line
        // starting with "FIXED" means a policy was changed.
        var log = DriveRepairService.RemoveUsbWriteProtectionPolicies();
        foreach (var line in log) DriveLog(line);
        bool fixedAny = log.Any(l => l.StartsWith("FIXED"));
        MessageBox.Show(string.Join("\n", log) + (fixedAny
                ? "\n\nUnplug and re-plug the pen drive now."
                : "\n\nNo registry write-protection was active. If the drive is still read-only, use 'Clear Read-Only' or check the physical lock switch on the drive/SD card."),
            "USB Write-Protection", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void DriveOnline_Click(object sender, RoutedEventArgs e)
    {
        // The selection is checked before admin rights, so the admin prompt only appears once a
        // row is chosen.
        var r = SelectedDrive(); if (r == null || !EnsureAdminOrPrompt("Bring Online")) return;
        // Returns early when the disk is already online, so no disk command is sent for it.
        if (!r.DiskOffline) { MessageBox.Show("This disk is already online.", "Drive Fix"); return; }
        await RunDriveActionAsync($"Bring Disk {r.DiskNumber} online", () => _driveService.BringOnlineAsync(r, DriveLog));
    }

    private async void DriveReadOnly_Click(object sender, RoutedEventArgs e)
    {
        var r = SelectedDrive(); if (r == null || !EnsureAdminOrPrompt("Clear Read-Only")) return;
        await RunDriveActionAsync($"Clear read-only on Disk {r.DiskNumber}", () => _driveService.ClearReadOnlyAsync(r, DriveLog));
    }

    private async void DriveAssignLetter_Click(object sender, RoutedEventArgs e)
    {
        var r = SelectedDrive();
        if (r == null || !EnsureAdminOrPrompt("Assign Drive Letter")) return;
        // The service decides whether this partition can take a letter and returns the reason
        // shown when it cannot.
        var (valid, why) = DriveRepairService.ValidateAssignLetter(r);
        if (!valid) { MessageBox.Show(why, "Assign Drive Letter", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        await RunDriveActionAsync($"Assign drive letter to Disk {r.DiskNumber} Partition {r.PartitionNumber}",
            () => _driveService.AssignLetterAsync(r, DriveLog));
    }

    private async void DriveRepair_Click(object sender, RoutedEventArgs e)
    {
        var r = SelectedDrive(); if (r == null || !EnsureAdminOrPrompt("Repair File System")) return;
        var (valid, why) = DriveRepairService.ValidateRepair(r);
        if (!valid) { MessageBox.Show(why, "Repair", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // CHKDSK /F closes open files on the volume, so it runs only after an explicit Yes.
        if (MessageBox.Show($"Run CHKDSK /F on {r.DriveLetter}: ({r.Label})?\n\nFiles open on this drive will be closed. Data is kept — only file system errors are repaired.",
                "Repair File System", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await RunDriveActionAsync("CHKDSK /F on " + r.DriveLetter + ":", () => _driveService.RepairAsync(r, DriveLog));
    }

    /// <summary>
    /// Falls back to "exFAT" when no file-system item is selected or its content is null.
    /// </summary>
    private string SelectedFs() => (CmbFormatFs.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "exFAT";

    private async void DriveFormat_Click(object sender, RoutedEventArgs e)
    {
        var r = SelectedDrive(); if (r == null || !EnsureAdminOrPrompt("Format")) return;
        string fs = SelectedFs();
        var (valid, why) = DriveRepairService.ValidateFormatPartition(r, fs);
        if (!valid) { MessageBox.Show(why, "Format Blocked", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // The confirmation keyword is the drive letter itself, or "FORMAT" when the partition has
        // none; for drive "E" the user must type E.
        string confirmTo = string.IsNullOrEmpty(r.DriveLetter) ? "FORMAT" : r.DriveLetter;
        // The label in this message is the sanitized preview for the chosen file system; the raw
        // text box value is what goes to the service below.
        string msg =
                $"⚠ ALL DATA on this partition will be ERASED:\n\n" +
                $"{r.DiskTitle} ({r.BusType})\n" +
                $"Partition {r.PartitionNumber}  •  {r.LetterDisplay}  •  {r.Label}  •  {r.SizeDisplay}\n\n" +
                $"New format: {fs}, label '{DriveRepairService.SanitizeLabel(FormatLabelBox.Text, fs)}', " +
                $"{(ChkQuickFormat.IsChecked == true ? "Quick" : "Full")} format.";
        var input = new InputDialog("Confirm Format", msg, "", confirmTo, requireKeyword: true) { Owner = this };
        if (input.ShowDialog() != true) return;

        // The label text and quick-format flag are read again here, after the dialog closes, and
        // passed to the service.
        await RunDriveActionAsync($"Format {r.LetterDisplay} as {fs}",
            () => _driveService.FormatPartitionAsync(r, fs, FormatLabelBox.Text, ChkQuickFormat.IsChecked == true, DriveLog));
    }

    private async void DriveReset_Click(object sender, RoutedEventArgs e)
    {
        var r = SelectedDrive(); if (r == null || !EnsureAdminOrPrompt("Full Reset & Format")) return;
        string fs = SelectedFs();
        // Reset wipes the whole disk rather than one partition, so it has its own validation,
        // separate from the partition format check.
        var (valid, why) = DriveRepairService.ValidateResetDisk(r, fs);
        if (!valid) { MessageBox.Show(why, "Reset Blocked", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // Index 1 selects GPT; any other index, including -1 for no selection, gives MBR.
        string style = CmbPartStyle.SelectedIndex == 1 ? "GPT" : "MBR";
        // Gathers letters from the last scan for every row on the same disk; rows with E and F on
        // disk 2 give "E:, F:", and a disk without letters shows "none".
        var letters = _driveRows.Where(x => x.DiskNumber == r.DiskNumber && x.DriveLetter.Length > 0).Select(x => x.DriveLetter + ":").ToList();
        string msg =
                $"⚠ The WHOLE disk will be wiped — every partition and all files:\n\n" +
                $"{r.DiskTitle} ({r.BusType}, {FormatHelper.FormatBytes(r.DiskSizeBytes)})\n" +
                $"Drive letters on this disk: {(letters.Count == 0 ? "none" : string.Join(", ", letters))}\n\n" +
                $"Result: one {fs} partition ({style}), label '{DriveRepairService.SanitizeLabel(FormatLabelBox.Text, fs)}'.";
        // Whole-disk reset always requires the fixed keyword "FORMAT", whatever letters the disk
        // has.
        var input = new InputDialog("Confirm FULL DISK RESET", msg, "", "FORMAT", requireKeyword: true) { Owner = this };
        if (input.ShowDialog() != true) return;

        await RunDriveActionAsync($"Full reset & format Disk {r.DiskNumber}",
            () => _driveService.ResetAndFormatDiskAsync(r, fs, FormatLabelBox.Text, style, DriveLog));
    }

    // ====================================================================
    //  BOOT MENU MANAGER
    // ====================================================================
    private void BootLog(string line)
    {
        // Same thread handling as DriveLog, but writes to the boot log box.
        Dispatcher.Invoke(new Action(() =>
        {
            BootLogBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}");
            BootLogBox.ScrollToEnd();
        }));
    }

    private async Task ScanBootAsync()
    {
        BootStatusText.Text = "Reading boot entries (bcdedit)...";
        BootScanBtn.IsEnabled = false;
        try
        {
            // The EFI system partition is mounted before the scan. Because of await using, it is
            // released on every exit path, including the early error return. A null mount leaves
            // espRoot null.
            var (espMount, _) = await BootManagerService.EspMount.MountAsync();
            await using (espMount)
            {
                string? espRoot = espMount?.Root;
                var result = await _bootService.ScanAsync(espRoot);
                _bootScannedOnce = true;

                if (result.Error != null)
                {
                    BootStatusText.Text = result.Error;
                    BootLog(result.Error);
                    return;
                }

                // false sorts before true, so firmware entries go below the others, and within
                // each group the currently running entry comes first.
                _bootEntries = result.Entries.OrderBy(x => x.IsFirmware).ThenByDescending(x => x.IsCurrent).ToList();
                BootGrid.ItemsSource = _bootEntries;

                // The EFI folder list is rebuilt only when the partition was mounted; otherwise
                // _efiFolders keeps its earlier list, and that count is what gets logged.
                if (espRoot != null)
                {
                    _efiFolders = BootManagerService.ListEfiFolders(espRoot, _bootEntries);
                    EfiGrid.ItemsSource = _efiFolders;
                }

                // The array position is used as the combo index, so it must match the combo's item
                // order. A timeout of 10 s selects index 3; a value not in the list, such as 7,
                // leaves the current selection unchanged.
                int[] values = { 0, 3, 5, 10, 15, 30 };
                int idx = Array.IndexOf(values, result.TimeoutSeconds);
                if (idx >= 0) CmbBootTimeout.SelectedIndex = idx;

                // An entry counts as broken when its status starts with "Broken" or "Stale".
                int broken = _bootEntries.Count(x => x.Status.StartsWith("Broken") || x.Status.StartsWith("Stale"));
                int linux = _bootEntries.Count(x => x.Kind.StartsWith("Linux"));
                BootStatusText.Text = $"{(result.IsUefi ? "UEFI" : "Legacy BIOS")} PC  •  {_bootEntries.Count} entries  •  {broken} broken/stale  •  {linux} Linux/other OS  •  timeout {result.TimeoutSeconds}s  •  hover a row for details";
                BootLog($"Scan: {_bootEntries.Count} entries, {broken} broken/stale, EFI folders: {_efiFolders.Count}");
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Boot scan failed", ex);
            BootStatusText.Text = "Error: " + ex.Message;
        }
        finally
        {
            // Runs on success, on the error return and after exceptions, so the scan button never
            // stays disabled.
            BootScanBtn.IsEnabled = true;
        }
    }

    private void BootScan_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureAdminOrPrompt("Boot Menu Manager")) return;
        _ = ScanBootAsync();
    }

    private BootEntryItem? SelectedBoot()
    {
        if (BootGrid.SelectedItem is BootEntryItem it) return it;
        MessageBox.Show("Select a boot entry first.", "No Entry Selected", MessageBoxButton.OK, MessageBoxImage.Information);
        return null;
    }

    /// <summary>
    /// Shared flow for all boot-entry actions. The question text uses a "{name}" placeholder, which
    /// is replaced with the entry's display name. newName is filled only by the rename branch.
    /// </summary>
    private async Task RunBootActionAsync(BootManagerService.BootAction action, string question, string newName = "")
    {
        var entry = SelectedBoot();
        if (entry == null || !EnsureAdminOrPrompt("Boot Menu Manager")) return;

        // The service can refuse an action for a given entry, and that refusal stops the flow
        // before any prompt.
        var (valid, why) = BootManagerService.ValidateAction(entry, action);
        if (!valid) { MessageBox.Show(why, "Blocked for Safety", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // Rename asks for the new name, prefilled with the current description, instead of a
        // Yes/No question; cancelling the dialog aborts.
        if (action == BootManagerService.BootAction.Rename)
        {
            var d = new InputDialog("Rename Boot Entry", $"New name for '{entry.DisplayName}':", entry.Description) { Owner = this };
            if (d.ShowDialog() != true) return;
            newName = d.ResponseText;
        }
        else if (MessageBox.Show($"{question.Replace("{name}", entry.DisplayName)}\n\nAn automatic backup of the boot configuration is made first.",
                     "Boot Menu Manager", MessageBoxButton.YesNo,
                     action == BootManagerService.BootAction.Delete ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        BootLog($"=== {action}: {entry.DisplayName} ({entry.Identifier}) ===");
        var (ok, msg) = await _bootService.ApplyActionAsync(entry, action, BootLog, newName);
        BootLog(msg);
        // Rescans before showing the result, so the grid already reflects the change when the
        // message appears.
        await ScanBootAsync();
        MessageBox.Show(msg, ok ? "Done" : "Failed", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private async void BootDelete_Click(object sender, RoutedEventArgs e)
    {
        await RunBootActionAsync(BootManagerService.BootAction.Delete,
            "Permanently DELETE the boot entry '{name}'?\n\nIt will disappear from the boot menu. (If it belongs to a removed Linux, also delete its folder in 'EFI Partition Leftovers'.)");
    }

    private async void BootHide_Click(object sender, RoutedEventArgs e)
    {
        await RunBootActionAsync(BootManagerService.BootAction.Hide,
            "Hide '{name}' from the boot menu? (It is kept and can be shown again.)");
    }

    private async void BootShow_Click(object sender, RoutedEventArgs e)
    {
        await RunBootActionAsync(BootManagerService.BootAction.Show, "Add '{name}' back to the boot menu?");
    }

    private async void BootDefault_Click(object sender, RoutedEventArgs e)
    {
        await RunBootActionAsync(BootManagerService.BootAction.SetDefault,
            "Make '{name}' the DEFAULT Windows entry (starts automatically after the timeout)?");
    }

    private async void BootFirst_Click(object sender, RoutedEventArgs e)
    {
        await RunBootActionAsync(BootManagerService.BootAction.BootFirst,
            "Move '{name}' to the TOP of the UEFI (BIOS) boot order?\n\nThe PC will try to boot it first at next restart.");
    }

    private async void BootRename_Click(object sender, RoutedEventArgs e)
    {
        // No question text is needed, because rename never shows the Yes/No prompt.
        await RunBootActionAsync(BootManagerService.BootAction.Rename, string.Empty);
    }

    /// <summary>
    /// Admin rights are checked first because this adds an entry rather than acting on a selected
    /// one. safeBoot is passed through to the service, and null makes a plain Windows entry.
    /// </summary>
    private async Task AddBootEntryAsync(string defaultName, string? safeBoot)
    {
        if (!EnsureAdminOrPrompt("Add Boot Entry")) return;
        var input = new InputDialog("Add Boot Entry", "Name shown in the Windows boot menu:", defaultName) { Owner = this };
        if (input.ShowDialog() != true) return;

        var (ok, msg) = await _bootService.AddWindowsEntryAsync(input.ResponseText, safeBoot, BootLog);
        BootLog(msg);
        await ScanBootAsync();
        MessageBox.Show(msg, ok ? "Entry Added" : "Failed", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// The safe-boot values "minimal" and "network" give Safe Mode and Safe Mode with Networking.
    /// </summary>
    private async void BootAddSafe_Click(object sender, RoutedEventArgs e) => await AddBootEntryAsync("Windows (Safe Mode)", "minimal");
    private async void BootAddSafeNet_Click(object sender, RoutedEventArgs e) => await AddBootEntryAsync("Windows (Safe Mode with Networking)", "network");
    private async void BootAddWindows_Click(object sender, RoutedEventArgs e) => await AddBootEntryAsync("Windows (copy)", null);
}
