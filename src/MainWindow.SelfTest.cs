/*
 * Runs a scripted self-check of the main window: it selects each navigation page, loads installed
 * apps, verifies descriptions and hover tooltips, logs browser web-app diagnostics, then opens and
 * closes both info dialogs. Every result goes through the local Check helper into the log and a
 * shared failure counter. Only that counter decides the process exit code, and any exception ends
 * the remaining checks as one extra failure.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using WinFixCleanPortable.Helpers;
using WinFixCleanPortable.Models;
using WinFixCleanPortable.Services;
using WinFixCleanPortable.Views;
using System.Windows.Threading;

namespace WinFixCleanPortable;

public partial class MainWindow : Window
{
    /// <summary>
    /// Renders every page once, logs the results, then exits.
    /// </summary>
    private async System.Threading.Tasks.Task RunSelfTestAsync()
    {
        int failures = 0;
        void Check(bool ok, string name)
        {
            AppLogger.LogInfo("SELFTEST " + (ok ? "PASS" : "FAIL") + ": " + name);
            if (!ok) failures++;
        }
        try
        {
            RadioButton[] navButtons = { NavRepair, NavLargeFiles, NavDuplicates, NavFastCopy, NavJunk, NavDriveFix, NavBoot, NavUninstaller };
            foreach (RadioButton navButton in navButtons)
            {
                navButton.IsChecked = true;
                UpdateLayout();
                // Awaiting an empty delegate at Background priority lets pending layout and render
                // work, which has higher priority, finish before the page is logged as rendered.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
                Check(true, $"Page rendered: {navButton.Tag}");
            }

            await LoadInstalledAppsAsync();
            UpdateLayout();
            // This check also guards the later First() calls; on an empty list those throw, and
            // the catch adds a further failure.
            Check(_allInstalledApps.Count > 0, $"Installed apps loaded: {_allInstalledApps.Count}");
            Check(_allInstalledApps.All(a => !string.IsNullOrWhiteSpace(a.InfoDescription)), "Every app has hover info description");

            // Browser detection diagnostics.
            int webAppCount = _allInstalledApps.Count(a => a.IsWebApp);
            int coreCount = _allInstalledApps.Count(a => a.IsBrowserCore);
            AppLogger.LogInfo($"SELFTEST INFO: Browser web apps detected = {webAppCount}, browser cores = {coreCount}");
            foreach (InstalledAppItem webApp in _allInstalledApps.Where(a => a.IsWebApp).Take(10))
            {
                // Take(10) caps the log at ten web apps; the safety validation is called only to
                // log its allowed flag.
                AppLogger.LogInfo($"SELFTEST INFO:   WebApp '{webApp.DisplayName}' host={webApp.HostBrowserName} id={webApp.WebAppId} safeCmd={AppUninstallerService.ValidateUninstallCommandSafety(webApp, webApp.UninstallString).allowed}");
            }
            foreach (InstalledAppItem browserCore in _allInstalledApps.Where(a => a.IsBrowserCore))
            {
                AppLogger.LogInfo($"SELFTEST INFO:   BrowserCore '{browserCore.DisplayName}' dependentWebApps={browserCore.RelatedWebAppCount}");
            }

            // Hover info: verify the popup template renders for sample apps.
            bool bubbleRendered = true;
            foreach (InstalledAppItem sample in _allInstalledApps.Take(25))
            {
                // FindResource throws when the key is missing, so the else branch only covers a
                // resource that is not a FrameworkElement; one bubble instance is reused for every
                // sample.
                if (InstalledAppsGrid.FindResource("AppInfoTip") is FrameworkElement bubble)
                {
                    bubble.DataContext = sample;
                    // Measuring at 460 wide with unlimited height gives the height this app's text
                    // needs; &= below lets one failed sample fail the check while all 25 are still
                    // measured.
                    bubble.Measure(new Size(460, double.PositiveInfinity));
                    bubbleRendered &= bubble.DesiredSize.Height > 20;
                }
                else
                {
                    bubbleRendered = false;
                }
            }
            Check(bubbleRendered, "Hover info popup renders for apps");
            // Scrolling to the first item and updating layout makes the grid generate row 0, since
            // ContainerFromIndex returns null for rows that are not realized.
            InstalledAppsGrid.ScrollIntoView(_allInstalledApps.First());
            InstalledAppsGrid.UpdateLayout();
            Check(InstalledAppsGrid.ItemContainerGenerator.ContainerFromIndex(0) is DataGridRow row
                  && row.ToolTip is System.Windows.FrameworkElement,
                  "Grid row has hover tooltip attached");

            // Info dialogs: show, lay out and close each dialog once for a sample app.
            InstalledAppItem sampleApp = _allInstalledApps.FirstOrDefault(a => a.IsWebApp) ?? _allInstalledApps.First();
            // ShowActivated=false so the selftest pop-up never steals keyboard focus from the process
            // that launched the app.
            var infoDialog = new AppInfoDialog(sampleApp) { Owner = this, ShowActivated = false };
            // Show instead of ShowDialog keeps the self-test from blocking, and UpdateLayout
            // forces a layout pass so construction or layout errors throw here before Close.
            infoDialog.Show();
            infoDialog.UpdateLayout();
            infoDialog.Close();
            Check(true, $"AppInfoDialog rendered for '{sampleApp.DisplayName}'");

            var impactReport = FileImpactService.Analyze(Environment.ProcessPath ?? @"C:\test.iso", 1024);
            var impactDialog = new FileImpactDialog(impactReport) { Owner = this, ShowActivated = false };
            impactDialog.Show();
            impactDialog.UpdateLayout();
            impactDialog.Close();
            Check(true, "FileImpactDialog rendered");
        }
        catch (Exception ex)
        {
            AppLogger.LogError("SELFTEST exception", ex);
            failures++;
        }

        AppLogger.LogInfo("SELFTEST RESULT: " + (failures == 0 ? "ALL PASS" : $"{failures} FAILURE(S)"));
        // Exit code 0 means every check passed and 1 means at least one failed, so a launching
        // script can read the result.
        Application.Current.Shutdown(failures == 0 ? 0 : 1);
    }
}
