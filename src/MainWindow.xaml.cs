/*
 * Runs the repair tab and the large-file finder tab of the main window. Each repair handler checks
 * for admin rights, creates a fresh `_repairCts`, marks the tab busy and awaits `_repairService`
 * commands, which stream their output into `AppendRepairLog`. Some handlers then fill the
 * missing-files table from CBS.log findings. Every repair path ends by resetting the busy state
 * and disposing and nulling `_repairCts`, which `RepairStop_Click` cancels. The finder builds scan
 * options from the UI and stores the results in `_allLargeResults`. `ApplyLargeFilter` then
 * derives `_visibleLargeResults` from the active chip and the search text, and the row and context
 * actions open the impact dialog or call `DeleteSingleLargeFileAsync`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using WinFixCleanPortable.Helpers;
using WinFixCleanPortable.Models;
using WinFixCleanPortable.Services;
using WinFixCleanPortable.Views;

namespace WinFixCleanPortable
{
    public partial class MainWindow : Window
    {
        // --------------------------------------------------------------
        // Windows Repair (SFC / DISM / CHKDSK / Network reset)
        // --------------------------------------------------------------
        private async void RepairAutoFull_Click(object sender, RoutedEventArgs e)
        {
            // When the admin check fails, the handler returns before any token source, busy state
            // or command is created.
            if (!EnsureAdminOrPrompt("Smart Full Auto-Repair")) return;

            // The field is overwritten on each run, so the Stop button always cancels the source
            // of the most recent repair; the local `ct` keeps this run's token even after the
            // field is replaced.
            _repairCts = new CancellationTokenSource();
            var ct = _repairCts.Token;

            SetRepairBusy(true, "Running Smart Auto-Repair (Step 1/3: DISM RestoreHealth, Step 2/3: SFC /scannow, Step 3/3: CBS.log analysis)...");

            try
            {
                AppendRepairLog("=== STARTING SMART FULL AUTO-REPAIR ===");
                AppendRepairLog("Step 1/3: Checking & repairing Windows Component Store (DISM /RestoreHealth)...");
                // Each step is awaited before the next starts, so SFC runs only after DISM
                // returns, and a cancellation raised in any step skips every later step and jumps
                // to the cancel handler below.
                await _repairService.RunSystemCommandAsync("DISM.exe", "/Online /Cleanup-Image /RestoreHealth", AppendRepairLog, ct, isUtf16: false);

                AppendRepairLog("Step 2/3: Scanning & repairing missing/corrupted Windows system files (sfc /scannow)...");
                await _repairService.RunSystemCommandAsync("sfc.exe", "/scannow", AppendRepairLog, ct, isUtf16: true);

                AppendRepairLog("Step 3/3: Analyzing CBS.log & critical DLLs for detailed file report...");
                // `Task.Run` uses the token only to avoid starting when cancellation has already
                // been requested; once the parse is running, it completes regardless of Stop.
                var cbsFindings = await Task.Run(() => _repairService.ParseCbsLogForSystemFileIssues(), ct);
                // Only DLL entries whose `Status` is exactly the string "Missing" are kept, using
                // a case-sensitive comparison.
                var dllChecks = await Task.Run(() => _repairService.CheckCommonSystemDlls().Where(d => d.Status == "Missing").ToList(), ct);
                // CBS findings come first and the DLL entries follow; a file reported by both
                // sources appears twice because nothing merges them.
                var combinedFindings = cbsFindings.Concat(dllChecks).ToList();

                PopulateMissingFilesTable(combinedFindings, "Auto-Repair Missing / Corrupted / Repaired Files Summary");
                AppendRepairLog("=== SMART AUTO-REPAIR COMPLETED ===");

                // The success status is set inside the try, so each failure path below writes its
                // own final status instead.
                SetRepairBusy(false, "Smart Auto-Repair finished! Review the Missing/Repaired Files table and console output below.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation can come from a running command or from either `Task.Run`, and both
                // reach this handler.
                AppendRepairLog("[CANCELLED] Repair operation was stopped by user.");
                SetRepairBusy(false, "Repair operation cancelled.");
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; resetting the busy state keeps the tab
                // usable after a failure.
                AppendRepairLog("[ERROR] " + ex.Message);
                SetRepairBusy(false, "Repair failed: " + ex.Message);
            }
            finally
            {
                // Nulling the field after disposal means a later Stop click finds no source, and
                // the `?.` makes that click a no-op.
                _repairCts?.Dispose();
                _repairCts = null;
            }
        }

        private async void RepairSfcVerify_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureAdminOrPrompt("SFC /verifyonly")) return;
            await RunSingleRepairCommandAsync("sfc.exe", "/verifyonly", "Scanning Windows for missing/corrupted files (read-only)...", isUtf16: true, parseCbsAfter: true);
        }

        private async void RepairSfcScannow_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureAdminOrPrompt("SFC /scannow")) return;
            await RunSingleRepairCommandAsync("sfc.exe", "/scannow", "Scanning and repairing missing/corrupted Windows files (sfc /scannow)...", isUtf16: true, parseCbsAfter: true);
        }

        private async void RepairDismCheck_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureAdminOrPrompt("DISM CheckHealth")) return;
            await RunSingleRepairCommandAsync("DISM.exe", "/Online /Cleanup-Image /CheckHealth", "Checking Windows image health (DISM /CheckHealth)...");
        }

        private async void RepairDismRestore_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureAdminOrPrompt("DISM RestoreHealth")) return;
            await RunSingleRepairCommandAsync("DISM.exe", "/Online /Cleanup-Image /RestoreHealth", "Restoring Windows system image (DISM /RestoreHealth) — may take several minutes...");
        }

        private async void RepairChkdsk_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureAdminOrPrompt("CHKDSK Online Scan")) return;
            // `GetPathRoot` of a system directory such as "C:\Windows\system32" gives "C:\", and
            // `TrimEnd` turns it into "C:"; a null root also falls back to "C:".
            string drive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\') ?? "C:";
            // With the example above, the argument string becomes "C: /scan".
            await RunSingleRepairCommandAsync("chkdsk.exe", $"{drive} /scan", $"Running online NTFS disk scan on {drive} (no reboot required)...");
        }

        private async void RepairNetworkReset_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureAdminOrPrompt("Network & Winsock Reset")) return;

            _repairCts = new CancellationTokenSource();
            var ct = _repairCts.Token;

            SetRepairBusy(true, "Resetting DNS cache, Winsock catalog, and TCP/IP stack...");

            try
            {
                // The three commands run strictly in order and omit `isUtf16`, so the service's
                // default applies to each; cancelling stops the current command and skips the
                // rest.
                await _repairService.RunSystemCommandAsync("ipconfig.exe", "/flushdns", AppendRepairLog, ct);
                await _repairService.RunSystemCommandAsync("netsh.exe", "winsock reset", AppendRepairLog, ct);
                await _repairService.RunSystemCommandAsync("netsh.exe", "int ip reset", AppendRepairLog, ct);
                SetRepairBusy(false, "Network & Winsock reset complete. Restart PC if internet issues persist.");
            }
            catch (OperationCanceledException)
            {
                AppendRepairLog("[CANCELLED] Network reset stopped.");
                SetRepairBusy(false, "Cancelled.");
            }
            catch (Exception ex)
            {
                AppendRepairLog("[ERROR] " + ex.Message);
                SetRepairBusy(false, "Error: " + ex.Message);
            }
            finally
            {
                _repairCts?.Dispose();
                _repairCts = null;
            }
        }

        /// <summary>
        /// Shared path for the single-command buttons. The exit code is shown in the status, but it
        /// is not checked, so a non-zero code still reports "Completed". `isUtf16` is passed
        /// straight through to the service.
        /// </summary>
        private async Task RunSingleRepairCommandAsync(string exe, string args, string statusMessage, bool isUtf16 = false, bool parseCbsAfter = false)
        {
            _repairCts = new CancellationTokenSource();
            var ct = _repairCts.Token;

            SetRepairBusy(true, statusMessage);

            try
            {
                int code = await _repairService.RunSystemCommandAsync(exe, args, AppendRepairLog, ct, isUtf16);

                // Only the two SFC handlers set `parseCbsAfter`; DISM and CHKDSK runs leave the
                // missing-files table unchanged.
                if (parseCbsAfter)
                {
                    AppendRepairLog("Parsing CBS.log for missing/corrupted/repaired system files...");
                    var liveFindings = await Task.Run(() => _repairService.ParseCbsLogForSystemFileIssues(), ct);
                    // The table title names the command that was run, for example "CBS.log
                    // Findings after sfc.exe /scannow".
                    PopulateMissingFilesTable(liveFindings, $"CBS.log Findings after {exe} {args}");
                }

                SetRepairBusy(false, $"Completed '{exe} {args}' (Exit Code: {code}).");
            }
            catch (OperationCanceledException)
            {
                AppendRepairLog("[CANCELLED] Task stopped by user.");
                SetRepairBusy(false, "Task cancelled.");
            }
            catch (Exception ex)
            {
                AppendRepairLog("[ERROR] " + ex.Message);
                SetRepairBusy(false, "Error: " + ex.Message);
            }
            finally
            {
                _repairCts?.Dispose();
                _repairCts = null;
            }
        }

        private void RepairStop_Click(object sender, RoutedEventArgs e)
        {
            // When no repair is running the field is null and nothing is cancelled, but the status
            // text still changes. During a run, the running handler's cancel branch later replaces
            // this text.
            _repairCts?.Cancel();
            RepairStatusText.Text = "Stopping current repair process...";
        }

        private void RepairClearLog_Click(object sender, RoutedEventArgs e)
        {
            // Only the console text is cleared; `_missingFiles` is kept, so a later export still
            // lists the recorded files.
            RepairLogBox.Clear();
        }

        private void RepairExportReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The file name carries a timestamp down to the second, and `File.WriteAllText`
                // overwrites any existing file, so two exports within the same second produce one
                // file.
                string path = Path.Combine(FormatHelper.GetPortableBaseDirectory(), $"WinFixRepairReport_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("==========================================================");
                sb.AppendLine("  WinFix & Clean Portable — Windows Repair Report");
                sb.AppendLine($"  Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"  OS: {FormatHelper.GetWindowsFriendlyName()}");
                sb.AppendLine("==========================================================");
                sb.AppendLine();
                sb.AppendLine("--- MISSING / CORRUPTED / CHECKED FILES ---");
                // Each recorded entry becomes one line in the form "[Status] name (source) —
                // details".
                if (_missingFiles.Count == 0) sb.AppendLine("(None recorded)");
                else
                {
                    foreach (var m in _missingFiles)
                        sb.AppendLine($"[{m.Status}] {m.FileName} ({m.Source}) — {m.Details}");
                }
                sb.AppendLine();
                sb.AppendLine("--- CONSOLE LOG ---");
                // The console log is copied verbatim, including any [CANCELLED] or [ERROR] lines.
                sb.AppendLine(RepairLogBox.Text);

                // `Encoding.UTF8` makes `File.WriteAllText` write a byte-order mark before the
                // text.
                File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
                MessageBox.Show($"Report saved next to portable app:\n{path}", "Report Exported", MessageBoxButton.OK, MessageBoxImage.Information);
                // `MessageBox.Show` blocks, so Explorer opens only after the user dismisses the
                // confirmation.
                FormatHelper.RevealInExplorer(path);
            }
            catch (Exception ex)
            {
                // Any failure, whether building the text, resolving the directory or writing the
                // file, ends here with no file revealed.
                MessageBox.Show($"Could not save report: {ex.Message}", "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // --------------------------------------------------------------
        // Large Files / ZIP / ISO Finder
        // --------------------------------------------------------------
        private void LargeAddFolder_Click(object sender, RoutedEventArgs e)
        {
            // The Windows Forms folder picker is used from WPF; `using` disposes it when the
            // handler exits.
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select a folder to scan for Large Files, ZIPs, and ISOs",
                UseDescriptionForTitle = true
            };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
            {
                // Duplicates are detected case-insensitively, so "D:\Data" and "d:\data" are added
                // only once; exact string comparison means a trailing backslash still counts as a
                // different entry.
                if (!_largeCustomFolders.Contains(dlg.SelectedPath, StringComparer.OrdinalIgnoreCase))
                {
                    _largeCustomFolders.Add(dlg.SelectedPath);
                    UpdateLargeCustomLabel();
                }
            }
        }

        private void LargeClearCustom_Click(object sender, RoutedEventArgs e)
        {
            _largeCustomFolders.Clear();
            UpdateLargeCustomLabel();
        }

        private void UpdateLargeCustomLabel()
        {
            // The label joins every added path, so it grows with each folder.
            LargeCustomFoldersLabel.Text = _largeCustomFolders.Count == 0
                ? "Custom folders: (none added — selected drives above will be scanned)"
                : $"Custom folders ({_largeCustomFolders.Count}): {string.Join("  |  ", _largeCustomFolders)}";
        }

        private async void LargeStartScan_Click(object sender, RoutedEventArgs e)
        {
            var roots = new List<string>();
            // Custom folders take precedence: once any are added, the drive checkboxes are ignored
            // entirely.
            if (_largeCustomFolders.Count > 0)
                roots.AddRange(_largeCustomFolders);
            else
                roots.AddRange(_drives.Where(d => d.IsSelected).Select(d => d.Name));

            if (roots.Count == 0)
            {
                MessageBox.Show("Please check at least one drive or add a custom folder to scan.", "No Scan Location", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 100 MB is the default, used when no item is selected or its `Tag` does not parse as
            // a long. For example, a `Tag` of "250" gives 250 × 1024 × 1024 = 262,144,000 bytes.
            long minSizeMb = 100;
            if (CmbMinLargeSize.SelectedItem is ComboBoxItem cbi && long.TryParse(cbi.Tag?.ToString(), out long val))
                minSizeMb = val;

            var options = new LargeArchiveScanOptions
            {
                RootPaths = roots,
                MinLargeFileBytes = minSizeMb * 1024L * 1024L,
                IncludeLargeFiles = ChkIncludeLarge.IsChecked == true,
                IncludeArchives = ChkIncludeArchives.IsChecked == true,
                IncludeDiskImages = ChkIncludeIso.IsChecked == true,
                IncludeInstallersAndMedia = ChkIncludeMedia.IsChecked == true,
                SkipSystemFolders = ChkSkipSystem.IsChecked == true
            };

            // The options must enable at least one category; otherwise the handler warns and
            // returns before any state is touched.
            if (!options.IncludeLargeFiles && !options.IncludeArchives && !options.IncludeDiskImages && !options.IncludeInstallersAndMedia)
            {
                MessageBox.Show("Please check at least one category (Large Files, ZIP/Archives, or ISO/Disk Images).", "No Filter Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // `_largeCts` is separate from `_repairCts`, so a scan and a repair can be cancelled
            // independently.
            _largeCts = new CancellationTokenSource();
            LargeScanBtn.IsEnabled = false;
            LargeStopBtn.IsEnabled = true;
            LargeProgressBar.Visibility = Visibility.Visible;
            LargeProgressBar.IsIndeterminate = true;
            LargeStatusText.Text = "Starting scan...";

            // `Progress<T>` created here captures the UI thread's context, so the callback can set
            // the label directly while the scan runs elsewhere.
            var progress = new Progress<ScanProgressInfo>(p =>
            {
                LargeStatusText.Text = $"{p.StageText}  •  Found {p.MatchesFound:N0} items ({FormatHelper.FormatBytes(p.TotalMatchedBytes)})  •  {p.CurrentFolder}";
            });

            try
            {
                // The new results replace the previous list, and `ApplyLargeFilter` reapplies the
                // current chip and search text to them.
                _allLargeResults = await _largeScanner.ScanAsync(options, progress, _largeCts.Token);
                ApplyLargeFilter();

                AppLogger.LogInfo($"Large/ZIP/ISO scan completed: {_allLargeResults.Count} items ({FormatHelper.FormatBytes(_allLargeResults.Sum(x => x.SizeBytes))}).");
                LargeStatusText.Text = $"Scan complete! Found {_allLargeResults.Count:N0} items totaling {FormatHelper.FormatBytes(_allLargeResults.Sum(x => x.SizeBytes))}. Sorted largest-first.";
            }
            catch (OperationCanceledException)
            {
                LargeStatusText.Text = "Scan cancelled by user.";
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Large/ZIP/ISO scan failed", ex);
                LargeStatusText.Text = "Scan error: " + ex.Message;
            }
            finally
            {
                // The finally block restores the buttons and progress bar whether the scan
                // succeeded, was cancelled or failed.
                LargeScanBtn.IsEnabled = true;
                LargeStopBtn.IsEnabled = false;
                LargeProgressBar.Visibility = Visibility.Collapsed;
                _largeCts?.Dispose();
                _largeCts = null;
            }
        }

        private void LargeStopScan_Click(object sender, RoutedEventArgs e)
        {
            _largeCts?.Cancel();
            LargeStatusText.Text = "Stopping scan...";
        }

        private void LargeFilterChip_Click(object sender, RoutedEventArgs e)
        {
            // The button's `Tag` must be a string; it becomes the key that `ApplyLargeFilter`
            // switches on.
            if (sender is Button btn && btn.Tag is string filterTag)
            {
                _activeLargeChip = filterTag;
                HighlightActiveChip(filterTag);
                ApplyLargeFilter();
            }
        }

        private void HighlightActiveChip(string activeTag)
        {
            // Null entries are skipped in the loop below, so a chip missing from the layout does
            // not break highlighting.
            var allChips = new Button[] { ChipAll, ChipIso, ChipZip, ChipLarge, ChipOver500, ChipOver1GB };
            var accentBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D4AF37"));
            var blackBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#09090B"));
            var subtleBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1B1811"));
            var textBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5E6C4"));

            foreach (var chip in allChips)
            {
                if (chip == null) continue;
                // A chip is active when its `Tag` text equals the given tag, for example "ISO";
                // all other chips get the inactive colours.
                bool isActive = (chip.Tag?.ToString() == activeTag);
                chip.Background = isActive ? accentBrush : subtleBrush;
                chip.Foreground = isActive ? blackBrush : textBrush;
            }
        }

        private void LargeSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyLargeFilter();
        }

        private void ApplyLargeFilter()
        {
            string query = LargeSearchBox.Text.Trim();
            var filtered = _allLargeResults.AsEnumerable();

            // A tag with no matching case, such as one for "all", leaves the list unfiltered by
            // category.
            switch (_activeLargeChip)
            {
                case "ISO": filtered = filtered.Where(x => x.IsDiskImage); break;
                case "ARCHIVE": filtered = filtered.Where(x => x.IsArchive); break;
                case "LARGE": filtered = filtered.Where(x => x.IsLarge); break;
                // 500 × 1024 × 1024 = 524,288,000 bytes; the next case, 1073741824, is 1024³.
                case "500MB": filtered = filtered.Where(x => x.SizeBytes >= 500L * 1024L * 1024L); break;
                case "1GB": filtered = filtered.Where(x => x.SizeBytes >= 1073741824L); break;
            }

            if (!string.IsNullOrWhiteSpace(query))
            {
                // A row matches when the query appears in its name, folder or extension, ignoring
                // case; the search is applied after the chip filter.
                filtered = filtered.Where(x =>
                    x.FileName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    x.DirectoryPath.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    x.Extension.Contains(query, StringComparison.OrdinalIgnoreCase));
            }

            // The filtered list is materialised once, so the grid and the summary work from the
            // same snapshot.
            _visibleLargeResults = filtered.ToList();
            LargeFilesGrid.ItemsSource = _visibleLargeResults;
            UpdateLargeSelectionSummary();
        }

        private void LargeRowCheck_Click(object sender, RoutedEventArgs e)
        {
            UpdateLargeSelectionSummary();
        }

        private void LargeSelectVisible_Click(object sender, RoutedEventArgs e)
        {
            // Only rows passing the current filter are selected; hidden rows keep their current
            // state.
            foreach (var item in _visibleLargeResults) item.IsSelected = true;
            UpdateLargeSelectionSummary();
        }

        private void LargeClearSelection_Click(object sender, RoutedEventArgs e)
        {
            // This clears every result, including rows currently hidden by the filter.
            foreach (var item in _allLargeResults) item.IsSelected = false;
            UpdateLargeSelectionSummary();
        }

        private void UpdateLargeSelectionSummary()
        {
            // Selected items are counted across all results, so rows hidden by the filter still
            // add to the reclaim total, while the visible total covers only the filtered rows.
            var selected = _allLargeResults.Where(x => x.IsSelected).ToList();
            long selectedBytes = selected.Sum(x => x.SizeBytes);
            long visibleBytes = _visibleLargeResults.Sum(x => x.SizeBytes);
            LargeSelectionSummary.Text = $"{_visibleLargeResults.Count:N0} visible ({FormatHelper.FormatBytes(visibleBytes)})  •  {selected.Count:N0} selected ({FormatHelper.FormatBytes(selectedBytes)} to reclaim)";
        }

        private void LargeOpenLocation_Click(object sender, RoutedEventArgs e)
        {
            // The action uses the grid's highlighted row, not the checked rows.
            if (LargeFilesGrid.SelectedItem is ScannedFileItem item)
                FormatHelper.RevealInExplorer(item.FullPath);
            else
                MessageBox.Show("Click a file row first to open its folder location.", "No Row Selected", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void LargeFilesGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (LargeFilesGrid.SelectedItem is ScannedFileItem item)
                FormatHelper.RevealInExplorer(item.FullPath);
        }

        private void LargeCopyPath_Click(object sender, RoutedEventArgs e)
        {
            if (LargeFilesGrid.SelectedItem is ScannedFileItem item)
                Clipboard.SetText(item.FullPath);
        }

        private async void LargeInspectImpact_Click(object sender, RoutedEventArgs e)
        {
            if (LargeFilesGrid.SelectedItem is ScannedFileItem item)
                await ShowLargeFileImpactPopupAsync(item);
            else
                MessageBox.Show("Click a file row first to view its delete safety summary & Google search.", "No File Selected", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private async void LargeRowInfo_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is ScannedFileItem item)
            {
                await ShowLargeFileImpactPopupAsync(item);
            }
        }

        private async Task ShowLargeFileImpactPopupAsync(ScannedFileItem item)
        {
            // The dialog is modal, and setting `Owner` ties it to this window; deletion is
            // considered only after the dialog closes.
            var evaluation = FileImpactService.Analyze(item.FullPath, item.SizeBytes);
            var dlg = new FileImpactDialog(evaluation) { Owner = this };
            bool? dialogResult = dlg.ShowDialog();

            // A delete runs only when the dialog returns true with one of the two delete actions.
            // `skipConfirm` is true because the dialog itself served as the confirmation.
            if (dialogResult == true)
            {
                if (dlg.RequestedAction == FileImpactDialogAction.MoveToRecycleBin)
                    await DeleteSingleLargeFileAsync(item, useRecycleBin: true, skipConfirm: true);
                else if (dlg.RequestedAction == FileImpactDialogAction.DeletePermanently)
                    await DeleteSingleLargeFileAsync(item, useRecycleBin: false, skipConfirm: true);
            }
        }

        private async void LargeRowRecycle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is ScannedFileItem item)
            {
                // Row buttons carry their item in `Tag`; `skipConfirm` keeps its default, so the
                // delete goes through its normal confirmation.
                await DeleteSingleLargeFileAsync(item, useRecycleBin: true);
            }
        }

        private async void LargeRowPermDelete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is ScannedFileItem item)
            {
                await DeleteSingleLargeFileAsync(item, useRecycleBin: false);
            }
        }

        private async void LargeContextRecycle_Click(object sender, RoutedEventArgs e)
        {
            // Context-menu actions act on the highlighted row only, never on the checked
            // selection.
            if (LargeFilesGrid.SelectedItem is ScannedFileItem item)
                await DeleteSingleLargeFileAsync(item, useRecycleBin: true);
        }

        private async void LargeContextPermDelete_Click(object sender, RoutedEventArgs e)
        {
            if (LargeFilesGrid.SelectedItem is ScannedFileItem item)
                await DeleteSingleLargeFileAsync(item, useRecycleBin: false);
        }
    }
}
