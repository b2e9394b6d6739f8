/*
 * Deletes the duplicate files the user selected and drives a two-phase fast copy or move: analyze
 * into a plan, then execute that plan. The duplicate routine reads `_duplicateItems`, deletes on a
 * background task, and then rebuilds the grid and totals from the items that survived. The copy
 * handlers edit `_copySources` and the destination, and each edit clears `_lastAnalyzedSignature`
 * so the next Start rebuilds the plan. Analyze and Start share `_allCopyPlan` and `_copyCts`: each
 * run creates its own token source and disposes and nulls it in `finally`. Stop cancels through
 * that token, and the policy combo and filter chips re-decide or re-filter the existing plan
 * without re-analyzing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinFixCleanPortable.Helpers;
using WinFixCleanPortable.Models;
using WinFixCleanPortable.Services;

namespace WinFixCleanPortable
{
    public partial class MainWindow : Window
    {
        private async Task DeleteSelectedDuplicatesAsync(bool sendToRecycleBin)
        {
            // Snapshot the checked items so the background loop works on a fixed list, even if the
            // grid's selection changes meanwhile.
            var selected = _duplicateItems.Where(x => x.IsSelected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Please select duplicate copies to delete (or click 'Keep Oldest' / 'Keep Newest' to auto-select safely).", "No Duplicates Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Groups in which every copy is checked. Deleting all of them would leave no copy of
            // that file, so the user must confirm it separately.
            var fullySelectedGroups = _duplicateItems.GroupBy(x => x.GroupId).Where(g => g.All(item => item.IsSelected)).ToList();
            if (fullySelectedGroups.Count > 0)
            {
                var confirmAll = MessageBox.Show(
                    $"SAFETY WARNING: You have selected ALL copies in {fullySelectedGroups.Count} duplicate group(s)!\n" +
                    $"Deleting all copies means NO original copy will remain.\n\n" +
                    $"Click 'No' to cancel and use 'Keep Oldest' instead, or 'Yes' to continue anyway.",
                    "All Copies Selected Warning",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                
                if (confirmAll != MessageBoxResult.Yes) return;
            }

            // The total here counts every selected item, including any that may later fail to
            // delete. The figure actually freed is summed separately in `freed`.
            long bytes = selected.Sum(x => x.SizeBytes);
            string actionWord = sendToRecycleBin ? "move to Recycle Bin" : "PERMANENTLY DELETE";
            var confirm = MessageBox.Show($"Confirm {actionWord} {selected.Count:N0} duplicate file(s) totaling {FormatHelper.FormatBytes(bytes)}?",
                sendToRecycleBin ? "Move Duplicates to Recycle Bin" : "Permanent Delete Duplicates", MessageBoxButton.YesNo, sendToRecycleBin ? MessageBoxImage.Question : MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            int deleted = 0;
            int failed = 0;
            long freed = 0;
            var deletedSet = new HashSet<DuplicateFileItem>();

            DupStatusText.Text = "Removing selected duplicates...";
            // These counters are only written by this single sequential background loop and read
            // after the await completes, so there is no concurrent access to them.
            await Task.Run(() =>
            {
                foreach (var item in selected)
                {
                    // A failed delete only raises `failed`. The item stays out of `deletedSet`, so
                    // it remains in the rebuilt grid.
                    var result = ShellFileHelper.DeleteFile(item.FullPath, sendToRecycleBin);
                    if (result.Success)
                    {
                        deleted++;
                        freed += item.SizeBytes;
                        deletedSet.Add(item);
                    }
                    else failed++;
                }
            });

            var updatedSource = _duplicateItems.Where(x => !deletedSet.Contains(x)).ToList();
            // Groups reduced to one remaining file are no longer duplicates and are dropped from
            // the view. For example, a group of 3 with 2 deleted leaves 1 item, which is hidden.
            var stillGroups = updatedSource.GroupBy(x => x.GroupId).Where(g => g.Count() > 1).ToList();
            var finalView = stillGroups.SelectMany(g => g).ToList();

            BindDuplicateGrid(finalView);

            _dupGroupCount = finalView.Select(x => x.GroupId).Distinct().Count();
            // Wasted space is the first item's size times the extra copies. A group of 3 copies of
            // 10 MB counts 20 MB.
            _dupWastedBytes = finalView.GroupBy(x => x.GroupId).Sum(g => g.First().SizeBytes * (g.Count() - 1));
            DupStatsLabel.Text = $"{_dupGroupCount:N0} duplicate groups remaining  •  {FormatHelper.FormatBytes(_dupWastedBytes)} wasted";
            UpdateDupSelectionSummary();
            // Drive free-space figures are refreshed because files were just removed.
            RefreshDrives();

            string msg = $"Removed {deleted:N0} duplicate file(s) and freed {FormatHelper.FormatBytes(freed)}." + (failed > 0 ? $" ({failed} skipped)" : "");
            DupStatusText.Text = msg;
            MessageBox.Show(msg, "Duplicate Cleanup Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void CopyAddSourceFolder_Click(object sender, RoutedEventArgs e)
        {
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select source folder to copy/move from",
                UseDescriptionForTitle = true
            };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
            {
                // Sources are de-duplicated case-insensitively, so `C:\Data` and `c:\data` are
                // treated as one entry.
                if (!_copySources.Contains(dlg.SelectedPath, StringComparer.OrdinalIgnoreCase))
                {
                    _copySources.Add(dlg.SelectedPath);
                    // Clearing the signature forces the next Start to re-analyze, because the plan
                    // no longer matches the sources.
                    _lastAnalyzedSignature = string.Empty;
                }
            }
        }

        private void CopyAddSourceFiles_Click(object sender, RoutedEventArgs e)
        {
            using var dlg = new System.Windows.Forms.OpenFileDialog
            {
                Title = "Select source file(s) to copy/move",
                Multiselect = true
            };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                foreach (var f in dlg.FileNames)
                {
                    if (!_copySources.Contains(f, StringComparer.OrdinalIgnoreCase))
                    {
                        _copySources.Add(f);
                        _lastAnalyzedSignature = string.Empty;
                    }
                }
            }
        }

        private void CopyRemoveSource_Click(object sender, RoutedEventArgs e)
        {
            if (CopySourcesList.SelectedItem is string s)
            {
                _copySources.Remove(s);
                _lastAnalyzedSignature = string.Empty;
            }
        }

        private void CopyClearSources_Click(object sender, RoutedEventArgs e)
        {
            _copySources.Clear();
            // The plan is cleared along with the sources, and the filter is reapplied so the grid
            // empties at once.
            _allCopyPlan.Clear();
            _lastAnalyzedSignature = string.Empty;
            ApplyCopyFilter();
        }

        private void CopyBrowseDest_Click(object sender, RoutedEventArgs e)
        {
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select destination folder to paste into",
                UseDescriptionForTitle = true
            };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
            {
                CopyDestTextBox.Text = dlg.SelectedPath;
                _lastAnalyzedSignature = string.Empty;
            }
        }

        private FastCopyOptions BuildFastCopyOptions()
        {
            // The default thread count is the processor count kept between 2 and 8: 1 core gives
            // 2, 4 gives 4, and 16 gives 8.
            int threads = Math.Clamp(Environment.ProcessorCount, 2, 8);
            if (CmbCopyThreads.SelectedItem is ComboBoxItem ti)
            {
                // A combo tag overrides the default only when it parses to a positive integer; a
                // missing, zero or non-numeric tag keeps it.
                if (int.TryParse(ti.Tag?.ToString(), out int t) && t > 0) threads = t;
            }

            ConflictPolicy policy = ConflictPolicy.KeepBetterQuality;
            if (CmbCopyPolicy.SelectedItem is ComboBoxItem pi)
            {
                // A null or unrecognized tag falls back to `KeepBetterQuality`, the same value
                // used when nothing is selected.
                policy = pi.Tag?.ToString() switch
                {
                    "ASK" => ConflictPolicy.AskUserToChoose,
                    "LARGER" => ConflictPolicy.KeepLargerSize,
                    "NEWER" => ConflictPolicy.KeepNewerDate,
                    "SKIP" => ConflictPolicy.SkipDuplicatesAndExisting,
                    "OVERWRITE" => ConflictPolicy.OverwriteExisting,
                    "RENAME" => ConflictPolicy.KeepBothRename,
                    _ => ConflictPolicy.KeepBetterQuality
                };
            }

            var modeItem = CmbCopyMode.SelectedItem as ComboBoxItem;
            bool isMove = modeItem?.Tag?.ToString() == "MOVE";

            return new FastCopyOptions
            {
                SourcePaths = _copySources.ToList(),
                DestinationFolder = CopyDestTextBox.Text.Trim(),
                IsMoveMode = isMove,
                PreserveFolderStructure = ChkCopyKeepStructure.IsChecked == true,
                ThreadCount = threads,
                SkipContentDuplicatesByHash = ChkCopyZeroDuplicates.IsChecked == true,
                VerifyAfterCopy = ChkCopyVerify.IsChecked == true,
                Policy = policy
            };
        }

        private string BuildCopySignature(FastCopyOptions o)
        {
            // The signature covers sources (in order), destination, the structure flag and the
            // hash-skip flag. Policy, threads, move mode and verify are not in it, so changing
            // those reuses the existing plan. Toggling "keep structure" turns `S=True` into
            // `S=False` and triggers a fresh analysis.
            return $"{string.Join("|", o.SourcePaths)}=>{o.DestinationFolder}|S={o.PreserveFolderStructure}|D={o.SkipContentDuplicatesByHash}";
        }

        private bool ValidateFastCopyInputs(FastCopyOptions options)
        {
            // Only presence is checked here; whether the paths exist is not tested in this method.
            if (options.SourcePaths.Count == 0)
            {
                MessageBox.Show("Please add at least one source folder or file.", "No Source Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (string.IsNullOrWhiteSpace(options.DestinationFolder))
            {
                MessageBox.Show("Please select a destination folder.", "No Destination Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Analyze and Start are disabled while work runs, so only one operation uses `_copyCts` at
        /// a time; Stop is enabled only then.
        /// </summary>
        private void SetFastCopyBusy(bool busy)
        {
            CopyAnalyzeBtn.IsEnabled = !busy;
            CopyStartBtn.IsEnabled = !busy;
            CopyStopBtn.IsEnabled = busy;
        }

        private async void CopyAnalyze_Click(object sender, RoutedEventArgs e)
        {
            var options = BuildFastCopyOptions();
            if (!ValidateFastCopyInputs(options)) return;
            await RunCopyAnalyzeInternalAsync(options);
        }

        private async Task<bool> RunCopyAnalyzeInternalAsync(FastCopyOptions options)
        {
            // Each run owns a fresh token source. The `finally` block disposes and nulls it, so a
            // later Stop click has nothing to cancel.
            _copyCts = new CancellationTokenSource();
            SetFastCopyBusy(true);
            // The bar starts at 5 so some progress shows before the service reports anything.
            CopyProgressBar.Value = 5;
            CopySpeedText.Text = "Analyzing...";

            // `Progress<T>` created here on the UI thread posts its callbacks back to that thread,
            // so the controls can be set directly.
            var progress = new Progress<FastCopyProgress>(p =>
            {
                CopyStatusText.Text = p.Stage;
                CopyProgressBar.Value = Math.Clamp(p.PercentComplete, 0, 100);
            });

            try
            {
                // The plan and signature are replaced only when the build succeeds; on cancel or
                // error the previous plan and signature stay as they were.
                _allCopyPlan = await _fastCopyService.BuildPlanAsync(options, progress, _copyCts.Token);
                _lastAnalyzedSignature = BuildCopySignature(options);

                int conflicts = _allCopyPlan.Count(x => x.IsConflict);
                int dups = _allCopyPlan.Count(x => x.IsExactContentDuplicate);
                int newItems = _allCopyPlan.Count(x => x.Decision == CopyDecision.CopyNew);

                // Under the Ask policy with conflicts, the grid opens on the conflicts chip so the
                // user sees the rows needing a choice.
                if (conflicts > 0 && options.Policy == ConflictPolicy.AskUserToChoose)
                {
                    _activeCopyChip = "CONFLICTS";
                    HighlightCopyChip("CONFLICTS");
                }
                else
                {
                    _activeCopyChip = "ALL";
                    HighlightCopyChip("ALL");
                }

                ApplyCopyFilter();
                CopyStatusText.Text = $"Analysis ready: {newItems:N0} new  •  {conflicts:N0} quality conflicts  •  {dups:N0} exact duplicates skipped. Review choices or click 'Start Fast Copy'.";
                CopySpeedText.Text = "Ready";
                // The returned flag tells `CopyStart_Click` whether it may continue after an
                // analysis it started itself.
                return true;
            }
            catch (OperationCanceledException)
            {
                CopyStatusText.Text = "Analysis cancelled.";
                CopySpeedText.Text = "Cancelled";
                return false;
            }
            catch (Exception ex)
            {
                CopyStatusText.Text = "Analysis error: " + ex.Message;
                CopySpeedText.Text = "Error";
                return false;
            }
            finally
            {
                SetFastCopyBusy(false);
                _copyCts?.Dispose();
                _copyCts = null;
            }
        }

        private async void CopyStart_Click(object sender, RoutedEventArgs e)
        {
            var options = BuildFastCopyOptions();
            if (!ValidateFastCopyInputs(options)) return;

            string signature = BuildCopySignature(options);
            // The plan is rebuilt when it is empty or was built for different inputs. A matching
            // signature means the user may have adjusted choices in the grid, and those are kept.
            if (_allCopyPlan.Count == 0 || _lastAnalyzedSignature != signature)
            {
                bool analyzed = await RunCopyAnalyzeInternalAsync(options);
                if (!analyzed) return;

                int conflicts = _allCopyPlan.Count(x => x.IsConflict);
                // The first Start with the Ask policy and conflicts stops after analysis. The
                // second click finds a matching signature, skips this block and executes the
                // user's choices.
                if (options.Policy == ConflictPolicy.AskUserToChoose && conflicts > 0)
                {
                    MessageBox.Show($"Found {conflicts:N0} file conflict(s) where the destination has a different version of the same file.\n\n" +
                        "Review the 'Your Choice / Action' column (or use the bulk buttons above), then click 'Start Fast Copy' again to execute your choices!",
                        "Choose Conflict Quality", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }

            // This is reached even after a successful analysis, since the sources may yield no
            // files at all.
            if (_allCopyPlan.Count == 0)
            {
                MessageBox.Show("No files found to copy in the selected source location(s).", "Nothing to Copy", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (options.IsMoveMode)
            {
                var confirmMove = MessageBox.Show(
                    "You selected MOVE (Cut & Paste) mode.\nSource files will be deleted ONLY after verified copy at destination.\n\nContinue?",
                    "Confirm Move Mode",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (confirmMove != MessageBoxResult.Yes) return;
            }

            // If analysis ran above, its token source was already disposed in its `finally`, so a
            // new one is created for the transfer.
            _copyCts = new CancellationTokenSource();
            SetFastCopyBusy(true);
            CopyProgressBar.Value = 0;

            var progress = new Progress<FastCopyProgress>(p =>
            {
                CopyStatusText.Text = p.Stage + "  (" + p.CurrentFile + ")";
                CopyProgressBar.Value = Math.Clamp(p.PercentComplete, 0, 100);
                // Speed arrives as a floating value and is truncated to `long` for byte
                // formatting.
                CopySpeedText.Text = $"Speed: {FormatHelper.FormatBytes((long)p.SpeedBytesPerSec)}/s  •  {FormatHelper.FormatBytes(p.BytesTransferred)} / {FormatHelper.FormatBytes(p.TotalBytesToTransfer)}";
            });

            try
            {
                // The whole plan, including any per-item decisions made in the grid, is executed.
                // The filter is reapplied afterwards so the rows show their updated state.
                var summary = await _fastCopyService.ExecutePlanAsync(_allCopyPlan, options, progress, _copyCts.Token);
                ApplyCopyFilter();
                RefreshDrives();

                // The log line records each summary counter; the dialog below adds
                // kept-destination and byte totals.
                AppLogger.LogInfo($"FastCopy completed: Copied={summary.CopiedNew}, Replaced={summary.ReplacedBetterQuality}, Renamed={summary.RenamedKeptBoth}, DupsSkipped={summary.SkippedDuplicates}, Failed={summary.FailedCount}, Missing={summary.VerifiedMissingCount}.");

                string final = $"Fast {(options.IsMoveMode ? "Move" : "Copy")} Completed in {summary.Elapsed:mm\\:ss\\.f}!\n\n" +
                    $"• Copied (New): {summary.CopiedNew:N0}\n" +
                    $"• Replaced (Better Quality / Chosen): {summary.ReplacedBetterQuality:N0}\n" +
                    $"• Kept Both (Renamed): {summary.RenamedKeptBoth:N0}\n" +
                    $"• Skipped Exact Duplicates: {summary.SkippedDuplicates:N0}\n" +
                    $"• Kept Existing Destination: {summary.SkippedKeptDestination:N0}\n" +
                    $"• Total Data Copied: {FormatHelper.FormatBytes(summary.TotalBytesCopied)}\n" +
                    $"• Failed: {summary.FailedCount:N0}  |  Missing Audit: {summary.VerifiedMissingCount:N0}";

                // "Copied" adds new, replaced and renamed files, since each of these wrote a file
                // to the destination.
                CopyStatusText.Text = $"Done! Copied: {summary.CopiedNew + summary.ReplacedBetterQuality + summary.RenamedKeptBoth:N0}  •  Duplicates skipped: {summary.SkippedDuplicates:N0}  •  Failed: {summary.FailedCount}  •  Missing: {summary.VerifiedMissingCount}";
                // The dialog uses a warning icon when anything failed or the missing audit is
                // non-zero, and an information icon otherwise.
                MessageBox.Show(final, "Smart Fast Copy Complete", MessageBoxButton.OK, summary.FailedCount == 0 && summary.VerifiedMissingCount == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (OperationCanceledException)
            {
                CopyStatusText.Text = "Transfer stopped by user (no half-written temp files left behind).";
                CopySpeedText.Text = "Stopped";
            }
            catch (Exception ex)
            {
                CopyStatusText.Text = "Transfer error: " + ex.Message;
            }
            finally
            {
                SetFastCopyBusy(false);
                _copyCts?.Dispose();
                _copyCts = null;
            }
        }

        private void CopyStop_Click(object sender, RoutedEventArgs e)
        {
            // When nothing is running `_copyCts` is null, so nothing is cancelled, but the status
            // text still changes.
            _copyCts?.Cancel();
            CopyStatusText.Text = "Stopping transfer safely...";
        }

        private void CmbCopyPolicy_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This returns when there is no plan yet or the grid does not exist yet, since the
            // selection can change while the window is still loading.
            if (_allCopyPlan == null || _allCopyPlan.Count == 0 || CopyPlanGrid == null) return;

            var options = BuildFastCopyOptions();
            // Only conflict rows are re-decided under the newly selected policy; new and duplicate
            // rows keep their decisions.
            foreach (var item in _allCopyPlan.Where(x => x.IsConflict))
            {
                SmartFastCopyService.ApplyConflictDecision(item, options.Policy);
            }
            ApplyCopyFilter();
        }

        private void CopyFilterChip_Click(object sender, RoutedEventArgs e)
        {
            // A chip's tag becomes the active filter key, which `ApplyCopyFilter` and
            // `HighlightCopyChip` both read.
            if (sender is Button b && b.Tag is string tag)
            {
                _activeCopyChip = tag;
                HighlightCopyChip(tag);
                ApplyCopyFilter();
            }
        }

        private void HighlightCopyChip(string activeTag)
        {
            // Chips that are null are skipped in the loop below, so a missing chip element does
            // not throw.
            var chips = new[] { CopyChipAll, CopyChipConflicts, CopyChipDuplicates, CopyChipNew, CopyChipFailed };
            var gold = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D4AF37"));
            var black = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#09090B"));
            var subtle = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1B1811"));
            var subtleText = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5E6C4"));

            foreach (var c in chips)
            {
                if (c == null) continue;
                // A chip is highlighted only when its tag text equals the active tag exactly, so
                // the comparison is case-sensitive.
                bool isActive = c.Tag?.ToString() == activeTag;
                c.Background = isActive ? gold : subtle;
                c.Foreground = isActive ? black : subtleText;
            }
        }
    }
}
