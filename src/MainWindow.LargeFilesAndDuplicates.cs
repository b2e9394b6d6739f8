/*
 * Handles the large-file and duplicate-file workflows of the main window. Every deletion calls
 * ShellFileHelper.DeleteFile on a thread-pool thread through Task.Run; afterwards, back on the UI
 * thread, the deleted entries are taken out of the in-memory lists (_allLargeResults,
 * _duplicateItems), the views are rebuilt and RefreshDrives is called. A duplicate scan reads its
 * folders from _dupFolders and its size and type filters from the combo boxes, then runs
 * _dupService.FindDuplicatesAsync with a progress reporter and a cancellation token kept in
 * _dupCts so the Stop button can reach it. The results are shown grouped by GroupHeader. The
 * smart-select buttons leave one keeper per GroupId unchecked, and the selection summary is
 * recomputed after every selection change.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using WinFixCleanPortable.Helpers;
using WinFixCleanPortable.Models;
using WinFixCleanPortable.Services;
using WinFixCleanPortable.Views;
using WinForms = System.Windows.Forms;
using WpfApplication = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using WpfButton = System.Windows.Controls.Button;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfRadioButton = System.Windows.Controls.RadioButton;

namespace WinFixCleanPortable
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Deletes one large-file result, asking for confirmation only when the delete is permanent
        /// and skipConfirm is false (its default); a Recycle Bin move never asks. On success the item leaves the
        /// master list and the view and drive figures are refreshed; on failure the item stays
        /// listed and the error text from DeleteFile is shown.
        /// </summary>
        private async Task DeleteSingleLargeFileAsync(ScannedFileItem item, bool useRecycleBin, bool skipConfirm = false)
        {
            if (!skipConfirm && !useRecycleBin)
            {
                var confirm = MessageBox.Show(
                    $"PERMANENTLY DELETE this file?\n\n{item.FileName}\nSize: {item.SizeFormatted}\nPath: {item.DirectoryPath}\n\nThis CANNOT be undone!",
                    "Confirm Instant Permanent Delete",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (confirm != MessageBoxResult.Yes) return;
            }

            // The delete runs off the UI thread so the window stays responsive while the shell
            // works; the tuple gives a success flag and an error message used only on failure.
            var (success, error) = await Task.Run(() => ShellFileHelper.DeleteFile(item.FullPath, useRecycleBin));

            if (success)
            {
                // The item is removed from the full result list first and ApplyLargeFilter is
                // called after, so the shown list is rebuilt from data that no longer holds the
                // file.
                _allLargeResults.Remove(item);
                ApplyLargeFilter();
                // Updates the drive figures so the freed space shows at once.
                RefreshDrives();

                string action = useRecycleBin ? "Moved to Recycle Bin" : "Permanently deleted";
                LargeStatusText.Text = $"{action}: {item.FileName} ({item.SizeFormatted} freed).";
                AppLogger.LogInfo($"{action} single file: {item.FullPath} ({item.SizeFormatted})");
            }
            else
            {
                MessageBox.Show($"Could not delete '{item.FileName}': {error}",
                    "Delete Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Both toolbar buttons share DeleteLargeSelectedAsync and differ only in the
        /// sendToRecycleBin flag.
        /// </summary>
        private async void LargeRecycleSelected_Click(object sender, RoutedEventArgs e)
        {
            await DeleteLargeSelectedAsync(sendToRecycleBin: true);
        }

        private async void LargePermanentDelete_Click(object sender, RoutedEventArgs e)
        {
            await DeleteLargeSelectedAsync(sendToRecycleBin: false);
        }

        /// <summary>
        /// Batch delete of every checked large file, with one confirmation for the whole batch,
        /// whichever mode is chosen.
        /// </summary>
        private async Task DeleteLargeSelectedAsync(bool sendToRecycleBin)
        {
            // Checked items are read from the full list _allLargeResults.
            var selected = _allLargeResults.Where(x => x.IsSelected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Please check one or more files to delete.",
                    "No Files Checked", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Totals the checked sizes for the prompt; for example, checked files of 1,500 and 500
            // bytes give 2,000 bytes, passed to FormatBytes.
            long totalSize = selected.Sum(x => x.SizeBytes);
            string typeStr = sendToRecycleBin ? "move these files to the Windows Recycle Bin (can be restored)" : "PERMANENTLY DELETE these files (CANNOT be undone!)";

            var confirm = MessageBox.Show(
                $"Are you sure you want to {typeStr}?\n\nFiles selected: {selected.Count:N0}\nTotal space: {FormatHelper.FormatBytes(totalSize)}",
                sendToRecycleBin ? "Confirm Move to Recycle Bin" : "Confirm Permanent Delete",
                MessageBoxButton.YesNo,
                sendToRecycleBin ? MessageBoxImage.Question : MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes) return;

            // These counters and deletedSet are written inside the background lambda and read only
            // after the await. The loop is sequential, so only one thread touches them at a time.
            int deleted = 0, failed = 0;
            long freed = 0;
            // Deleted items are collected here and removed from _allLargeResults only after
            // Task.Run returns, so the list is changed on the UI thread and not from the worker.
            var deletedSet = new HashSet<ScannedFileItem>();
            LargeStatusText.Text = "Deleting selected files...";

            await Task.Run(() =>
            {
                foreach (var item in selected)
                {
                    // Each file is tried on its own, so one locked or denied file is counted as
                    // failed without stopping the rest.
                    var result = ShellFileHelper.DeleteFile(item.FullPath, sendToRecycleBin);
                    if (result.Success)
                    {
                        deleted++; freed += item.SizeBytes;
                        deletedSet.Add(item);
                    }
                    else { failed++; }
                }
            });

            // Files that failed to delete stay in the list, still checked, so the user can retry
            // them.
            _allLargeResults.RemoveAll(x => deletedSet.Contains(x));
            ApplyLargeFilter();
            RefreshDrives();

            // For example, 3 deleted, 1 failed and 1,024 bytes freed gives "Removed 3 file(s),
            // freed …" with the formatted size, then "(1 skipped — in use or access denied)". The
            // suffix is empty when nothing failed.
            string msg = $"Removed {deleted:N0} file(s), freed {FormatHelper.FormatBytes(freed)}.{(failed > 0 ? $" ({failed} skipped — in use or access denied)" : "")}";
            LargeStatusText.Text = msg;
            MessageBox.Show(msg, "Cleanup Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void DupAddFolder_Click(object sender, RoutedEventArgs e)
        {
            // The Windows Forms folder dialog is disposed when the method exits, through using
            // var.
            using var dialog = new WinForms.FolderBrowserDialog();
            dialog.Description = "Choose a folder to scan for duplicate files";
            dialog.UseDescriptionForTitle = true;

            // Cancelled dialogs and blank paths add nothing.
            if (dialog.ShowDialog() == WinForms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
            {
                AddDupFolderIfNew(dialog.SelectedPath);
            }
        }

        private void DupQuickAdd_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag names a known folder. Downloads is built from the user profile
            // because Environment.SpecialFolder has no Downloads entry.
            if (sender is not Button btn || btn.Tag is not string tag) return;
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string target = tag switch
            {
                "Downloads" => Path.Combine(userProfile, "Downloads"),
                "Desktop" => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "Documents" => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Pictures" => Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                "Videos" => Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                _ => string.Empty
            };

            // An unknown tag maps to an empty string, which Directory.Exists rejects, so nothing
            // is added; a known folder that does not exist is skipped the same way.
            if (Directory.Exists(target)) AddDupFolderIfNew(target);
        }

        private void AddDupFolderIfNew(string folderPath)
        {
            // The duplicate check ignores case, so the same path in different casing is added
            // once. Paths are not normalised, so a trailing separator still counts as a different
            // entry.
            if (!_dupFolders.Contains(folderPath, StringComparer.OrdinalIgnoreCase))
                _dupFolders.Add(folderPath);
        }

        private void DupRemoveFolder_Click(object sender, RoutedEventArgs e)
        {
            // Removes the entry highlighted in the folder list; with nothing highlighted the click
            // does nothing.
            if (DupFoldersList.SelectedItem is string folder)
                _dupFolders.Remove(folder);
        }

        private void DupClearFolders_Click(object sender, RoutedEventArgs e)
        {
            _dupFolders.Clear();
        }

        /// <summary>
        /// Starts a duplicate scan from the current folder list and filter choices, keeping the
        /// Scan and Stop buttons in step with whether a scan is running.
        /// </summary>
        private async void DupStartScan_Click(object sender, RoutedEventArgs e)
        {
            if (_dupFolders.Count == 0)
            {
                MessageBox.Show("Please add at least one folder to scan for duplicates (e.g., Downloads, Documents, or a custom folder).",
                    "No Locations Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Default minimum size is 100 × 1024 = 102,400 bytes. It is used when no size item is
            // selected or its Tag does not parse as a long.
            long minSize = 100 * 1024L;
            if (CmbDupMinSize.SelectedItem is ComboBoxItem sizeItem &&
                long.TryParse(sizeItem.Tag?.ToString(), out long parsedSize))
            {
                minSize = parsedSize;
            }

            // Null means no extension filter. Any tag other than IMG, VID, ARC or DOC, or no
            // selection, leaves it null so every file type is scanned.
            HashSet<string>? allowedExts = null;
            if (CmbDupFileType.SelectedItem is ComboBoxItem typeItem)
            {
                string key = typeItem.Tag?.ToString() ?? string.Empty;
                allowedExts = key switch
                {
                    "IMG" => new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic", ".tiff", ".raw" },
                    "VID" => new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".m4v" },
                    "ARC" => new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".zip", ".rar", ".7z", ".iso", ".img", ".tar", ".gz", ".cab", ".wim" },
                    "DOC" => new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".csv" },
                    _ => null
                };
            }

            // ToList snapshots the folders, so adding or removing folders during a scan does not
            // change the running one.
            var options = new DuplicateScanOptions
            {
                TargetFolders = _dupFolders.ToList(),
                MinFileSizeBytes = minSize,
                IncludeSubfolders = ChkDupSubfolders.IsChecked == true,
                SkipHiddenAndSystem = ChkDupSkipHidden.IsChecked == true,
                AllowedExtensions = allowedExts
            };

            // The source lives in a field so DupStopScan_Click can cancel this scan; it is
            // disposed and cleared in the finally block.
            _dupCts = new CancellationTokenSource();
            DupScanBtn.IsEnabled = false;
            DupStopBtn.IsEnabled = true;
            DupProgressBar.Value = 5;
            DupStatusText.Text = "Starting 3-stage duplicate scan...";

            // Progress<T> created on the UI thread posts its callbacks back to that thread, so the
            // status text and bar can be set directly; the percentage is clamped to 0–100 for the
            // progress bar.
            var progress = new Progress<DuplicateScanProgress>(p =>
            {
                DupStatusText.Text = p.Stage;
                DupProgressBar.Value = Math.Clamp(p.PercentComplete, 0d, 100d);
            });

            try
            {
                // The service returns the items, the group count and the wasted bytes; they are
                // stored in fields because single deletes later update them.
                var (groups, groupCount, wasted) = await _dupService.FindDuplicatesAsync(options, progress, _dupCts.Token);
                _dupGroupCount = groupCount;
                _dupWastedBytes = wasted;
                BindDuplicateGrid(groups);
                AppLogger.LogInfo($"Duplicate scan completed: {_dupGroupCount} groups, {FormatHelper.FormatBytes(_dupWastedBytes)} wasted.");

                DupStatsLabel.Text = $"{_dupGroupCount:N0} duplicate groups  •  {FormatHelper.FormatBytes(_dupWastedBytes)} wasted";
                UpdateDupSelectionSummary();
            }
            catch (OperationCanceledException)
            {
                DupStatusText.Text = "Duplicate scan cancelled.";
            }
            catch (Exception ex)
            {
                AppLogger.LogError("Duplicate scan failed", ex);
                DupStatusText.Text = "Duplicate scan error: " + ex.Message;
            }
            finally
            {
                DupScanBtn.IsEnabled = true;
                DupStopBtn.IsEnabled = false;
                // Once nulled, a later Stop click reaches _dupCts?.Cancel() with null and does
                // nothing.
                _dupCts?.Dispose();
                _dupCts = null;
            }
        }

        /// <summary>
        /// Replaces the duplicate collection wholesale and groups its default view by GroupHeader,
        /// so rows appear under one header per duplicate set.
        /// </summary>
        private void BindDuplicateGrid(List<DuplicateFileItem> items)
        {
            _duplicateItems = new ObservableCollection<DuplicateFileItem>(items);
            var view = CollectionViewSource.GetDefaultView(_duplicateItems);
            // Clearing first keeps exactly one grouping level on the view.
            view.GroupDescriptions.Clear();
            view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DuplicateFileItem.GroupHeader)));
            DuplicatesGrid.ItemsSource = view;
        }

        private void DupStopScan_Click(object sender, RoutedEventArgs e)
        {
            // Cancellation is cooperative: this only signals the token, and the scan handler's
            // catch writes the final status.
            _dupCts?.Cancel();
            DupStatusText.Text = "Stopping duplicate scan...";
        }

        /// <summary>
        /// Each keep rule is passed to SmartSelectDuplicates as a string key.
        /// </summary>
        private void DupKeepOldest_Click(object sender, RoutedEventArgs e) => SmartSelectDuplicates("OLDEST");
        private void DupKeepNewest_Click(object sender, RoutedEventArgs e) => SmartSelectDuplicates("NEWEST");
        private void DupKeepShortest_Click(object sender, RoutedEventArgs e) => SmartSelectDuplicates("SHORTEST");

        /// <summary>
        /// For each GroupId the copies are sorted by the rule, the first is kept unchecked and all
        /// others are checked. For example, OLDEST with copies A (earliest modified), B and C keeps
        /// A and checks B and C; equal dates fall back to the shorter full path. SHORTEST sorts by
        /// path length, with date as the tie-break. An unknown key keeps collection order but still
        /// checks all but the first. A group of one copy ends up with nothing checked.
        /// </summary>
        private void SmartSelectDuplicates(string strategy)
        {
            var groups = _duplicateItems.GroupBy(x => x.GroupId);
            foreach (var group in groups)
            {
                List<DuplicateFileItem> ordered = strategy switch
                {
                    "OLDEST" => group.OrderBy(x => x.LastModified).ThenBy(x => x.FullPath.Length).ToList(),
                    "NEWEST" => group.OrderByDescending(x => x.LastModified).ThenBy(x => x.FullPath.Length).ToList(),
                    "SHORTEST" => group.OrderBy(x => x.FullPath.Length).ThenBy(x => x.LastModified).ToList(),
                    _ => group.ToList()
                };

                for (int i = 0; i < ordered.Count; i++)
                {
                    ordered[i].IsSelected = (i > 0); // Select all except the first one (keeping the keeper)
                }
            }
            // Recomputed once after all groups, not per item.
            UpdateDupSelectionSummary();
        }

        private void DupClearSelection_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _duplicateItems) item.IsSelected = false;
            UpdateDupSelectionSummary();
        }

        /// <summary>
        /// A row's checkbox changes one item, so the summary must be refreshed to match.
        /// </summary>
        private void DupRowCheck_Click(object sender, RoutedEventArgs e)
        {
            UpdateDupSelectionSummary();
        }

        /// <summary>
        /// Counts checked items across all groups; for example, two checked copies of 4,096 bytes
        /// each report 2 files and 8,192 bytes to reclaim.
        /// </summary>
        private void UpdateDupSelectionSummary()
        {
            var selected = _duplicateItems.Where(x => x.IsSelected).ToList();
            long selectedBytes = selected.Sum(x => x.SizeBytes);
            DupSelectionSummary.Text = $"{selected.Count:N0} duplicate file(s) selected ({FormatHelper.FormatBytes(selectedBytes)} to reclaim)";
        }

        private void DupOpenLocation_Click(object sender, RoutedEventArgs e)
        {
            // Uses the grid's highlighted row, not the checkboxes.
            if (DuplicatesGrid.SelectedItem is DuplicateFileItem item)
                FormatHelper.RevealInExplorer(item.FullPath);
            else
                MessageBox.Show("Select a duplicate file row first.", "No Row Selected", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void DuplicatesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DuplicatesGrid.SelectedItem is DuplicateFileItem item)
                FormatHelper.RevealInExplorer(item.FullPath);
        }

        private async void DupInspectImpact_Click(object sender, RoutedEventArgs e)
        {
            if (DuplicatesGrid.SelectedItem is DuplicateFileItem item)
            {
                await ShowDupFileImpactPopupAsync(item);
            }
            else
            {
                MessageBox.Show("Click a duplicate file row first to inspect its safety summary & Google search.",
                    "No File Selected", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async void DupRowInfo_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is DuplicateFileItem item)
            {
                await ShowDupFileImpactPopupAsync(item);
            }
        }

        /// <summary>
        /// Builds the impact analysis on the UI thread, then shows it in a modal dialog owned by
        /// this window. A true result together with RequestedAction decides the follow-up; any
        /// other outcome does nothing.
        /// </summary>
        private async Task ShowDupFileImpactPopupAsync(DuplicateFileItem item)
        {
            var impactResult = FileImpactService.Analyze(item.FullPath, item.SizeBytes);
            var dialog = new FileImpactDialog(impactResult)
            {
                Owner = this
            };

            bool? result = dialog.ShowDialog();

            if (result == true)
            {
                if (dialog.RequestedAction == FileImpactDialogAction.MoveToRecycleBin)
                {
                    // skipConfirm is true because the dialog choice already serves as the
                    // confirmation.
                    await DeleteSingleDupFileAsync(item, true, true);
                }
                else if (dialog.RequestedAction == FileImpactDialogAction.DeletePermanently)
                {
                    await DeleteSingleDupFileAsync(item, false, true);
                }
            }
        }

        /// <summary>
        /// Per-row buttons carry their item in Tag, so they act on that row regardless of which row
        /// is highlighted.
        /// </summary>
        private async void DupRowRecycle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is DuplicateFileItem item)
            {
                await DeleteSingleDupFileAsync(item, sendToRecycleBin: true, skipConfirm: false);
            }
        }

        private async void DupRowPermDelete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is DuplicateFileItem item)
            {
                await DeleteSingleDupFileAsync(item, sendToRecycleBin: false, skipConfirm: false);
            }
        }

        /// <summary>
        /// Deletes one duplicate copy, asking only for permanent deletes without skipConfirm. On
        /// success it rebuilds the grid and recomputes the stored group count and wasted bytes from
        /// what remains.
        /// </summary>
        private async Task DeleteSingleDupFileAsync(DuplicateFileItem item, bool sendToRecycleBin, bool skipConfirm)
        {
            if (!skipConfirm && !sendToRecycleBin)
            {
                var confirm = MessageBox.Show(
                    $"PERMANENTLY DELETE this duplicate copy?\n\n{item.FileName}\nSize: {item.SizeFormatted}\nFolder: {item.DirectoryPath}\n\nThis CANNOT be undone!",
                    "Confirm Instant Permanent Delete",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (confirm != MessageBoxResult.Yes) return;
            }

            var (success, error) = await Task.Run(() => ShellFileHelper.DeleteFile(item.FullPath, sendToRecycleBin));

            if (success)
            {
                // Remove only this specific file and drop groups left with a single copy
                var newCollection = _duplicateItems
                    .Where(x => !ReferenceEquals(x, item))
                    .GroupBy(x => x.GroupId)
                    .Where(g => g.Count() > 1)
                    .SelectMany(g => g)
                    .ToList();

                // Rebinding creates a new collection and view, so grouping is set up again.
                BindDuplicateGrid(newCollection);

                // Recalculate group count and wasted bytes
                _dupGroupCount = newCollection.Select(x => x.GroupId).Distinct().Count();
                // Wasted bytes are one copy's size times the extra copies. For example, three
                // copies of 10,240 bytes give 10,240 × 2 = 20,480. The first item's size is used
                // for the whole group.
                _dupWastedBytes = newCollection.GroupBy(x => x.GroupId)
                    .Sum(g => g.First().SizeBytes * (g.Count() - 1));

                DupStatsLabel.Text = $"{_dupGroupCount:N0} duplicate groups remaining  •  {FormatHelper.FormatBytes(_dupWastedBytes)} wasted";
                // The summary is recomputed against the rebuilt collection, so checked items that
                // were dropped no longer count.
                UpdateDupSelectionSummary();
                RefreshDrives();

                DupStatusText.Text = $"{(sendToRecycleBin ? "Moved to Recycle Bin" : "Permanently deleted")}: {item.FileName} ({item.SizeFormatted} freed).";
            }
            else
            {
                MessageBox.Show($"Could not delete '{item.FileName}': {error}",
                    "Delete Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Batch handlers pass only the sendToRecycleBin flag to DeleteSelectedDuplicatesAsync.
        /// </summary>
        private async void DupRecycleSelected_Click(object sender, RoutedEventArgs e)
        {
            await DeleteSelectedDuplicatesAsync(sendToRecycleBin: true);
        }

        private async void DupPermanentDelete_Click(object sender, RoutedEventArgs e)
        {
            await DeleteSelectedDuplicatesAsync(sendToRecycleBin: false);
        }
    }
}
