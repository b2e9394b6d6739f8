/*
 * Shows one file's delete-impact analysis: a risk badge in the analysis colour, what the file is,
 * what deleting it does and the recommendation, with two search buttons. The delete buttons set
 * RequestedAction and close with DialogResult true, so the caller runs the delete it names;
 * closing any other way leaves RequestedAction at None.
 */
using System.Windows;
using WinFixCleanPortable.Services;

namespace WinFixCleanPortable.Views;

public enum FileImpactDialogAction
{
    None,
    MoveToRecycleBin,
    DeletePermanently
}

public partial class FileImpactDialog : Window
{
    private readonly FileImpactAnalysis _analysis;

    public FileImpactDialogAction RequestedAction { get; private set; } = FileImpactDialogAction.None;

    public FileImpactDialog(FileImpactAnalysis analysis)
    {
        InitializeComponent();
        _analysis = analysis;

        RiskLevelText.Text = analysis.RiskLevel;
        RiskBadge.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(analysis.RiskBadgeColor));
        RiskTitleText.Text = analysis.RiskTitle;
        FileNameText.Text = analysis.FileName;
        FileMetaText.Text = $"{analysis.Extension}  •  {analysis.SizeFormatted}  •  {analysis.FullPath}";
        WhatIsText.Text = analysis.WhatIsThisFile;
        WhatHappensText.Text = analysis.WhatHappensIfDeleted;
        RecommendationText.Text = analysis.Recommendation;
    }

    private void GoogleWhatIs_Click(object sender, RoutedEventArgs e)
    {
        FileImpactService.OpenUrlInBrowser(_analysis.GoogleWhatIsUrl);
    }

    private void GoogleDeleteImpact_Click(object sender, RoutedEventArgs e)
    {
        FileImpactService.OpenUrlInBrowser(_analysis.GoogleDeleteImpactUrl);
    }

    private void Recycle_Click(object sender, RoutedEventArgs e) => Finish(FileImpactDialogAction.MoveToRecycleBin);

    private void DeletePermanently_Click(object sender, RoutedEventArgs e) => Finish(FileImpactDialogAction.DeletePermanently);

    private void Finish(FileImpactDialogAction action)
    {
        RequestedAction = action;
        // Setting DialogResult requires the window to have been opened with ShowDialog.
        DialogResult = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
