// ============================================================
//  WinFix & Clean Portable  v1.5.0
//  MainWindow.cs — Application UI Logic
// ============================================================
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WinFixCleanPortable.Helpers;
using WinFixCleanPortable.Models;
using WinFixCleanPortable.Services;
using WinFixCleanPortable.Views;

namespace WinFixCleanPortable;

public partial class MainWindow : Window
{
    // ── Smart Fast Copy ────────────────────────────────────────────────────────
    private void ApplyCopyFilter()
    {
        // Builds the grid view from the full plan, narrowed by the active chip. The switch
        // compares the chip string exactly, and any value not listed below leaves every plan item
        // in the view.
        IEnumerable<CopyPlanItem> view = _allCopyPlan;
        switch (_activeCopyChip)
        {
            case "CONFLICTS": view = view.Where(x => x.IsConflict); break;
            case "DUPS": view = view.Where(x => x.IsExactContentDuplicate); break;
            // NEW means no file exists at the destination and the item is not a content duplicate.
            // For example, a missing destination whose content matches another file is shown under
            // DUPS, not here.
            case "NEW": view = view.Where(x => !x.DestinationExists && !x.IsExactContentDuplicate); break;
            // FAILED matches by substring of the status text, ignoring case, so both a "Copy
            // Failed" status and a "Source missing" status land under this chip.
            case "FAILED": view = view.Where(x => x.Status.Contains("Failed", StringComparison.OrdinalIgnoreCase) || x.Status.Contains("Missing", StringComparison.OrdinalIgnoreCase)); break;
        }
        // The query is materialized once, so the grid gets a fixed snapshot instead of re-running
        // the deferred filter each time it enumerates its source.
        CopyPlanGrid.ItemsSource = view.ToList();

        // The summary figures always come from the whole plan, not from the filtered view, so they
        // stay the same whichever chip is active.
        int total = _allCopyPlan.Count;
        int conflicts = _allCopyPlan.Count(x => x.IsConflict);
        int dups = _allCopyPlan.Count(x => x.IsExactContentDuplicate);
        // Only three decisions move data: copy new, replace destination, and rename to keep both.
        // Skip decisions are left out. For example, a plan of 10 items with 4 CopyNew, 1
        // KeepBothRename and 5 KeepDestinationSkip reports "Will Copy/Replace: 5".
        int transferrable = _allCopyPlan.Count(x => x.Decision == CopyDecision.CopyNew || x.Decision == CopyDecision.UseSourceReplaceDest || x.Decision == CopyDecision.KeepBothRename);
        // Sums SourceSize over the same three decisions. On a replace, the size of the overwritten
        // destination file is not subtracted, so the figure is the bytes written.
        long transferBytes = _allCopyPlan.Where(x => x.Decision == CopyDecision.CopyNew || x.Decision == CopyDecision.UseSourceReplaceDest || x.Decision == CopyDecision.KeepBothRename).Sum(x => x.SourceSize);

        CopySummaryText.Text = $"Total: {total:N0}  •  Will Copy/Replace: {transferrable:N0} ({FormatHelper.FormatBytes(transferBytes)})  •  Conflicts: {conflicts:N0}  •  Duplicates Skipped: {dups:N0}";
    }

    /// <summary>
    /// Each bulk handler acts on every conflict in the whole plan, including rows hidden by the
    /// current chip. It then calls ApplyCopyFilter so the grid and the summary show the new
    /// decisions.
    /// </summary>
    private void CopyBulkBetterQuality_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _allCopyPlan.Where(x => x.IsConflict))
        {
            // The service sets the decision for each item from the KeepBetterQuality policy. The
            // manual handlers below instead assign Decision, Status and StatusColor directly.
            SmartFastCopyService.ApplyConflictDecision(item, ConflictPolicy.KeepBetterQuality);
        }
        ApplyCopyFilter();
    }

    private void CopyBulkUseSource_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _allCopyPlan.Where(x => x.IsConflict))
        {
            // Decision, Status and StatusColor are set together. The summary reads Decision, while
            // the FAILED chip and the exported log read Status, so changing one without the others
            // would make them disagree.
            item.Decision = CopyDecision.UseSourceReplaceDest;
            item.Status = "Replace (Manual)";
            item.StatusColor = "#10B981";
        }
        ApplyCopyFilter();
    }

    private void CopyBulkKeepDest_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _allCopyPlan.Where(x => x.IsConflict))
        {
            // KeepDestinationSkip is not one of the three transferring decisions, so these rows
            // drop out of the Will Copy/Replace count and byte total.
            item.Decision = CopyDecision.KeepDestinationSkip;
            item.Status = "Keep Dest (Manual)";
            item.StatusColor = "#F59E0B";
        }
        ApplyCopyFilter();
    }

    private void CopyBulkKeepBoth_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _allCopyPlan.Where(x => x.IsConflict))
        {
            // KeepBothRename counts as a transfer in the summary, so each of these conflicts adds
            // its full source size to the byte total.
            item.Decision = CopyDecision.KeepBothRename;
            item.Status = "Rename (Keep Both)";
            item.StatusColor = "#8B5CF6";
        }
        ApplyCopyFilter();
    }

    private void CopyOpenDest_Click(object sender, RoutedEventArgs e)
    {
        // The text is trimmed so that spaces around a typed path don't make an existing folder
        // look missing. A blank box goes straight to the message.
        string dest = CopyDestTextBox.Text.Trim();
        if (!string.IsNullOrWhiteSpace(dest) && Directory.Exists(dest))
        {
            FormatHelper.OpenFolderInExplorer(dest);
        }
        else
        {
            MessageBox.Show("Destination folder does not exist yet.", "Destination Folder", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void CopyExportLog_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The report is saved in the portable base directory with a timestamp down to the
            // second in its name, so exports made in different seconds don't overwrite each other.
            var outPath = Path.Combine(FormatHelper.GetPortableBaseDirectory(), $"WinFixFastCopyLog_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("==========================================================");
            sb.AppendLine("  WinFix & Clean Portable — Smart Fast Copy Report");
            sb.AppendLine($"  Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"  Destination: {CopyDestTextBox.Text}");
            sb.AppendLine("==========================================================");
            sb.AppendLine();
            // Writes one line per plan item in plan order, covering the whole plan regardless of
            // the active chip.
            foreach (var i in _allCopyPlan)
            {
                sb.AppendLine($"[{i.Status}] [{i.DecisionText}] {i.SourcePath} -> {i.DestinationPath} | {i.Reason}");
            }
            // A failure while building the path or writing the file ends up in the catch below and
            // is shown to the user, so the window keeps running.
            File.WriteAllText(outPath, sb.ToString(), System.Text.Encoding.UTF8);
            MessageBox.Show($"Transfer log saved:\n{outPath}", "Log Exported", MessageBoxButton.OK, MessageBoxImage.Information);
            // Explorer is opened only after the write succeeded and the message box has been
            // closed.
            FormatHelper.RevealInExplorer(outPath);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not export log: {ex.Message}", "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ── App Uninstaller Logic ──────────────────────────────────────────────────
    private void SetUninstBusy(bool busy, string status)
    {
        // Single switch for the uninstaller page's busy state. While busy, the progress bar spins
        // with no fixed value, and Refresh, Clean, Scan and both leftover-delete buttons are
        // disabled, so a second long operation can't start on top of the first. Every path that
        // passes true must later pass false, error paths included.
        UninstStatusText.Text = status;
        UninstProgressBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        UninstProgressBar.IsIndeterminate = busy;
        UninstRefreshBtn.IsEnabled = !busy;
        UninstCleanBtn.IsEnabled = !busy;
        UninstScanLeftoversBtn.IsEnabled = !busy;
        LeftoversRecycleBtn.IsEnabled = !busy;
        LeftoversPermBtn.IsEnabled = !busy;
    }

    private async Task LoadInstalledAppsAsync()
    {
        SetUninstBusy(true, "Loading installed applications from Windows Registry...");
        try
        {
            // IsChecked is a nullable bool, so comparing it with true treats an indeterminate
            // checkbox as unchecked.
            bool includeSystem = ChkUninstShowSystem.IsChecked == true;
            _allInstalledApps = await _uninstallerService.GetInstalledAppsAsync(includeSystem);
            // Set only after a successful load; if the load fails, the flag keeps its previous
            // value.
            _appsLoadedOnce = true;
            // The filter is reapplied so that search text already typed still applies to the
            // freshly loaded list.
            ApplyUninstSearchFilter();
            AppLogger.LogInfo($"Loaded {_allInstalledApps.Count} installed application(s).");
            SetUninstBusy(false, $"Found {_allInstalledApps.Count:N0} installed program(s). Select any app to Clean Uninstall or scan leftovers.");
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Failed to load installed apps", ex);
            SetUninstBusy(false, "Error loading apps: " + ex.Message);
        }
    }

    private void UninstRefresh_Click(object sender, RoutedEventArgs e)
    {
        // Refresh does nothing unless the uninstaller page is visible. The null check covers the
        // event firing before the named page element exists.
        if (PageUninstaller == null || PageUninstaller.Visibility != Visibility.Visible) return;
        // Not awaited. LoadInstalledAppsAsync catches its own exceptions and reports them through
        // the status text.
        _ = LoadInstalledAppsAsync();
    }

    private void UninstSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyUninstSearchFilter();
    }

    private void ApplyUninstSearchFilter()
    {
        string q = UninstSearchBox.Text.Trim();
        // An empty search binds the full list itself. Otherwise it binds a new list of apps whose
        // name or publisher contains the text, ignoring case. For example, "tool" matches the name
        // "Photo Tool" or the publisher "Toolworks".
        var filtered = string.IsNullOrWhiteSpace(q) ? _allInstalledApps : _allInstalledApps.Where(a => a.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase) || a.Publisher.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        InstalledAppsGrid.ItemsSource = filtered;
    }

    private void UninstOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (InstalledAppsGrid.SelectedItem is InstalledAppItem app)
        {
            // The folder opens only if a path is recorded and that folder exists on disk right
            // now.
            if (!string.IsNullOrWhiteSpace(app.InstallLocation) && Directory.Exists(app.InstallLocation))
            {
                FormatHelper.OpenFolderInExplorer(app.InstallLocation);
            }
            else
            {
                MessageBox.Show($"Install folder is not recorded or does not exist for '{app.DisplayName}'.", "Folder Unavailable", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        else
        {
            MessageBox.Show("Select an application from the list first.", "No App Selected", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void UninstCleanUninstall_Click(object sender, RoutedEventArgs e)
    {
        if (InstalledAppsGrid.SelectedItem is InstalledAppItem app)
        {
            await RunCleanUninstallAsync(app);
        }
        else
        {
            MessageBox.Show("Please select an application to Clean Uninstall.", "No App Selected", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void UninstRowUninstall_Click(object sender, RoutedEventArgs e)
    {
        // Row buttons carry their app in Tag. Selecting it first keeps the grid selection on the
        // app being acted on.
        if (sender is Button btn && btn.Tag is InstalledAppItem app)
        {
            InstalledAppsGrid.SelectedItem = app;
            await RunCleanUninstallAsync(app);
        }
    }

    private async void UninstInfo_Click(object sender, RoutedEventArgs e)
    {
        if (InstalledAppsGrid.SelectedItem is InstalledAppItem app)
        {
            await ShowAppInfoAsync(app);
        }
        else
        {
            MessageBox.Show("Select (or hover) an app first to see what it does.", "No App Selected", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void UninstRowInfo_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is InstalledAppItem app)
        {
            InstalledAppsGrid.SelectedItem = app;
            await ShowAppInfoAsync(app);
        }
    }

    private async Task ShowAppInfoAsync(InstalledAppItem app)
    {
        // The dialog is modal and owned by this window. An uninstall follows only when it returns
        // true and UninstallRequested is set, and then it goes through the same confirmations as
        // the toolbar button.
        var dlg = new AppInfoDialog(app) { Owner = this };
        bool? result = dlg.ShowDialog();
        if (result == true && dlg.UninstallRequested)
        {
            await RunCleanUninstallAsync(app);
        }
    }

    /// <summary>
    /// Single route for every uninstall request. Web apps branch off to browser-only removal. Other
    /// apps pass up to two prompts, a browser-core or KEEP warning and then the general
    /// confirmation, before the uninstaller runs. Leftovers are scanned afterwards even when the
    /// uninstaller reports failure.
    /// </summary>
    private async Task RunCleanUninstallAsync(InstalledAppItem app)
    {
        if (app.IsWebApp)
        {
            await RunWebAppUninstallAsync(app);
            return;
        }

        string msg =
            $"Start Clean Uninstall for:\n\n{app.DisplayName} ({app.DisplayVersion})\nPublisher: {app.Publisher}\n\n" +
            $"Step 1: Runs the official Windows uninstaller.\n" +
            $"Step 2: Automatically scans leftover AppData, Install folders, shortcuts, and Registry traces for safe review & cleanup.";

        // The browser-core check comes first, so an app that is both a browser core and marked
        // KEEP gets only the browser warning.
        if (app.IsBrowserCore)
        {
            // Those actually going away with this browser (not the whole category)
            var siblings = _allInstalledApps
                .Where(w => w.IsWebApp && w.HostBrowserName == app.HostBrowserName)
                .Select(w => w.DisplayName)
                .Take(12)
                .ToList();
            // At most 12 web app names are listed, taken from the in-memory app list and matched
            // by equal HostBrowserName.
            string siblingList = siblings.Count > 0 ? "\n\nWeb apps that will ALSO be removed:\n• " + string.Join("\n• ", siblings) : string.Empty;

            // No is the default button, so pressing Enter cancels. Any answer other than Yes
            // returns before anything runs.
            if (MessageBox.Show(
                $"⚠ WARNING: You selected the {app.HostBrowserName} BROWSER itself.\n\n" +
                $"This will uninstall the ENTIRE {app.HostBrowserName} browser together with all of its web apps.{siblingList}\n\n" +
                $"If you only want to remove ONE app (for example YouTube or Gmail), click 'No' and choose that app — it has a teal 'Web App' badge and removing it keeps {app.HostBrowserName} installed.\n\n" +
                $"Do you really want to uninstall the whole {app.HostBrowserName} browser?",
                $"Uninstall the entire {app.HostBrowserName}?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
        }
        else if (app.InfoAdviceLevel == "KEEP")
        {
            if (MessageBox.Show(
                $"'{app.DisplayName}' is marked as KEEP ({app.InfoCategory}).\n\n{app.InfoAdvice}\n\nUninstall anyway?",
                "Important Component", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        if (MessageBox.Show(msg, "Confirm Clean Uninstall", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // The busy state is set before the await. The uninstaller runs in non-silent mode, so its
        // wizard may wait for the user while the progress bar spins.
        SetUninstBusy(true, $"Step 1/2: Running uninstaller for '{app.DisplayName}' — complete the uninstall wizard if prompted...");

        try
        {
            var (success, _, message) = await _uninstallerService.RunStandardUninstallerAsync(app, preferQuiet: false);

            // A failed uninstaller does not stop the flow. The notice is shown and the leftover
            // scan still runs.
            if (!success)
            {
                MessageBox.Show(message + "\n\nYou can still run 'Scan Leftovers Only' to inspect and clean broken remnants of this app.",
                    "Uninstaller Notice", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            SetUninstBusy(true, $"Step 2/2: Scanning leftover files, AppData folders, and Registry keys for '{app.DisplayName}'...");

            // The scan uses the app item captured before the uninstall, so its recorded details
            // are still available after the registry entry is gone.
            var leftovers = await _uninstallerService.ScanLeftoversAsync(app);
            PopulateLeftovers(app, leftovers);

            // Refresh installed apps list
            await ReloadInstalledAppsQuietAsync();
            RefreshDrives();

            // Zero leftovers also gets a message box. Otherwise only the status text reports the
            // count and size, and the user reviews the list.
            if (leftovers.Count == 0)
            {
                SetUninstBusy(false, $"Clean Uninstall complete for '{app.DisplayName}' — zero leftovers found! ✓");
                MessageBox.Show($"'{app.DisplayName}' was uninstalled cleanly with zero leftover files or registry traces found!", "Clean Uninstall Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                long totalBytes = leftovers.Sum(l => l.SizeBytes);
                SetUninstBusy(false, $"Uninstaller finished. Found {leftovers.Count} leftover trace(s) ({FormatHelper.FormatBytes(totalBytes)}). Review below and click 'Clean Selected Leftovers'.");
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError($"Clean Uninstall error for '{app.DisplayName}'", ex);
            SetUninstBusy(false, "Error: " + ex.Message);
        }
    }

    private async Task RunWebAppUninstallAsync(InstalledAppItem app)
    {
        if (MessageBox.Show(
            $"Remove the web app '{app.DisplayName}'?\n\n" +
            $"✔ Only this web app (installed through {app.HostBrowserName}) will be removed.\n" +
            $"✔ {app.HostBrowserName} itself stays installed.\n" +
            $"✔ Your other web apps, bookmarks, passwords and history are NOT touched.\n\n" +
            $"{app.HostBrowserName} may show its own small 'Remove app?' confirmation — click 'Remove' there.",
            "Remove Web App Only", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        SetUninstBusy(true, $"Asking {app.HostBrowserName} to remove only the '{app.DisplayName}' web app...");

        try
        {
            // Here the flag means the browser accepted the removal request, not that the web app
            // is already gone.
            var (accepted, _, message) = await _uninstallerService.RunStandardUninstallerAsync(app, preferQuiet: false);

            if (!accepted)
            {
                SetUninstBusy(false, message);
                MessageBox.Show(message, "Web App Removal Blocked", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The browser does the actual removal; poll until the entry really disappears (user may confirm a popup)
            bool removed = false;
            // Polls up to 30 times, 2 seconds apart, so it gives up after about 60 seconds. It
            // ends early as soon as the entry disappears. If it never does, removed stays false
            // and the not-removed message is shown.
            for (int i = 0; i < 30 && !removed; i++)
            {
                await Task.Delay(2000);
                await ReloadInstalledAppsQuietAsync();
                // The entry is matched by registry key path and hive, not by display name.
                removed = !_allInstalledApps.Any(a => a.IsWebApp && a.RegistryKeyPath == app.RegistryKeyPath && a.RegistryHive == app.RegistryHive);
                SetUninstBusy(true, $"Waiting for {app.HostBrowserName} to finish removing '{app.DisplayName}'... (confirm in the browser popup if shown)");
            }

            // The leftover scan runs whether or not the removal was seen.
            var leftovers = await _uninstallerService.ScanLeftoversAsync(app);
            PopulateLeftovers(app, leftovers);

            string done = removed
                ? $"'{app.DisplayName}' web app removed ✓ — {app.HostBrowserName} is still installed."
                : $"'{app.DisplayName}' is still listed. If you cancelled in {app.HostBrowserName}, nothing was removed. Click Refresh after confirming.";
            SetUninstBusy(false, done);
            AppLogger.LogInfo($"Web app uninstall '{app.DisplayName}' via {app.HostBrowserName}: removed={removed}");
        }
        catch (Exception ex)
        {
            AppLogger.LogError($"Web app uninstall error for '{app.DisplayName}'", ex);
            SetUninstBusy(false, "Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Reloads the list without touching the busy state or the log, for use in the middle of an
    /// operation that already shows busy. Exceptions pass up to the caller's catch.
    /// </summary>
    private async Task ReloadInstalledAppsQuietAsync()
    {
        bool includeSystem = ChkUninstShowSystem.IsChecked == true;
        _allInstalledApps = await _uninstallerService.GetInstalledAppsAsync(includeSystem);
        ApplyUninstSearchFilter();
    }

    private async void UninstScanLeftovers_Click(object sender, RoutedEventArgs e)
    {
        if (!(InstalledAppsGrid.SelectedItem is InstalledAppItem app))
        {
            MessageBox.Show("Select an application first to scan its folders and registry traces.", "No App Selected", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SetUninstBusy(true, $"Scanning leftover folders, shortcuts & registry traces for '{app.DisplayName}'...");

        try
        {
            var leftovers = await _uninstallerService.ScanLeftoversAsync(app);
            PopulateLeftovers(app, leftovers);

            // The scan has finished by this point, so the busy state is cleared whether or not
            // anything was found.
            string msg = leftovers.Count > 0
                ? $"Found {leftovers.Count} trace(s) ({FormatHelper.FormatBytes(leftovers.Sum(x => x.SizeBytes))}) for '{app.DisplayName}'. Review carefully before cleaning."
                : $"No leftover files or registry keys matched '{app.DisplayName}'.";

            SetUninstBusy(false, msg);
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Leftover scan failed", ex);
            SetUninstBusy(false, "Scan error: " + ex.Message);
        }
    }

    /// <summary>
    /// Replaces rather than appends: the shared _leftoverItems collection is cleared and refilled
    /// item by item, keeping the same collection instance. _lastScannedLeftoverApp records which
    /// app the current list belongs to.
    /// </summary>
    private void PopulateLeftovers(InstalledAppItem app, List<LeftoverItem> items)
    {
        _lastScannedLeftoverApp = app;
        _leftoverItems.Clear();
        foreach (var item in items)
        {
            _leftoverItems.Add(item);
        }

        // The header total is summed from the items passed in, so it always matches the list that
        // was just filled.
        long totalBytes = items.Sum(x => x.SizeBytes);
        LeftoversHeader.Text = $"Leftovers for '{app.DisplayName}' — {items.Count} item(s) ({FormatHelper.FormatBytes(totalBytes)})";
    }

    private void LeftoversSelectAll_Click(object sender, RoutedEventArgs e)
    {
        // Sets the flag on every leftover, including ones that were already selected.
        foreach (var item in _leftoverItems) item.IsSelected = true;
    }

    private void LeftoversClearSel_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _leftoverItems) item.IsSelected = false;
    }

    /// <summary>
    /// Both clean buttons share CleanSelectedLeftoversAsync. The flag chooses between sending items
    /// to the Recycle Bin and deleting them permanently.
    /// </summary>
    private async void LeftoversCleanSafe_Click(object sender, RoutedEventArgs e)
    {
        await CleanSelectedLeftoversAsync(sendToRecycleBin: true);
    }

    private async void LeftoversCleanPermanent_Click(object sender, RoutedEventArgs e)
    {
        await CleanSelectedLeftoversAsync(sendToRecycleBin: false);
    }
}
