/*
 * Removes the selected leftover files, folders and registry keys that the uninstaller scan found
 * for an app. The user confirms first, with counts and the total size of the selection. After
 * cleanup the drive list is refreshed and the installed-app list is reloaded and filtered again,
 * so the results show at once.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinFixCleanPortable.Helpers;
using WinFixCleanPortable.Models;
using WinFixCleanPortable.Views;

namespace WinFixCleanPortable;

public partial class MainWindow
{
    private async Task CleanSelectedLeftoversAsync(bool sendToRecycleBin)
    {
        var toClean = _leftoverItems.Where(x => x.IsSelected).ToList();
        if (toClean.Count == 0)
        {
            MessageBox.Show("Check at least one leftover item below to clean.", "Nothing Selected", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Every kind other than "Registry Key" counts as a file or folder, while the byte total
        // sums SizeBytes over all selected items.
        int regCount = toClean.Count(x => x.Kind == "Registry Key");
        int fileCount = toClean.Count - regCount;
        long totalBytes = toClean.Sum(x => x.SizeBytes);

        // The wording and dialog icon change with the mode, so a permanent delete gets a warning
        // rather than a question.
        string act = sendToRecycleBin ? "move to Recycle Bin" : "PERMANENTLY DELETE";
        var confirm = MessageBox.Show(
            $"Clean {toClean.Count} selected leftover item(s) for '{_lastScannedLeftoverApp?.DisplayName ?? "App"}'?\n\n" +
            $"• Folders/Files: {fileCount} ({FormatHelper.FormatBytes(totalBytes)}) — will {act}\n" +
            $"• Registry Keys: {regCount} — will be removed cleanly",
        sendToRecycleBin ? "Confirm Safe Leftover Cleanup" : "Confirm Permanent Leftover Delete",
        MessageBoxButton.YesNo, sendToRecycleBin ? MessageBoxImage.Question : MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes) return;

        SetUninstBusy(true, "Cleaning selected leftover files and registry traces...");
        try
        {
            var (cleaned, failed, freed) = await _uninstallerService.CleanLeftoversAsync(_leftoverItems.ToList(), sendToRecycleBin);

            // The app list is reloaded with the current system-app checkbox value, and the search
            // filter is applied again so removed apps leave the view.
            RefreshDrives();
            bool showSystem = ChkUninstShowSystem.IsChecked == true;
            _allInstalledApps = await _uninstallerService.GetInstalledAppsAsync(showSystem);
            ApplyUninstSearchFilter();

            string msg = $"Cleaned {cleaned} leftover item(s), freed {FormatHelper.FormatBytes(freed)}.";
            // Items the service could not remove are reported as a skipped count added to the
            // status message.
            if (failed > 0) msg += $" ({failed} skipped — try 'Restart as Admin' for protected HKLM/Program Files items)";
            
            SetUninstBusy(false, msg);
            MessageBox.Show(msg, "Leftover Cleanup Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Leftover cleanup failed", ex);
            // On an exception, busy mode ends with the error text in the status line and no
            // message box is shown.
            SetUninstBusy(false, "Cleanup error: " + ex.Message);
        }
    }
}
