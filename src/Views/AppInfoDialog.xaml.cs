/*
 * Fills a window with the fields of one installed app, tints the extra note red for browser cores,
 * and relabels the remove button for web apps. Its buttons open searches or the install folder, or
 * close the window. A caller reads DialogResult and UninstallRequested after it closes to learn
 * whether removal was asked for.
 */
using System.IO;
using System.Windows;
using WinFixCleanPortable.Helpers;
using WinFixCleanPortable.Models;
using WinFixCleanPortable.Services;

namespace WinFixCleanPortable.Views;

/// <summary>
/// Detailed information + Google verification popup shown when the user asks about an app.
/// </summary>
public partial class AppInfoDialog : Window
{
    private readonly InstalledAppItem _app;

    /// <summary>
    /// Set only by Uninstall_Click; it stays false when the window is closed any other way.
    /// </summary>
    public bool UninstallRequested { get; private set; }

    public AppInfoDialog(InstalledAppItem app)
    {
        InitializeComponent();
        _app = app;

        AppNameText.Text = app.DisplayName;
        AppMetaText.Text = app.InfoFooter;
        CategoryText.Text = app.InfoCategory;
        DescriptionText.Text = app.InfoDescription;
        AdviceText.Text = app.InfoAdvice;
        AdviceLabelText.Text = app.InfoAdviceLabel;
        // InfoAdviceColor must be a string the color converter accepts, or the constructor throws.
        AdviceBadge.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(app.InfoAdviceColor));

        // The note border is collapsed in the markup and becomes visible only here.
        if (app.HasExtraNote)
        {
            ExtraNoteText.Text = app.InfoExtraNote;
            ExtraNoteBorder.Visibility = Visibility.Visible;
            // Browser core warnings use a red tint so they cannot be missed.
            if (app.IsBrowserCore)
            {
                ExtraNoteBorder.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2A1010"));
                ExtraNoteBorder.BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#B91C1C"));
                ExtraNoteText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FECACA"));
            }
        }

        // Only the label changes; clicking still runs Uninstall_Click and sets UninstallRequested.
        if (app.IsWebApp)
        {
            UninstallBtn.Content = "🗑 Remove only this web app (" + app.HostBrowserName + " stays)";
        }
    }

    private void GoogleWhatIs_Click(object sender, RoutedEventArgs e)
    {
        FileImpactService.OpenUrlInBrowser(_app.GoogleWhatIsUrl);
    }

    private void GoogleSafe_Click(object sender, RoutedEventArgs e)
    {
        FileImpactService.OpenUrlInBrowser(_app.GoogleSafeUninstallUrl);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // The folder opens only when a recorded path exists on disk; otherwise the user gets an
        // information message.
        if (!string.IsNullOrWhiteSpace(_app.InstallLocation) && Directory.Exists(_app.InstallLocation))
        {
            FormatHelper.OpenFolderInExplorer(_app.InstallLocation);
        }
        else
        {
            MessageBox.Show("Install folder is not recorded for this app.", "Folder Unavailable", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        UninstallRequested = true;
        // Setting DialogResult requires the window to have been opened with ShowDialog.
        DialogResult = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // The Close button is marked IsCancel in the markup, so pressing Escape also runs this
        // handler.
        DialogResult = false;
        Close();
    }
}
