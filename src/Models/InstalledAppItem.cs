/*
 * One program from the Uninstall registry views, with the fields ReadHive sets, the browser
 * classification, the Info fields AppKnowledgeService fills, and the texts and search links the
 * list and the info window show. LeftoverItem is one file, folder or registry key a leftover scan
 * found for such a program.
 */
using WinFixCleanPortable.Helpers;

namespace WinFixCleanPortable.Models;

public class InstalledAppItem
{
    public string DisplayName { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string DisplayVersion { get; set; } = string.Empty;
    public string InstallDate { get; set; } = string.Empty;
    public string InstallLocation { get; set; } = string.Empty;
    public string UninstallString { get; set; } = string.Empty;
    public string QuietUninstallString { get; set; } = string.Empty;
    public string RegistryHive { get; set; } = string.Empty;
    public string RegistryKeyPath { get; set; } = string.Empty;
    public string ScopeLabel { get; set; } = string.Empty;
    public string ScopeColor { get; set; } = string.Empty;
    public long EstimatedSizeBytes { get; set; }
    public bool IsWindowsInstaller { get; set; }

    public bool IsWebApp { get; set; }
    public bool IsBrowserCore { get; set; }
    public string HostBrowserName { get; set; } = string.Empty;
    public string WebAppId { get; set; } = string.Empty;
    /// <summary>Web apps of the same host browser; set only on browser cores.</summary>
    public int RelatedWebAppCount { get; set; }

    public string InfoCategory { get; set; } = string.Empty;
    public string InfoDescription { get; set; } = string.Empty;
    public string InfoAdviceLevel { get; set; } = string.Empty;
    public string InfoAdvice { get; set; } = string.Empty;
    public string InfoExtraNote { get; set; } = string.Empty;
    public string InfoAdviceColor { get; set; } = string.Empty;
    public string InfoAdviceLabel { get; set; } = string.Empty;

    public bool HasExtraNote => !string.IsNullOrWhiteSpace(InfoExtraNote);

    /// <summary>Publisher, version, install date, size (when known) and scope on one line.</summary>
    public string InfoFooter =>
        $"{Publisher}  •  Version {DisplayVersion}  •  Installed {InstallDate}" +
        (EstimatedSizeBytes > 0 ? $"  •  {FormatHelper.FormatBytes(EstimatedSizeBytes)}" : string.Empty) +
        $"  •  {ScopeLabel}";

    public string GoogleWhatIsUrl =>
        "https://www.google.com/search?q=" + Uri.EscapeDataString($"what is \"{DisplayName}\" {Publisher} program windows");

    public string GoogleSafeUninstallUrl =>
        "https://www.google.com/search?q=" + Uri.EscapeDataString($"is it safe to uninstall \"{DisplayName}\" windows");
}

public class LeftoverItem : ObservableItem
{
    private bool _isSelected = true;
    private string _status = string.Empty;

    /// <summary>"Folder", "File" or "Registry Key".</summary>
    public string Kind { get; set; } = string.Empty;
    public string BadgeColor { get; set; } = string.Empty;
    public string LocationCategory { get; set; } = string.Empty;
    /// <summary>A file or folder path, or a registry path relative to the hive in RegistryHive.</summary>
    public string TargetPath { get; set; } = string.Empty;
    public string RegistryHive { get; set; } = string.Empty;
    public long SizeBytes { get; set; }

    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    public string Status { get => _status; set => Set(ref _status, value); }
}
