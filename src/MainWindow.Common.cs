/*
 * What every page of the main window shares: the services, the collections the grids show, the
 * cancellation sources and first-visit flags, the constructor, page navigation from the left
 * radio buttons, the administrator check and restart, the drive list for the large-file scan,
 * and the repair page's busy state, console log and findings table. Under --selftest the window
 * starts the self-check once it has loaded.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using WinFixCleanPortable.Helpers;
using WinFixCleanPortable.Models;
using WinFixCleanPortable.Services;

namespace WinFixCleanPortable;

public partial class MainWindow : Window
{
    private readonly WindowsRepairService _repairService = new();
    private readonly LargeArchiveScannerService _largeScanner = new();
    private readonly DuplicateFinderService _dupService = new();
    private readonly SmartFastCopyService _fastCopyService = new();
    private readonly JunkCleanerService _junkService = new();
    private readonly DriveRepairService _driveService = new();
    private readonly BootManagerService _bootService = new();
    private readonly AppUninstallerService _uninstallerService = new();

    private readonly ObservableCollection<DriveItem> _drives = new();
    private readonly ObservableCollection<MissingFileItem> _missingFiles = new();
    private readonly List<string> _largeCustomFolders = new();
    private List<ScannedFileItem> _allLargeResults = new();
    private List<ScannedFileItem> _visibleLargeResults = new();
    private string _activeLargeChip = "ALL";
    private readonly ObservableCollection<string> _dupFolders = new();
    private ObservableCollection<DuplicateFileItem> _duplicateItems = new();
    private int _dupGroupCount;
    private long _dupWastedBytes;
    private readonly ObservableCollection<string> _copySources = new();
    private List<CopyPlanItem> _allCopyPlan = new();
    private string _activeCopyChip = "ALL";
    private string _lastAnalyzedSignature = string.Empty;
    private readonly List<JunkCategoryItem> _junkCategories;
    private List<DriveRow> _driveRows = new();
    private List<BootEntryItem> _bootEntries = new();
    private List<EfiFolderItem> _efiFolders = new();
    private List<InstalledAppItem> _allInstalledApps = new();
    private readonly ObservableCollection<LeftoverItem> _leftoverItems = new();
    private InstalledAppItem? _lastScannedLeftoverApp;

    private CancellationTokenSource? _repairCts;
    private CancellationTokenSource? _largeCts;
    private CancellationTokenSource? _dupCts;
    private CancellationTokenSource? _copyCts;

    private bool _appsLoadedOnce;
    private bool _drivesScannedOnce;
    private bool _bootScannedOnce;

    public MainWindow()
    {
        InitializeComponent();
        _junkCategories = _junkService.BuildDefaultCategories();

        DriveCheckList.ItemsSource = _drives;
        MissingFilesGrid.ItemsSource = _missingFiles;
        DupFoldersList.ItemsSource = _dupFolders;
        CopySourcesList.ItemsSource = _copySources;
        JunkGrid.ItemsSource = _junkCategories;
        LeftoversGrid.ItemsSource = _leftoverItems;

        bool isAdmin = FormatHelper.IsRunningAsAdministrator();
        AdminStatusText.Text = isAdmin ? "Running as Administrator" : "Standard user — repair, drive and boot tools need admin";
        RestartAdminBtn.Visibility = isAdmin ? Visibility.Collapsed : Visibility.Visible;

        RefreshDrives();
        NavRepair.IsChecked = true;

        Loaded += async (_, _) =>
        {
            if (App.IsSelfTest) await RunSelfTestAsync();
        };
    }

    /// <summary>
    /// Shows the page named "Page" + the button's Tag and hides the others. The first visit of
    /// the uninstaller loads the app list; drives and boot entries are read on the first visit
    /// only when already elevated, so no prompt appears just from browsing.
    /// </summary>
    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton { Tag: string page }) return;
        foreach (var p in new FrameworkElement[] { PageRepair, PageLargeFiles, PageDuplicates, PageFastCopy, PageJunk, PageDriveFix, PageBoot, PageUninstaller })
            p.Visibility = p.Name == "Page" + page ? Visibility.Visible : Visibility.Collapsed;

        bool isAdmin = FormatHelper.IsRunningAsAdministrator();
        if (page == "Uninstaller" && !_appsLoadedOnce) _ = LoadInstalledAppsAsync();
        else if (page == "DriveFix" && !_drivesScannedOnce && isAdmin) _ = ScanDrivesAsync();
        else if (page == "Boot" && !_bootScannedOnce && isAdmin) _ = ScanBootAsync();
    }

    /// <summary>
    /// True when elevated. Otherwise explains that the feature needs admin rights and offers to
    /// restart elevated; the caller stops either way.
    /// </summary>
    private bool EnsureAdminOrPrompt(string feature)
    {
        if (FormatHelper.IsRunningAsAdministrator()) return true;
        if (MessageBox.Show($"'{feature}' needs Administrator rights.\n\nRestart the app as Administrator now?",
                "Administrator Required", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            RestartAsAdmin();
        }
        return false;
    }

    private void RestartAdmin_Click(object sender, RoutedEventArgs e) => RestartAsAdmin();

    /// <summary>
    /// Starts this program again through the elevation prompt and closes this instance. Declining
    /// the prompt keeps this window open.
    /// </summary>
    private void RestartAsAdmin()
    {
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath ?? string.Empty) { UseShellExecute = true, Verb = "runas" });
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            AppLogger.LogWarn("Restart as Administrator did not happen: " + ex.Message);
        }
    }

    /// <summary>
    /// Re-reads the ready fixed and removable drives with their free space, keeping the check
    /// marks of drives that are still there.
    /// </summary>
    private void RefreshDrives()
    {
        var selected = _drives.Where(d => d.IsSelected).Select(d => d.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _drives.Clear();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (!d.IsReady || (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable)) continue;
                _drives.Add(new DriveItem { Name = d.Name, FreeBytes = d.AvailableFreeSpace, TotalBytes = d.TotalSize, IsSelected = selected.Contains(d.Name) });
            }
            catch { }
        }
    }

    private void SetRepairBusy(bool busy, string status)
    {
        RepairStatusText.Text = status;
        RepairProgressBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        RepairProgressBar.IsIndeterminate = busy;
        RepairActionsPanel.IsEnabled = !busy;
        RepairStopBtn.IsEnabled = busy;
    }

    /// <summary>
    /// Same thread handling as DriveLog: tool output arrives on worker threads.
    /// </summary>
    private void AppendRepairLog(string line)
    {
        Dispatcher.Invoke(new Action(() =>
        {
            RepairLogBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}");
            RepairLogBox.ScrollToEnd();
        }));
    }

    private void PopulateMissingFilesTable(List<MissingFileItem> findings, string title)
    {
        _missingFiles.Clear();
        foreach (var f in findings) _missingFiles.Add(f);
        MissingFilesHeader.Text = findings.Count == 0 ? $"{title} — no problem files found" : $"{title} — {findings.Count} file(s)";
    }
}
