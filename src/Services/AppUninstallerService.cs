/*
 * Reads installed programs from three Uninstall registry views. It runs an entry's own uninstaller
 * behind a gate that refuses commands able to remove a whole host browser, then finds and deletes
 * what the program left behind. GetInstalledAppsAsync builds InstalledAppItem records through
 * ReadHive and ClassifyBrowserEntry. RunStandardUninstallerAsync, ScanLeftoversAsync and
 * CleanLeftoversAsync then take those records in turn, the last deleting only the LeftoverItem
 * candidates still selected. Every candidate folder passes IsSafeAppDirectoryToRemove when found
 * and again just before deletion, and all name matching compares against the token set from
 * BuildSafeAppNameTokens. Registry candidates carry a hive tag that ParseHiveTag maps back to a
 * hive and view at delete time.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using WinFixCleanPortable.Helpers;
using WinFixCleanPortable.Models;

namespace WinFixCleanPortable.Services;
using System.Text.RegularExpressions;

/// <summary>
/// Service dedicated to discovering installed applications from the Windows Registry,
/// executing their native uninstallers, and rigorous scanning/cleanup of leftover files and registry keys.
/// </summary>
public class AppUninstallerService
{
    /// <summary>
    /// Opened relative to each hive's base key and joined with each subkey name to form
    /// RegistryKeyPath; DeleteRegistryKeySafe refuses to delete exactly this path.
    /// </summary>
    private const string UninstallSubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    // Tightly-controlled list of names that must NEVER be removed. These are system roots,
    // shared vendor folders, and the host browsers used by Chrome/Edge web apps.
    private static readonly HashSet<string> ProtectedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "microsoft","windows","windowsapps","system32","syswow64","program files","program files (x86)",
        "programdata","common files","users","appdata","roaming","local","locallow","temp","desktop",
        "documents","downloads","pictures","videos","google","apple","intel","amd","nvidia","adobe","oracle",
        "dotnet","packages","drivers","fonts","logs","cache","config","public","default","all users",
        "start menu","programs","startup","application data","windows defender","edge","application",
        "app","apps","bin","setup","installer","install","update","updater","data","files","common","shared",
        "runtime","tools","client","launcher","service","services","plugins","x64","x86","current","latest",
        "user data","chrome apps","edge apps","chrome","chromium","bravesoftware","brave","vivaldi",
        "opera software","mozilla","firefox","edgeupdate","edgewebview","googleupdate"
    };

    /// <summary>
    /// Paths that must NEVER be offered for deletion - they belong to the host browsers themselves.
    /// </summary>
    private static readonly string[] BrowserProtectedPathFragments = new[]
    {
        @"\google\chrome\", @"\google\update\", @"\chromium\",
        @"\microsoft\edge\", @"\microsoft\edgeupdate\", @"\microsoft\edgewebview\", @"\microsoft\edgecore\",
        @"\bravesoftware\", @"\vivaldi\", @"\opera software\", @"\mozilla firefox\", @"\mozilla\firefox\"
    };

    /// <summary>
    /// Captures the 16 to 64 letters or digits after --uninstall-app-id=, ignoring case. A match in
    /// an uninstall string is what marks an entry as a web app, and the safety gate requires the
    /// same match again before running it.
    /// </summary>
    private static readonly Regex WebAppIdRegex = new(
        @"--uninstall-app-id=([a-z0-9]{16,64})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Anchored at the start of a display name: a known browser name, an optional Opera suffix,
    /// then whitespace, the end of the text or an opening parenthesis. So "Brave" and "Opera GX
    /// (x64)" match, while "Bravely Default" does not, because a letter follows the browser name.
    /// </summary>
    private static readonly Regex BrowserCoreNameRegex = new(
        @"^(Google Chrome|Microsoft Edge|Brave|Vivaldi|Opera( Stable| GX| Browser)?|Mozilla Firefox|Chromium)(\s|$|\()",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Classifies a browser web app ("APP" carrier) vs. a browser core, per entry.</summary>
    public static (bool isWebApp, bool isBrowserCore, string hostBrowser, string webAppId)
        ClassifyBrowserEntry(string displayName, string uninstallString)
    {
        // A web-app id in the uninstall string wins over any name test, so such an entry is never
        // also flagged as a core. Null inputs become empty strings so the regexes and Contains
        // calls can run; with both empty the result is (false, false, "", "").
        displayName ??= string.Empty;
        uninstallString ??= string.Empty;
        var idMatch = WebAppIdRegex.Match(uninstallString);
        if (idMatch.Success)
            return (true, false, DetectBrowserFromCommand(uninstallString), idMatch.Groups[1].Value);

        // A core needs the name pattern and none of WebView, Update or Remote Desktop anywhere in
        // the name. "Microsoft Edge WebView2 Runtime" passes the pattern but is rejected here, so
        // runtimes and updaters are not treated as the browser itself.
        var isCore = BrowserCoreNameRegex.IsMatch(displayName.Trim())
                     && !displayName.Contains("WebView", StringComparison.OrdinalIgnoreCase)
                     && !displayName.Contains("Update", StringComparison.OrdinalIgnoreCase)
                     && !displayName.Contains("Remote Desktop", StringComparison.OrdinalIgnoreCase);
        // Only a core gets a host browser name here. A plain program returns empty strings for
        // both host and id, which leaves its scope label to the installer or hive tests in
        // ReadHive.
        return (false, isCore, isCore ? NormalizeBrowserName(displayName) : string.Empty, string.Empty);
    }

    /// <summary>
    /// Substrings are tested in a fixed order and the first hit wins. A command holding both
    /// "chromium" and "chrome" yields Chromium, and one holding "msedge" yields Edge before any
    /// other test. An unrecognized command gets "Web Browser", which equals no normalized core
    /// name, so such a web app counts toward no core's RelatedWebAppCount.
    /// </summary>
    private static string DetectBrowserFromCommand(string cmd)
    {
        var c = cmd.ToLowerInvariant();
        if (c.Contains("msedge")) return "Microsoft Edge";
        if (c.Contains("brave")) return "Brave";
        if (c.Contains("vivaldi")) return "Vivaldi";
        if (c.Contains("opera")) return "Opera";
        if (c.Contains("chromium")) return "Chromium";
        if (c.Contains("chrome")) return "Google Chrome";
        return "Web Browser";
    }

    /// <summary>
    /// Maps a core's display name to the same fixed strings DetectBrowserFromCommand returns. That
    /// lets GetInstalledAppsAsync pair cores with web apps by plain equality; "Opera GX" becomes
    /// "Opera". Any other name is returned unchanged.
    /// </summary>
    private static string NormalizeBrowserName(string displayName)
    {
        var n = displayName.ToLowerInvariant();
        if (n.StartsWith("google chrome")) return "Google Chrome";
        if (n.StartsWith("microsoft edge")) return "Microsoft Edge";
        if (n.StartsWith("brave")) return "Brave";
        if (n.StartsWith("vivaldi")) return "Vivaldi";
        if (n.StartsWith("opera")) return "Opera";
        if (n.StartsWith("mozilla firefox")) return "Mozilla Firefox";
        if (n.StartsWith("chromium")) return "Chromium";
        return displayName;
    }

    /// <summary>
    /// Safety gate applied before ANY uninstaller command is executed. Blocks unsilent or
    /// whole-browser commands that a "Web App" uninstall could otherwise trigger.
    /// Returns (allowed, reason-if-blocked).
    /// </summary>
    public static (bool allowed, string reason) ValidateUninstallCommandSafety(InstalledAppItem app, string cmd)
    {
        // Applies to every app, not only web apps: an empty or whitespace command is refused
        // before any other test.
        if (string.IsNullOrWhiteSpace(cmd))
            return (false, "No uninstall command found for this application.");

        // Ordinary programs get no further test, so any non-empty command is allowed for them.
        if (app.IsWebApp)
        {
            // The bare --uninstall test needs whitespace, the end of text or a quote right after
            // the flag, so the --uninstall-app-id= flag never trips it. A command carrying
            // setup.exe, a bare --uninstall or --force-uninstall is refused even when it also
            // carries an app id.
            var hasAppId = WebAppIdRegex.IsMatch(cmd);
            var startsBrowserInstaller =
                cmd.Contains("setup.exe", StringComparison.OrdinalIgnoreCase) ||
                Regex.IsMatch(cmd, @"--uninstall(\s|$|"")", RegexOptions.IgnoreCase) ||
                cmd.Contains("--force-uninstall", StringComparison.OrdinalIgnoreCase);

            // Both conditions must be clear for the command to pass: a missing id alone blocks,
            // and so does any installer marker alone. The reason text names the host browser and
            // the web app so the user sees what was prevented.
            if (!hasAppId || startsBrowserInstaller)
                return (false, $"Blocked for safety: this command could remove the whole {app.HostBrowserName} browser instead of only the '{app.DisplayName}' web app.");
        }

        return (true, string.Empty);
    }

    /// <summary>
    /// Scans all 3 main Registry Hives asynchronously to gather every installed application on the system.
    /// </summary>
    public async Task<List<InstalledAppItem>> GetInstalledAppsAsync(bool includeSystemComponents = false)
    {
        // Runs the registry walk on a thread-pool thread so the caller's thread is not held by
        // registry reads. The list and dedup set are shared by the three ReadHive calls. Because
        // the hive tag is part of the dedup key, only repeats within one view are dropped, and the
        // same program registered in two views appears twice.
        return await Task.Run(() =>
        {
            var list = new List<InstalledAppItem>();
            var dedup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1. Scan HKEY_LOCAL_MACHINE (64-bit view) - System-wide 64-bit programs
            ReadHive(RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM64",
                "System (64-bit)", "#B8860B", includeSystemComponents, list, dedup);

            // 2. Scan HKEY_LOCAL_MACHINE (32-bit view / WOW6432Node) - System-wide 32-bit programs
            ReadHive(RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM32",
                "System (32-bit)", "#8B6914", includeSystemComponents, list, dedup);

            // 3. Scan HKEY_CURRENT_USER (64-bit view) - User-specific programs
            ReadHive(RegistryHive.CurrentUser, RegistryView.Registry64, "HKCU",
                "User App", "#15803D", includeSystemComponents, list, dedup);

            // Link browser "Web Apps" to the browser core they are installed alongside.
            foreach (var core in list.Where(a => a.IsBrowserCore))
                core.RelatedWebAppCount = list.Count(w => w.IsWebApp && w.HostBrowserName == core.HostBrowserName);

            // Enrich each entry via the knowledge service.
            foreach (var item in list)
                AppKnowledgeService.Enrich(item);

            // By this point every core carries the number of web apps whose host name equals its
            // own; two web apps detected as Microsoft Edge give the Edge core a count of 2. The
            // case-insensitive name sort makes the final order independent of hive order.
            return list.OrderBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        });
    }

    /// <summary>
    /// Appends one InstalledAppItem per usable subkey of the Uninstall key in the given hive and
    /// view, writing into the caller's list and dedup set. The outer catch ends this view quietly
    /// if the base or Uninstall key can't be opened. The inner catch drops only the subkey that
    /// throws, so one malformed entry never stops the scan.
    /// </summary>
    private static void ReadHive(RegistryHive hive, RegistryView view, string hiveTag, string scopeLabel,
        string scopeColor, bool includeSystemComponents, List<InstalledAppItem> output, HashSet<string> dedup)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            // Opened read-only; a view with no Uninstall key contributes nothing.
            using var uninstallKey = baseKey.OpenSubKey(UninstallSubKey, false);
            if (uninstallKey == null) return;

            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                try
                {
                    using var appKey = uninstallKey.OpenSubKey(subKeyName, false);
                    if (appKey == null) continue;

                    // Entries without a display name are skipped. A missing value and a non-string
                    // value both become empty through the as cast.
                    var displayName = (appKey.GetValue("DisplayName") as string ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(displayName)) continue;

                    // Convert.ToInt32 accepts a DWORD or a numeric string; other text throws, and
                    // the inner catch skips the entry. Entries with SystemComponent 1, any
                    // ParentKeyName, or a Security Update or Update Rollup ReleaseType are hidden
                    // unless includeSystemComponents is set.
                    var systemCompVal = Convert.ToInt32(appKey.GetValue("SystemComponent") ?? 0);
                    var parentKey = appKey.GetValue("ParentKeyName") as string ?? string.Empty;
                    var releaseType = appKey.GetValue("ReleaseType") as string ?? string.Empty;

                    // Filter system components, updates, hotfixes unless required
                    if (!includeSystemComponents &&
                        (systemCompVal == 1 || !string.IsNullOrEmpty(parentKey) ||
                         releaseType.Equals("Security Update", StringComparison.OrdinalIgnoreCase) ||
                         releaseType.Equals("Update Rollup", StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    // Both strings are kept on the item; RunStandardUninstallerAsync decides later
                    // which one runs.
                    var uninstallString = (appKey.GetValue("UninstallString") as string ?? string.Empty).Trim();
                    var quietString = (appKey.GetValue("QuietUninstallString") as string ?? string.Empty).Trim();

                    // Must have at least one way to uninstall, otherwise it can't be uninstalled via this utility.
                    if (string.IsNullOrWhiteSpace(uninstallString) && string.IsNullOrWhiteSpace(quietString))
                        continue;

                    var version = (appKey.GetValue("DisplayVersion") as string ?? string.Empty).Trim();
                    var publisher = (appKey.GetValue("Publisher") as string ?? string.Empty).Trim();
                    // Surrounding quotes are stripped so the value works as a bare path for
                    // Directory.Exists and Path.GetFullPath during the leftover scan.
                    var installLocation = (appKey.GetValue("InstallLocation") as string ?? string.Empty).Trim().Trim('"');
                    var rawDate = (appKey.GetValue("InstallDate") as string ?? string.Empty).Trim();
                    // Becomes a dash unless the raw value is a valid eight-digit year-month-day
                    // string.
                    var formattedDate = FormatInstallDate(rawDate);

                    long sizeBytes = 0;
                    var sizeVal = appKey.GetValue("EstimatedSize");
                    // A value that doesn't parse as a positive whole number leaves the size at
                    // zero. A value of 2048 becomes 2048 * 1024 = 2,097,152 bytes, multiplied as
                    // long so large sizes don't overflow int.
                    if (sizeVal != null && long.TryParse(sizeVal.ToString(), out long sizeKb) && sizeKb > 0)
                    {
                        // EstimatedSize in registry is in KB
                        sizeBytes = sizeKb * 1024L;
                    }

                    // Either a WindowsInstaller value of 1 or msiexec anywhere in the uninstall
                    // string is enough to mark the entry as an installer package.
                    var isMsi = Convert.ToInt32(appKey.GetValue("WindowsInstaller") ?? 0) == 1 ||
                                uninstallString.Contains("msiexec", StringComparison.OrdinalIgnoreCase);

                    // Deduplicate entries by name, version and hive view
                    var dedupKey = $"{displayName}|{version}|{hiveTag}";
                    // HashSet.Add returns false for a key already present. A second
                    // "Foo|1.0|HKLM64" in the same view is therefore dropped, while
                    // "Foo|1.0|HKLM32" has a different key and is kept.
                    if (!dedup.Add(dedupKey)) continue;

                    // Classification reads only the normal uninstall string, never the quiet one;
                    // RunStandardUninstallerAsync relies on this for web apps.
                    var (isWebApp, isBrowserCore, hostBrowser, webAppId) = ClassifyBrowserEntry(displayName, uninstallString);

                    // Pick a precise scope label: a Chrome/Edge "Web App" is surfaced distinctly.
                    var scope = isWebApp ? ShortBrowser(hostBrowser) + " Web App"
                              : isBrowserCore ? "Browser"
                              : isMsi ? "MSI Package"
                              : scopeLabel;
                    // Precedence is web app, then browser core, then installer package, then the
                    // hive's own label, for both the scope text and its badge color. A core
                    // registered through msiexec is therefore still labeled Browser.
                    var scopeBadgeColor = isWebApp ? "#0E7490" : isBrowserCore ? "#B91C1C" : isMsi ? "#7C3AED" : scopeColor;

                    // RegistryHive and RegistryKeyPath together let
                    // AddOrphanUninstallEntryIfPresent find this exact key again through
                    // ParseHiveTag. Empty publisher and version values are replaced with display
                    // placeholders here.
                    output.Add(new InstalledAppItem
                    {
                        DisplayName = displayName,
                        Publisher = string.IsNullOrWhiteSpace(publisher) ? "Unknown Publisher" : publisher,
                        DisplayVersion = string.IsNullOrWhiteSpace(version) ? "—" : version,
                        InstallDate = formattedDate,
                        InstallLocation = installLocation,
                        UninstallString = uninstallString,
                        QuietUninstallString = quietString,
                        RegistryHive = hiveTag,
                        RegistryKeyPath = $"{UninstallSubKey}\\{subKeyName}",
                        ScopeLabel = scope,
                        ScopeColor = scopeBadgeColor,
                        EstimatedSizeBytes = sizeBytes,
                        IsWindowsInstaller = isMsi,
                        IsWebApp = isWebApp,
                        IsBrowserCore = isBrowserCore,
                        HostBrowserName = hostBrowser,
                        WebAppId = webAppId
                    });
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Shortens the two long host names DetectBrowserFromCommand can return; others pass through,
    /// so a Brave web app is labeled "Brave Web App".
    /// </summary>
    private static string ShortBrowser(string browser) => browser switch
    {
        "Google Chrome" => "Chrome",
        "Microsoft Edge" => "Edge",
        _ => browser
    };

    /// <summary>
    /// Executes the native vendor uninstaller.
    /// </summary>
    public async Task<(bool started, int exitCode, string message)> RunStandardUninstallerAsync(InstalledAppItem app, bool preferQuiet = false)
    {
        // Prefer quiet uninstall string for faster non-interactive operation if requested
        var cmd = preferQuiet && !string.IsNullOrWhiteSpace(app.QuietUninstallString)
            ? app.QuietUninstallString
            : (!string.IsNullOrWhiteSpace(app.UninstallString) ? app.UninstallString : app.QuietUninstallString);

        // Safety Gate: Web Apps always use their registered uninstall string, which is then
        // validated so that only the single web app - never the host browser - is removed.
        if (app.IsWebApp)
        {
            // For web apps the choice above is discarded. Only the normal uninstall string is
            // used, even when preferQuiet is set and a quiet string exists, so the command checked
            // is the one where the app id was found at scan time.
            cmd = app.UninstallString;
        }

        // For other apps, cmd is the quiet string when preferQuiet is set and one exists.
        // Otherwise it is the normal string, falling back to the quiet one when the normal string
        // is empty. Nothing is launched unless the gate allows it.
        var (commandAllowed, message) = ValidateUninstallCommandSafety(app, cmd);

        if (!commandAllowed)
        {
            // The full blocked command is logged. A started value of false with exit code -1 tells
            // the caller nothing ran.
            AppLogger.LogWarn($"Uninstall blocked for '{app.DisplayName}': {message} | cmd={cmd}");

            return (false, -1, message);
        }

        // Ensure MSI commands include proper flags if needed
        if (cmd.Contains("msiexec", StringComparison.OrdinalIgnoreCase))
        {
            // If it's a MsiExec install command /I {GUID}, change to /X {GUID}
            cmd = Regex.Replace(cmd, @"(?i)(/I|-I)\s*\{", "/X {");
            // The regex before this turns "/I{GUID}" or "-I {GUID}" into "/X {GUID}", so a
            // registered install command runs as a removal. With preferQuiet, " /qb" is appended
            // only when no "/q" appears anywhere, ignoring case; "MsiExec.exe /X{ABC}" becomes
            // "MsiExec.exe /X{ABC} /qb", while a command already holding /QN is left alone.
            if (preferQuiet && !cmd.Contains("/q", StringComparison.OrdinalIgnoreCase))
            {
                cmd += " /qb"; // Basic UI mode if not fully quiet
            }
        }

        // Split executable and arguments
        var (exePath, args) = SplitCommandLine(cmd);
        if (string.IsNullOrWhiteSpace(exePath))
        {
            return (false, -1, "Could not parse uninstall command: " + cmd);
        }

        try
        {
            AppLogger.LogInfo($"Launching uninstaller for '{app.DisplayName}': {exePath} {args}");
            // Shell execution is what lets an elevation prompt appear for uninstallers that
            // require it. It also means the output streams can't be redirected, so nothing is
            // captured from the child.
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = args,
                UseShellExecute = true // Allows UAC prompt UI to surface if needed
            };

            using var proc = Process.Start(psi);
            // Process.Start can return null when no new process is created, which is reported as
            // not started.
            if (proc == null) return (false, -1, "Uninstaller process did not start.");

            // Waits for whichever comes first, the exit or eight seconds. HasExited is read
            // afterwards, so a still-running process yields success with exit code 0. Disposing
            // proc does not stop the process, so it keeps running after this method returns.
            if (app.IsWebApp)
            {
                // The host browser hands off to its own hidden uninstaller UI which can hang
                // for long periods without user interaction. Do NOT block the app's progress
                // bar - report success after a short wait.
                _ = await Task.WhenAny(proc.WaitForExitAsync(), Task.Delay(8000));
                AppLogger.LogInfo($"Web app removal requested for '{app.DisplayName}' via {app.HostBrowserName}.");
                return (true, proc.HasExited ? proc.ExitCode : 0,
                    $"{app.HostBrowserName} received the request to remove only '{app.DisplayName}'.");
            }

            // Ordinary uninstallers are awaited with no time limit, so the task completes only
            // when the uninstaller exits. Its exit code is passed back uninterpreted, and started
            // is true even for a non-zero code.
            await proc.WaitForExitAsync();
            AppLogger.LogInfo($"Uninstaller exited for '{app.DisplayName}' with ExitCode={proc.ExitCode}.");
            return (true, proc.ExitCode, $"Uninstaller finished (Exit Code: {proc.ExitCode}).");
        }
        catch (Exception ex)
        {
            // Launch failures, such as a missing executable or a declined elevation prompt, are
            // logged and returned as not started with the exception message.
            AppLogger.LogError($"Uninstaller launch failed for '{app.DisplayName}'", ex);
            return (false, -1, "Failed to run uninstaller: " + ex.Message);
        }
    }

    /// <summary>
    /// Professional scanning of leftover directories and registry keys specific to the selected application.
    /// </summary>
    public async Task<List<LeftoverItem>> ScanLeftoversAsync(InstalledAppItem app, CancellationToken ct = default)
    {
        // Runs on the thread pool with the token also given to Task.Run. A cancellation mid-scan
        // throws OperationCanceledException from the returned task instead of returning partial
        // results. seenPaths is shared by every step below, so a path found twice is listed once,
        // under the category of the step that found it first.
        return await Task.Run(() =>
        {
            var results = new List<LeftoverItem>();
            // Registry entries are keyed with their hive tag, so the same vendor string in a different
            // hive (e.g. HKCU\Software\..\Google) is NOT wrongly shadowed by the HKLM entry.
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Web apps take a narrower path: only shortcuts whose name equals the display name,
            // plus the app's own Uninstall key. No folders and no Software keys are scanned for
            // them.
            if (app.IsWebApp)
            {
                // Chrome/Edge "Web Apps" live inside the host browser UserData folder.
                // Scanning for vendor folders would wrongly flag the whole browser, so we
                // limit cleanup to the shortcuts Chrome/Edge create for the web app itself.
                ScanWebAppShortcutsOnly(app, results, seenPaths, ct);
                AddOrphanUninstallEntryIfPresent(app, results, seenPaths);
                return results;
            }

            // All folder, shortcut and Software-key matching below compares against this one set.
            // An app whose names are all short or protected gets no usable tokens, leaving only
            // the registered install folder and the Uninstall entry as possible results.
            var safeTokens = BuildSafeAppNameTokens(app);

            // 1. Scan Installation Folder directly if registered (with strict path validation)
            if (!string.IsNullOrWhiteSpace(app.InstallLocation) && Directory.Exists(app.InstallLocation) &&
                IsSafeAppDirectoryToRemove(app.InstallLocation))
            {
                // The registered install folder is offered by location alone, without token
                // matching, once it exists and passes the guard. Folder steps record the full path
                // without a trailing backslash, so a later search-root hit on the same folder is
                // skipped.
                var normalized = Path.GetFullPath(app.InstallLocation).TrimEnd('\\');
                if (seenPaths.Add(normalized))
                {
                    results.Add(new LeftoverItem
                    {
                        Kind = "Folder",
                        BadgeColor = "#F59E0B",
                        LocationCategory = "Install Folder",
                        TargetPath = normalized,
                        SizeBytes = ComputeFolderSizeSafe(normalized, ct)
                    });
                }
            }

            // 2. Scan Core Data Directories (AppData, ProgramData, Program Files)
            var appDataRoaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var appDataLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            // Only the immediate children of each root are examined. A deeper folder is reached
            // only through the publisher branch below or as the registered install folder.
            var searchRoots = new[]
            {
                (appDataRoaming, "AppData (Roaming)"),
                (appDataLocal, "AppData (Local)"),
                (programData, "ProgramData"),
                (programFiles, "Program Files"),
                (programFilesX86, "Program Files (x86)")
            };

            // An empty registry publisher reached this point as "Unknown Publisher", which
            // normalizes to "unknownpublisher" and only matches a folder or key of that exact
            // normalized name.
            var safePublisher = NormalizeToken(app.Publisher);

            foreach (var (rootPath, categoryLabel) in searchRoots)
            {
                // Cancellation is checked once per root and once per child folder, so a stop
                // request is noticed between folders, and also inside ComputeFolderSizeSafe.
                ct.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath)) continue;

                foreach (var dir in SafeGetDirectories(rootPath))
                {
                    ct.ThrowIfCancellationRequested();
                    var folderName = Path.GetFileName(dir);
                    if (string.IsNullOrWhiteSpace(folderName)) continue;

                    // Match on the folder itself (must contain the app's distinct name, not match a whole company)
                    var candidate = MatchesAppToken(folderName, safeTokens);
                    // A folder qualifies only when its normalized name equals a token exactly. For
                    // the token "foobar", a folder "Foo Bar" qualifies but "Foo Bar Helper" does
                    // not.
                    if (candidate && IsSafeAppDirectoryToRemove(dir))
                    {
                        var normalized = Path.GetFullPath(dir).TrimEnd('\\');
                        if (seenPaths.Add(normalized))
                        {
                            results.Add(new LeftoverItem
                            {
                                Kind = "Folder",
                                BadgeColor = "#F59E0B",
                                LocationCategory = categoryLabel,
                                TargetPath = normalized,
                                SizeBytes = ComputeFolderSizeSafe(normalized, ct)
                            });
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(safePublisher) &&
                             NormalizeToken(folderName).Equals(safePublisher, StringComparison.OrdinalIgnoreCase))
                    {
                        // The folder IS the vendor root (e.g. "...\Google"). Enumerate its sub-folders
                        // and apply the same strict token matching so we never wipe the whole vendor
                        // directory or sibling apps (e.g. Chrome's "User Data").
                        foreach (var sub in SafeGetDirectories(dir))
                        {
                            // Reached only when the folder itself matched no token and its
                            // normalized name equals the publisher's; "Acme Corp." and "Acme Corp"
                            // both give "acmecorp". Just one extra level is searched, and each
                            // child still needs an exact token match and the guard.
                            var subName = Path.GetFileName(sub);
                            if (!MatchesAppToken(subName, safeTokens))
                                continue;
                            if (!IsSafeAppDirectoryToRemove(sub))
                                continue;

                            var subPath = Path.GetFullPath(sub).TrimEnd('\\');
                            if (seenPaths.Add(subPath))
                            {
                                results.Add(new LeftoverItem
                                {
                                    Kind = "Folder",
                                    BadgeColor = "#F59E0B",
                                    LocationCategory = categoryLabel + " (Vendor Subfolder)",
                                    TargetPath = subPath,
                                    SizeBytes = ComputeFolderSizeSafe(subPath, ct)
                                });
                            }
                        }
                    }
                }
            }

            // 3. Scan for Start Menu & Desktop shortcuts matching app name
            var shortcutRoots = new[]
            {
                (Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Desktop Shortcut"),
                (Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Public Desktop Shortcut"),
                (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"), "Start Menu"),
                (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs"), "All Users Start Menu")
            };

            // Per-user and all-users desktops and Start Menu Programs folders are checked, one
            // level deep. Shortcut and Start Menu folder paths are recorded as enumerated, not
            // passed through GetFullPath.
            foreach (var (rootPath, categoryLabel) in shortcutRoots)
            {
                ct.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath)) continue;

                // A failure anywhere in one root, including reading a shortcut's length, abandons
                // the rest of that root only; candidates already added stay in the results.
                try
                {
                    // Shortcuts: match against the app's set of name tokens
                    foreach (var file in Directory.EnumerateFiles(rootPath, "*.lnk"))
                    {
                        var shortcutName = Path.GetFileNameWithoutExtension(file);
                        // seenPaths.Add runs only after a name match succeeds, so non-matching
                        // files never enter the set.
                        if (MatchesAppToken(shortcutName, safeTokens) && seenPaths.Add(file))
                        {
                            results.Add(new LeftoverItem
                            {
                                Kind = "File",
                                BadgeColor = "#06B6D4",
                                LocationCategory = categoryLabel,
                                TargetPath = file,
                                SizeBytes = new FileInfo(file).Length
                            });
                        }
                    }

                    // Folders inside Start Menu (e.g. Start Menu/Programs/AppName)
                    if (categoryLabel.Contains("Start Menu", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var d in SafeGetDirectories(rootPath))
                        {
                            var dn = Path.GetFileName(d);
                            // Start Menu sub-folders need a token match and the guard, the same
                            // tests applied to data-root folders, before they are listed.
                            if (MatchesAppToken(dn, safeTokens) && IsSafeAppDirectoryToRemove(d) && seenPaths.Add(d))
                            {
                                results.Add(new LeftoverItem
                                {
                                    Kind = "Folder",
                                    BadgeColor = "#06B6D4",
                                    LocationCategory = categoryLabel,
                                    TargetPath = d,
                                    SizeBytes = ComputeFolderSizeSafe(d, ct)
                                });
                            }
                        }
                    }
                }
                catch { }
            }

            // 4. Scan Registry keys under HKCU\Software and HKLM\Software
            ScanRegistryLeftovers(RegistryHive.CurrentUser, RegistryView.Registry64, "HKCU", @"Registry (HKCU\Software)", safeTokens, safePublisher, results, seenPaths);
            // Keys are recorded as hive tag plus path. SOFTWARE\Foo found under HKCU and under
            // HKLM64 is therefore two separate candidates, each deleted in its own hive. Only the
            // 64-bit view of HKCU is read.
            ScanRegistryLeftovers(RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM64", @"Registry (HKLM\Software)", safeTokens, safePublisher, results, seenPaths);
            ScanRegistryLeftovers(RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM32", @"Registry (WOW6432Node)", safeTokens, safePublisher, results, seenPaths);

            // 5. Also include the application's own Uninstall entry key if it wasn't deleted by its uninstaller
            AddOrphanUninstallEntryIfPresent(app, results, seenPaths);

            // Results keep discovery order: install folder, data-root folders, shortcuts, Software
            // keys, then the Uninstall entry.
            return results;
        }, ct);
    }

    /// <summary>
    /// If the app's own Uninstall registry entry still exists after its uninstaller ran, offer it for cleanup.
    /// </summary>
    private static void AddOrphanUninstallEntryIfPresent(InstalledAppItem app, List<LeftoverItem> results, HashSet<string> seenPaths)
    {
        // The Uninstall key is offered only when it still exists at scan time. An unreadable key
        // counts as absent, because RegistryKeyExists returns false on any error.
        if (string.IsNullOrWhiteSpace(app.RegistryKeyPath)) return;
        if (!RegistryKeyExists(app.RegistryHive, app.RegistryKeyPath)) return;

        var key = $"{app.RegistryHive}\\{app.RegistryKeyPath}";
        if (seenPaths.Add(key))
        {
            // Stored with the bare path in TargetPath and the tag in RegistryHive, the form
            // DeleteRegistryKeySafe takes. It starts unselected, so CleanLeftoversAsync skips it
            // unless the user ticks it.
            results.Add(new LeftoverItem
            {
                Kind = "Registry Key",
                BadgeColor = "#EC4899",
                LocationCategory = "Uninstall Registry Entry",
                TargetPath = app.RegistryKeyPath,
                RegistryHive = app.RegistryHive,
                IsSelected = false // Usually handled cleanly by the native uninstaller; leave unselected unless left behind
            });
        }
    }

    /// <summary>
    /// Safely handles cleanup folders/files for Web Apps/PWAs.
    /// Actively prevents deletion of browser core shortcuts,
    /// and strictly matches only explicit app shortcuts.
    /// </summary>
    private static void ScanWebAppShortcutsOnly(InstalledAppItem app, List<LeftoverItem> results, HashSet<string> seenPaths, CancellationToken ct)
    {
        // Matching here is plain equality of the shortcut name with the display name, ignoring
        // case, with no token normalization: "My App" matches only "My App.lnk". Names under two
        // characters are not searched at all. Besides the desktop and Start Menu Programs, the
        // Chrome Apps and Edge Apps sub-folders are searched, one level each.
        var appName = app.DisplayName.Trim();
        if (appName.Length < 2) return;

        var shortcutRoots = new[]
        {
            (Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Desktop Shortcut"),
            (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"), "Start Menu"),
            (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Chrome Apps"), "Start Menu (Chrome Apps)"),
            (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Edge Apps"), "Start Menu (Edge Apps)")
        };

        foreach (var (rootPath, categoryLabel) in shortcutRoots)
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath)) continue;

            try
            {
                foreach (var file in Directory.EnumerateFiles(rootPath, "*.lnk"))
                {
                    var shortcutName = Path.GetFileNameWithoutExtension(file);
                    if (shortcutName.Equals(appName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Guard against browser core shortcuts being deleted
                        if (!BrowserCoreNameRegex.IsMatch(appName) && seenPaths.Add(file))
                        {
                            results.Add(new LeftoverItem
                            {
                                Kind = "File",
                                BadgeColor = "#06B6D4",
                                LocationCategory = categoryLabel + " (Web App)",
                                TargetPath = file,
                                SizeBytes = new FileInfo(file).Length
                            });
                        }
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Executes deletion of selected leftovers (Folders, Files, Registry Keys).
    /// </summary>
    public async Task<(int cleaned, int failed, long totalBytes)> CleanLeftoversAsync(List<LeftoverItem> leftovers, bool sendFilesToRecycleBin, CancellationToken ct = default)
    {
        // Only items with IsSelected set are processed, in list order, and each item's Status is
        // written in place for the caller's list. A cancellation between items throws from the
        // task: items already removed stay removed and the counts so far are not returned.
        // totalBytes sums scan-time sizes of removed files and folders; registry keys add nothing.
        return await Task.Run(() =>
        {
            int cleaned = 0;
            int failed = 0;
            long totalBytes = 0;

            var selected = leftovers.Where(x => x.IsSelected).ToList();

            foreach (var item in selected)
            {
                ct.ThrowIfCancellationRequested();

                // An exception from one item is caught below and counted as a failure, so one bad
                // item never stops the rest. The cancellation check sits outside this try, so
                // cancellation is not swallowed.
                try
                {
                    if (item.Kind == "Registry Key")
                    {
                        // A key that no longer exists still counts as removed, because the delete
                        // tolerates a missing key. Only a refused root path or a thrown error,
                        // such as missing rights, counts as failed.
                        if (DeleteRegistryKeySafe(item.RegistryHive, item.TargetPath))
                        {
                            cleaned++;
                            item.Status = "Removed ✓";
                            AppLogger.LogInfo($"Removed leftover registry key: {item.RegistryHive}\\{item.TargetPath}");
                        }
                        else
                        {
                            failed++;
                            item.Status = "Failed (Needs Admin?)";
                        }
                    }
                    else if (item.Kind == "Folder")
                    {
                        // A folder already gone counts as neither cleaned nor failed.
                        if (!Directory.Exists(item.TargetPath))
                        {
                            item.Status = "Already gone";
                            continue;
                        }
                        // Guard: if the folder itself is inside a protected zone, skip
                        if (!IsSafeAppDirectoryToRemove(item.TargetPath))
                        {
                            // The guard runs again at deletion time, whatever the scan decided,
                            // and a refusal counts as a failure.
                            failed++;
                            item.Status = "Blocked (Safety Guard)";
                            continue;
                        }

                        // The recycle flag chooses between the shell helper and a permanent
                        // recursive delete; the status text reflects which was used.
                        var (folderSuccess, folderError) = DeleteFolderSafe(item.TargetPath, sendFilesToRecycleBin);
                        if (folderSuccess)
                        {
                            cleaned++;
                            totalBytes += item.SizeBytes;
                            item.Status = sendFilesToRecycleBin ? "Recycled ✓" : "Deleted ✓";
                            AppLogger.LogInfo($"Cleaned leftover folder: {item.TargetPath}");
                        }
                        else
                        {
                            failed++;
                            item.Status = $"Failed ({folderError})";
                        }
                    }
                    else // File
                    {
                        // Files get no existence check and no guard here; they go straight to
                        // ShellFileHelper in both modes.
                        var (fileSuccess, fileError) = ShellFileHelper.DeleteFile(item.TargetPath, sendFilesToRecycleBin);
                        if (fileSuccess)
                        {
                            cleaned++;
                            totalBytes += item.SizeBytes;
                            item.Status = sendFilesToRecycleBin ? "Recycled ✓" : "Deleted ✓";
                            AppLogger.LogInfo($"Cleaned leftover file: {item.TargetPath}");
                        }
                        else
                        {
                            failed++;
                            item.Status = $"Failed ({fileError})";
                        }
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    item.Status = "Error: " + ex.Message;
                }
            }

            return (cleaned, failed, totalBytes);
        }, ct);
    }

    /// <summary>
    /// Recycle Bin removal goes through ShellFileHelper, and permanent removal uses a recursive
    /// Directory.Delete. That delete stops at the first entry it can't remove, so files deleted
    /// before that point stay deleted. Both branches turn exceptions into a failure carrying the
    /// message.
    /// </summary>
    private static (bool success, string? error) DeleteFolderSafe(string folderPath, bool sendToRecycleBin)
    {
        if (sendToRecycleBin)
        {
            try
            {
                return ShellFileHelper.DeleteDirectoryOrFile(folderPath, sendToRecycleBin: true);
            }
            catch (Exception ex) { return (false, ex.Message); }
        }
        else
        {
            // Permanent delete directly
            try
            {
                Directory.Delete(folderPath, true);
                return (true, null);
            }
            catch (Exception ex) { return (false, ex.Message); }
        }
    }

    /// <summary>
    /// Examines the direct subkeys of SOFTWARE in one hive view; one whose normalized name equals a
    /// token is offered whole. Otherwise, only when its normalized name equals the publisher's, its
    /// own children are checked the same way. Protected names are skipped at both levels, and
    /// TargetPath stays relative to the base key. A failure opening SOFTWARE ends this view; a
    /// failure inside one publisher key skips only that key.
    /// </summary>
    private static void ScanRegistryLeftovers(RegistryHive hive, RegistryView view, string hiveTag,
        string categoryLabel, HashSet<string> candidateNames, string safePublisher, List<LeftoverItem> results, HashSet<string> seen)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var softwareKey = baseKey.OpenSubKey(@"SOFTWARE", false);
            if (softwareKey == null) return;

            foreach (var vendorName in softwareKey.GetSubKeyNames())
            {
                if (ProtectedNames.Contains(vendorName)) continue;

                // Direct vendor key match: HKCU\Software\<Vendor> must contain a distinct app token
                if (MatchesAppToken(vendorName, candidateNames))
                {
                    var path = $@"SOFTWARE\{vendorName}";
                    if (seen.Add($"{hiveTag}\\{path}"))
                    {
                        results.Add(new LeftoverItem
                        {
                            Kind = "Registry Key",
                            BadgeColor = "#EC4899",
                            LocationCategory = categoryLabel,
                            TargetPath = path,
                            RegistryHive = hiveTag
                        });
                    }
                    // A matched key is not also searched as a publisher key, since the whole key
                    // is already a candidate.
                    continue;
                }

                // If the vendor folder is the app's publisher (e.g. HKCU\Software\Google), enumerate sub-keys
                // and match specifically. This prevents `Google` (the whole vendor root) from being wiped.
                if (string.IsNullOrWhiteSpace(safePublisher) ||
                    !NormalizeToken(vendorName).Equals(safePublisher, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    using var vendorKey = softwareKey.OpenSubKey(vendorName, false);
                    if (vendorKey == null) continue;
                    foreach (var child in vendorKey.GetSubKeyNames())
                    {
                        if (ProtectedNames.Contains(child)) continue;
                        if (!MatchesAppToken(child, candidateNames)) continue;

                        var path = $@"SOFTWARE\{vendorName}\{child}";
                        if (seen.Add($"{hiveTag}\\{path}"))
                        {
                            results.Add(new LeftoverItem
                            {
                                Kind = "Registry Key",
                                BadgeColor = "#EC4899",
                                LocationCategory = categoryLabel,
                                TargetPath = path,
                                RegistryHive = hiveTag
                            });
                        }
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Any failure, including denied access, reads as absent.
    /// </summary>
    private static bool RegistryKeyExists(string hiveTag, string subKeyPath)
    {
        try
        {
            var (hive, view) = ParseHiveTag(hiveTag);
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var key = baseKey.OpenSubKey(subKeyPath, false);
            return key != null;
        }
        catch { return false; }
    }

    private static bool DeleteRegistryKeySafe(string hiveTag, string subKeyPath)
    {
        // Refuses an empty path and exactly SOFTWARE or the Uninstall root, ignoring case. A
        // deeper path such as SOFTWARE\Foo is deleted with all its subkeys. A missing key returns
        // true because throwOnMissingSubKey is false; access errors return false.
        if (string.IsNullOrWhiteSpace(subKeyPath)) return false;

        // Guard: Never wipe the whole SOFTWARE hive or Uninstall roots
        if (subKeyPath.Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase) ||
            subKeyPath.Equals(UninstallSubKey, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            var (hive, view) = ParseHiveTag(hiveTag);
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            baseKey.DeleteSubKeyTree(subKeyPath, throwOnMissingSubKey: false);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// This class produces the tags HKCU, HKLM32 and HKLM64, and HKLM64 relies on the default arm.
    /// Any unrecognized tag also lands on 64-bit HKLM.
    /// </summary>
    private static (RegistryHive hive, RegistryView view) ParseHiveTag(string tag) => tag switch
    {
        "HKCU" => (RegistryHive.CurrentUser, RegistryView.Registry64),
        "HKLM32" => (RegistryHive.LocalMachine, RegistryView.Registry32),
        _ => (RegistryHive.LocalMachine, RegistryView.Registry64)
    };

    /// <summary>
    /// Strict safety guard - only allow paths that are at least two levels below a drive root,
    /// never under Windows or a browser's own folders, and never equal to a protected folder name.
    /// </summary>
    public static bool IsSafeAppDirectoryToRemove(string path)
    {
        // The path is made absolute first, so relative input is judged against the current
        // directory. A drive root keeps its backslash, so "C:\" is not read as the current
        // folder on C:. Any exception, such as an invalid path, means not safe.
        try
        {
            var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            var dirInfo = new DirectoryInfo(fullPath);

            // Must be at least 2 levels deep under a drive root (e.g. C:\Program Files\Vendor\App, not C:\Program Files)
            if (dirInfo.Parent == null || dirInfo.Parent.Parent == null)
                return false;

            // By this point the folder has a grandparent: C:\Program Files has only C:\ above it
            // and is refused, while C:\Program Files\Foo passes. Names under three characters or
            // in ProtectedNames, ignoring case, are refused, so a folder named Cache or Bin is
            // never removed wherever it sits.
            var name = dirInfo.Name.Trim();
            if (name.Length < 3 || ProtectedNames.Contains(name)) return false;

            // Never operate on anything under Windows
            var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // A prefix test ignoring case, so anything whose full path begins with the Windows
            // folder path is refused.
            if (fullPath.StartsWith(windir, StringComparison.OrdinalIgnoreCase))
                return false;

            // Block any path that sits under a browser's own profile/core install folder.
            var lowered = fullPath.ToLowerInvariant() + @"\";
            // A backslash is appended before testing so the browser folder itself matches, as well
            // as anything below it: "...\Microsoft\Edge" becomes "...\microsoft\edge\" and hits
            // its fragment.
            if (BrowserProtectedPathFragments.Any(f => lowered.Contains(f)))
                return false;

            // Never the pure profile root itself
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Only exact equality with the profile folder is refused here; folders inside it are
            // judged by the tests above.
            if (fullPath.Equals(userProfile, StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Builds a deliberately conservative set of name tokens for matching leftovers:
    /// ONLY the app's own distinct display name / install folder name.
    /// We never use vendor-level publisher strings as tokens, because that would ruin
    /// vendor-wide folders such as ProgramData\Google that belong to many other apps.
    /// </summary>
    public static HashSet<string> BuildSafeAppNameTokens(InstalledAppItem app)
    {
        // Yields at most three tokens: the full display name, that name with architecture tags and
        // a trailing version removed, and the last segment of a safe install location. Each raw
        // value needs four characters and must not be a protected name before it is normalized.
        // "Foo Bar 2.3.1 (x64)" gives "foobar231x64" and "foobar", and duplicates collapse in the
        // set.
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void TryAdd(string raw)
        {
            var t = raw.Trim();
            if (t.Length < 4) return;
            if (ProtectedNames.Contains(t)) return;
            tokens.Add(NormalizeToken(t));
        }

        TryAdd(app.DisplayName);
        // Removes every architecture tag, with or without parentheses, and everything from a
        // dotted version number, optionally led by v, to the end. "Foo (x64)" leaves "Foo", which
        // is too short to be added.
        TryAdd(Regex.Replace(app.DisplayName, @"\s*(\(?x64\)?|\(?x86\)?|\(?64-bit\)?|\(?32-bit\)?|v?\d+(\.\d+)+.*$)", "", RegexOptions.IgnoreCase).Trim());

        // If install location is established, the last directory segment is also a candidate token
        if (!string.IsNullOrWhiteSpace(app.InstallLocation) && IsSafeAppDirectoryToRemove(app.InstallLocation))
        {
            // Trailing backslashes are trimmed first because Path.GetFileName returns empty for a
            // path ending in one. C:\Tools\FooBar\ yields "FooBar".
            TryAdd(Path.GetFileName(app.InstallLocation.TrimEnd('\\')));
        }

        return tokens;
    }

    private static bool MatchesAppToken(string folderOrKeyName, HashSet<string> appTokens)
    {
        // Compares whole normalized names for equality, never substrings. A protected name is
        // refused before normalizing, and results under four characters never match, so even an
        // empty token in the set can't produce a hit.
        if (string.IsNullOrWhiteSpace(folderOrKeyName)) return false;
        if (ProtectedNames.Contains(folderOrKeyName.Trim())) return false;

        var normalized = NormalizeToken(folderOrKeyName);
        if (normalized.Length < 4) return false;

        return appTokens.Contains(normalized);
    }

    private static string NormalizeToken(string input)
    {
        // Lower-cases and keeps only ASCII letters and digits: "Foo-Bar 2" becomes "foobar2".
        // Accented and other non-ASCII letters are dropped too, so a name written only in such
        // letters normalizes to empty.
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        return Regex.Replace(input.Trim().ToLowerInvariant(), @"[^a-z0-9]", "");
    }

    private static string FormatInstallDate(string raw)
    {
        // Accepts only an eight-character value split as four, two and two digits. The DateTime
        // constructor throws on an impossible month or day such as 13, and that case also falls to
        // the dash.
        if (raw.Length == 8 && int.TryParse(raw.Substring(0, 4), out int y) &&
            int.TryParse(raw.Substring(4, 2), out int m) && int.TryParse(raw.Substring(6, 2), out int d))
        {
            try
            {
                return new DateTime(y, m, d).ToString("yyyy-MM-dd");
            }
            catch { }
        }
        return "—";
    }

    private static (string exe, string args) SplitCommandLine(string cmd)
    {
        cmd = cmd.Trim();
        if (cmd.StartsWith('"'))
        {
            var closingQuote = cmd.IndexOf('"', 1);
            if (closingQuote > 1)
            {
                var exe = cmd.Substring(1, closingQuote - 1);
                var argsPart = cmd.Substring(closingQuote + 1).Trim();
                return (exe, argsPart);
            }
        }

        // For Windows Installers or raw commands without quotes
        var exeIndex = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exeIndex > 0)
        {
            var exeEnd = exeIndex + 4;
            var exe = cmd.Substring(0, exeEnd).Trim();
            var args = cmd.Substring(exeEnd).Trim();
            return (exe, args);
        }

        var spaceIndex = cmd.IndexOf(' ');
        // Last resort: the first space splits the text, and a command with no space is returned
        // whole as the program with no arguments.
        if (spaceIndex > 0)
        {
            var exe = cmd.Substring(0, spaceIndex);
            var argsPart = cmd.Substring(spaceIndex + 1).Trim();
            return (exe, argsPart);
        }

        return (cmd, string.Empty);
    }

    /// <summary>
    /// Returns an empty sequence when starting the enumeration throws, for example on a denied
    /// folder, so callers can loop without their own try block.
    /// </summary>
    private static IEnumerable<string> SafeGetDirectories(string root)
    {
        try
        {
            return Directory.EnumerateDirectories(root);
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static long ComputeFolderSizeSafe(string path, CancellationToken ct)
    {
        // Walks the tree with an explicit stack instead of recursion, adding each file's length
        // and skipping files whose size can't be read. Reparse-point folders, such as junctions
        // and symbolic links, are not entered, so a link can't pull an outside tree into the
        // total. The counter rises once per file and is checked only before each pop, so after
        // 20000 files no more folders are read and the total covers only those already visited.
        long size = 0;
        var stack = new Stack<string>();
        stack.Push(path);
        int fileCount = 0;
        while (stack.Count > 0 && fileCount < 20000)
        {
            ct.ThrowIfCancellationRequested();
            var current = stack.Pop();
            try
            {
                var files = Directory.EnumerateFiles(current);
                foreach (var file in files)
                {
                    fileCount++;
                    try { size += new FileInfo(file).Length; } catch { }
                }
                var dirs = Directory.EnumerateDirectories(current);
                foreach (var dir in dirs)
                {
                    try
                    {
                        var attrs = new DirectoryInfo(dir).Attributes;
                        if ((attrs & FileAttributes.ReparsePoint) == 0) // Skip symbolic links and junctions
                        {
                            stack.Push(dir);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
        return size;
    }
}
