/*
 * Handles the main window's boot, EFI and junk-cleanup buttons. Each boot action first passes
 * EnsureAdminOrPrompt, then hands the work to _bootService or BootManagerService and writes its
 * results through BootLog. Actions that change boot state finish by awaiting ScanBootAsync again.
 * The junk handlers share _junkCategories: analysis fills in each category's SizeBytes and
 * FileCount, and cleaning refuses to run while the selected categories' FileCount sum is zero, so
 * analysis has to come first. Closing the window signals all four cancellation token sources.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using WinFixCleanPortable.Helpers;
using WinFixCleanPortable.Models;
using WinFixCleanPortable.Services;
using WinFixCleanPortable.Views;

namespace WinFixCleanPortable;

public partial class MainWindow : Window
{
    // ===================================================================
    //  Boot Manager feature
    // ===================================================================

    // ────────── Boot timeout ──────────
    private async void BootSetTimeout_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureAdminOrPrompt("Boot Timeout")) return;
        // The array's index order must match the CmbBootTimeout items; for example, index 3 gives
        // 10 seconds. Math.Max turns a SelectedIndex of -1 (nothing selected) into 0, giving a
        // 0-second timeout, while an index above 5 would throw IndexOutOfRangeException.
        int[] values = { 0, 3, 5, 10, 15, 30 };
        int seconds = values[Math.Max(0, CmbBootTimeout.SelectedIndex)];
        // BootLog receives the service's intermediate log lines; the final message is then logged
        // and shown, with the title chosen by ok.
        var (ok, msg) = await _bootService.SetTimeoutAsync(seconds, BootLog);
        BootLog(msg);
        MessageBox.Show(msg, ok ? "Done" : "Failed");
    }

    // ────────── Backup / Restore ──────────
    private async void BootBackup_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureAdminOrPrompt("Backup Boot Config")) return;
        var (ok, path, err) = await _bootService.BackupAsync(BootLog);
        BootLog(ok ? "Backup saved: " + path : "Backup failed: " + err);
        // On success the new backup file is revealed in Explorer; on failure err is shown as a
        // warning instead.
        if (ok) FormatHelper.RevealInExplorer(path);
        else MessageBox.Show(err, "Backup Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private async void BootRestore_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureAdminOrPrompt("Restore Boot Config")) return;

        // If the backup folder doesn't exist yet, the dialog opens in the portable base directory.
        // The using declaration disposes the Windows Forms dialog when the method exits.
        using var ofd = new System.Windows.Forms.OpenFileDialog
        {
            Title = "Select a BCD backup to restore",
            Filter = "BCD backup (*.bcd)|*.bcd|All files|*.*",
            InitialDirectory = Directory.Exists(BootManagerService.BackupFolder)
                ? BootManagerService.BackupFolder : FormatHelper.GetPortableBaseDirectory()
        };
        if (ofd.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        var go = new InputDialog("Restore Boot Configuration",
            $"Replace the current boot configuration with:\n{ofd.FileName}\n\n" +
            "Use this to undo boot changes. The PC must be restarted afterwards.",
            "", confirmKeyword: "RESTORE") { Owner = this };
        // Only a true result continues; false or null (cancelled or closed) leaves the boot
        // configuration untouched.
        if (go.ShowDialog() != true) return;

        // Safety: back up the current config first; without that copy nothing is restored.
        var (bOk, _, bErr) = await _bootService.BackupAsync(BootLog);
        if (!bOk)
        {
            BootLog("Restore cancelled — backup of the current config failed: " + bErr);
            MessageBox.Show(bErr, "Backup Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = await _bootService.RestoreAsync(ofd.FileName, BootLog);
        BootLog(result.Success ? "Restore completed." : "Restore failed: " + result.Combined.Trim());
        // The rescan is awaited before the message box, so the refreshed boot view is in place by
        // the time the user sees the outcome.
        await ScanBootAsync();
        MessageBox.Show(result.Success
            ? "Boot configuration restored. Restart the PC to apply."
            : result.Combined.Trim(),
            "Restore", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    // ────────── EFI partition ──────────
    private void EfiScan_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureAdminOrPrompt("Scan EFI Partition")) return;
        // The task is discarded, so this handler never observes exceptions from ScanBootAsync.
        _ = ScanBootAsync();
    }

    private async void EfiDelete_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureAdminOrPrompt("Delete EFI Leftovers")) return;
        // Protected folders are filtered out even when ticked, so only unprotected, selected
        // folders can reach deletion.
        var selected = _efiFolders.Where(f => f.IsSelected && !f.IsProtected).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show("Tick the leftover folder(s) to delete (e.g. 'ubuntu'). Microsoft and Boot folders are locked.",
                "Nothing Selected");
            return;
        }

        var go = new InputDialog("Delete EFI Leftovers",
            "Delete these folders from the EFI boot partition?\n\n• \\EFI\\" +
            string.Join("\n• \\EFI\\", selected.Select(s => s.Name)) +
            "\n\n⚠ Only do this if that operating system is no longer installed on ANY disk — " +
            "otherwise it will stop booting.\nA backup copy is saved to the EFI_Backups folder first.",
            "", confirmKeyword: "DELETE") { Owner = this };
        if (go.ShowDialog() != true) return;

        var (mount, mountErr) = await BootManagerService.EspMount.MountAsync();
        // A null mount means the partition could not be mounted, and nothing is deleted.
        if (mount is null) { MessageBox.Show(mountErr, "EFI Partition", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The finally block disposes the mount even if a deletion throws, so the ESP is released
        // before the rescan.
        try
        {
            foreach (var f in selected)
            {
                // The success flag is ignored; every folder's message is logged and the loop moves
                // on to the next folder.
                var (_, msg) = BootManagerService.BackupAndDeleteEfiFolder(mount.Root, f);
                BootLog(msg);
            }
        }
        finally { await mount.DisposeAsync(); }
        await ScanBootAsync();
    }

    // ===================================================================
    //  Windows Junk & Logs Cleanup
    // ===================================================================

    private async void JunkAnalyze_Click(object sender, RoutedEventArgs e)
    {
        JunkAnalyzeBtn.IsEnabled = false;
        JunkCleanBtn.IsEnabled = false;
        // Progress<string> is created on the UI thread, so each report is posted back there, where
        // JunkStatusText can be set.
        var progress = new Progress<string>(s => JunkStatusText.Text = s);

        try
        {
            await _junkService.AnalyzeAsync(_junkCategories.ToList(), progress);
            // The totals are read back from the same category objects after the call and cover
            // every category, not only the selected ones.
            long totalBytes = _junkCategories.Sum(c => c.SizeBytes);
            int totalFiles = _junkCategories.Sum(c => c.FileCount);
            JunkStatusText.Text = $"Analysis complete: {totalFiles:N0} junk items found.";
            JunkSummaryText.Text = $"Total reclaimable across all categories: {FormatHelper.FormatBytes(totalBytes)}";
        }
        catch (Exception ex) { JunkStatusText.Text = "Error analyzing junk: " + ex.Message; }
        finally
        {
            JunkAnalyzeBtn.IsEnabled = true;
            JunkCleanBtn.IsEnabled = true;
        }
    }

    private async void JunkClean_Click(object sender, RoutedEventArgs e)
    {
        var selected = _junkCategories.Where(c => c.IsSelected).ToList();
        if (selected.Count == 0)
        {
            System.Windows.MessageBox.Show("Check at least one junk category to clean.", "Nothing Selected",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // A zero sum is treated as "not analyzed yet". For example, categories that still hold
        // their initial FileCount of 0 stop here.
        if (selected.Sum(c => c.FileCount) == 0)
        {
            System.Windows.MessageBox.Show("Click 'Analyze System Junk' first to discover junk files.", "Analyze First",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        var confirm = System.Windows.MessageBox.Show(
            $"Clean {selected.Count} selected junk category(ies)?\nLocked/in-use files are automatically skipped safely.",
            "Confirm System Junk Cleanup",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        JunkAnalyzeBtn.IsEnabled = false;
        JunkCleanBtn.IsEnabled = false;
        var progress = new Progress<string>(s => JunkStatusText.Text = s);

        try
        {
            // The full category list is passed, not just the selected ones; the service receives
            // every category.
            var (filesCleaned, filesSkipped, bytesFreed) = await _junkService.CleanSelectedAsync(_junkCategories.ToList(), progress);

            // Drive free space is re-read so it reflects the freed bytes.
            RefreshDrives(); // Update drive free space
            
            string result = $"Cleaned {filesCleaned:N0} junk file(s) and freed {FormatHelper.FormatBytes(bytesFreed)} " +
                            $"({filesSkipped:N0} in-use files safely skipped).";
            
            JunkStatusText.Text = result;
            JunkSummaryText.Text = $"Last cleanup freed: {FormatHelper.FormatBytes(bytesFreed)}";

            System.Windows.MessageBox.Show(result, "Junk Cleanup Complete", 
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex) { JunkStatusText.Text = "Cleanup error: " + ex.Message; }
        finally
        {
            JunkAnalyzeBtn.IsEnabled = true;
            JunkCleanBtn.IsEnabled = true;
        }
    }

    // ===================================================================
    //  Shutdown
    // ===================================================================

    protected override void OnClosed(EventArgs e)
    {
        // The null-conditional calls skip operations that never created a token source. Cancel
        // only signals running scans; it does not wait for them to finish.
        _repairCts?.Cancel();
        _largeCts?.Cancel();
        _dupCts?.Cancel();
        _copyCts?.Cancel();
        base.OnClosed(e);
    }
}
