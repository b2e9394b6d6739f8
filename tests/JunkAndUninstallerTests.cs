// Tests the junk cleaner (analyze then clean) and the app uninstaller: leftover scan and clean,
// browser web-app classification, knowledge advice, the uninstall command gate and name tokens.
using WinFixCleanPortable.Models;
using WinFixCleanPortable.Services;

namespace Tests;

[Collection("Environment")]
public sealed class JunkAndUninstallerTests : IDisposable
{
    /// <summary>
    /// Process-wide variables these tests overwrite: TMPDIR redirects the user temp folder on Unix,
    /// while HOME and XDG_CONFIG_HOME decide where the desktop folder resolves.
    /// </summary>
    private static readonly string[] Vars = ["TMPDIR", "HOME", "XDG_CONFIG_HOME"];
    /// <summary>
    /// Captured when the test class is constructed, before any test changes a variable, so the
    /// values restored afterwards are the ones the process had on entry.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = Vars.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly JunkCleanerService _junk = new();

    public void Dispose()
    {
        // A saved null removes the variable again instead of leaving an empty value, so a variable
        // that was unset before the test is unset afterwards.
        foreach (var (k, v) in _saved) Environment.SetEnvironmentVariable(k, v);
    }

    [Fact]
    public async Task UserTemp_AnalyzeThenClean_DeletesMeasuredFilesOnlyOnce()
    {
        using var tmp = new TempDir();
        var files = new[] { tmp.File("a.tmp", "abc"), tmp.File("b.log", "hello"), tmp.File("sub/c.dat", "1234567") };
        Environment.SetEnvironmentVariable("TMPDIR", tmp.Path);
        var cats = _junk.BuildDefaultCategories().Where(c => c.Id == "user_temp").ToList();

        await _junk.AnalyzeAsync(cats, null);
        // The sizes come from the three contents: 3 + 5 + 7 = 15 bytes, and the status text
        // carries the file count.
        Assert.Equal((3, 15L, "Ready (3 files)"), (cats[0].FileCount, cats[0].SizeBytes, cats[0].Status));
        // The category must list exactly the files under TMPDIR, including the one in the
        // subfolder, and nothing else.
        Assert.Equal(files.Order(), cats[0].FilePaths.Order());

        // The first and last values repeat the analysed count and byte total; the middle one stays
        // 0 when every delete succeeds.
        Assert.Equal((3, 0, 15L), await _junk.CleanSelectedAsync(cats, null));
        Assert.All(files, f => Assert.False(File.Exists(f)));
        // Cleaning removes files only, so the emptied subfolder must still exist.
        Assert.True(Directory.Exists(Path.Combine(tmp.Path, "sub")));
        // A second clean over the same analysed categories must report nothing, because the
        // measured files are already gone and are not counted twice.
        Assert.Equal((0, 0, 0L), await _junk.CleanSelectedAsync(cats, null));
    }

    [Fact]
    public async Task Clean_SkipsUnselectedAndVanishedFiles_RecycleBinAnalyzesEmpty()
    {
        using var tmp = new TempDir();
        var keep = tmp.File("keep.tmp", "12345");
        var gone = tmp.File("gone.tmp", "123");
        Environment.SetEnvironmentVariable("TMPDIR", tmp.Path);
        var cats = _junk.BuildDefaultCategories().Where(c => c.Id is "user_temp" or "recycle_bin").ToList();
        var (temp, bin) = (cats.Single(c => c.Id == "user_temp"), cats.Single(c => c.Id == "recycle_bin"));

        await _junk.AnalyzeAsync(cats, null);
        // With no files in the bin, analysis marks the category Empty with a count of 0.
        Assert.Equal(("Empty", 0), (bin.Status, bin.FileCount));
        // The file is deleted after analysis, so the clean below has to cope with a measured path
        // that no longer exists.
        File.Delete(gone);

        temp.IsSelected = false;
        // Only selected categories are cleaned: with user_temp deselected, nothing is deleted and
        // every total is 0.
        Assert.Equal((0, 0, 0L), await _junk.CleanSelectedAsync(cats, null));
        Assert.True(File.Exists(keep));

        temp.IsSelected = true;
        // Only keep.tmp (5 bytes) is counted; the vanished gone.tmp adds to none of the three
        // values.
        Assert.Equal((1, 0, 5L), await _junk.CleanSelectedAsync(cats, null));
        Assert.False(File.Exists(keep));
    }

    [Fact]
    public async Task Leftovers_DesktopShortcutsFoundAndDeletedPermanently_UnselectedKept()
    {
        using var home = new TempDir();
        var plain = home.File("Desktop/Sample Leftover App.lnk", "lnk");
        // A hyphenated name with the version appended still has to match the display name "Sample
        // Leftover App 2.1".
        var versioned = home.File("Desktop/Sample-Leftover-App 2.1.lnk", "lnk2");
        // A desktop shortcut for an unrelated program, which the scan must not report.
        var other = home.File("Desktop/Other Program.lnk", "x");
        var install = home.File("Install/Sample Leftover App/app.bin", "bin");
        Environment.SetEnvironmentVariable("HOME", home.Path);
        // With XDG_CONFIG_HOME removed, no user-dirs setting can move the desktop, and the
        // following assertion confirms it resolves to HOME/Desktop before the scan depends on it.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Assert.Equal(Path.Combine(home.Path, "Desktop"), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        var app = new InstalledAppItem
        {
            DisplayName = "Sample Leftover App 2.1", Publisher = "Sample Maker",
            InstallLocation = Path.GetDirectoryName(install)!
        };
        var svc = new AppUninstallerService();

        var items = await svc.ScanLeftoversAsync(app);
        // The scan can also return entries of other kinds, such as the install folder, so only the
        // File entries are checked here.
        var files = items.Where(i => i.Kind == "File").ToList();
        Assert.Equal(new[] { plain, versioned }.Order(), files.Select(i => i.TargetPath).Order());
        Assert.All(files, i => Assert.Equal("Desktop Shortcut", i.LocationCategory));

        var skipped = files.Single(i => i.TargetPath == versioned);
        skipped.IsSelected = false;
        // With the versioned shortcut deselected, only the plain one is deleted: one item and the
        // 3 bytes of "lnk".
        Assert.Equal((1, 0, 3L), await svc.CleanLeftoversAsync(files, sendFilesToRecycleBin: false));
        Assert.Equal("Deleted ✓", files.Single(i => i.TargetPath == plain).Status);
        Assert.False(File.Exists(plain));
        Assert.True(File.Exists(versioned) && File.Exists(other));
        // An item that was not selected keeps its empty status rather than being marked as
        // skipped.
        Assert.Equal(string.Empty, skipped.Status);
    }
}

public sealed class UninstallerRuleTests
{
    /// <summary>
    /// A Chrome web-app uninstall command: it runs chrome_proxy.exe with a profile and a
    /// 32-character app id.
    /// </summary>
    private const string ChromeWebApp =
        "\"C:\\Apps\\Chrome\\chrome_proxy.exe\" --profile-directory=Default --uninstall-app-id=abcdefghijklmnopabcdefghijklmnop";

    [Fact]
    public void Classify_And_Enrich_WebAppCoreAndRuntime()
    {
        // The tuple holds the web-app flag, the browser-core flag, the host browser name and the
        // app id taken from the command.
        var (web, core, host, id) = AppUninstallerService.ClassifyBrowserEntry("Sample Mail", ChromeWebApp);
        Assert.Equal((true, false, "Google Chrome", "abcdefghijklmnopabcdefghijklmnop"), (web, core, host, id));
        var app = new InstalledAppItem { DisplayName = "Sample Mail", IsWebApp = true, HostBrowserName = host };
        AppKnowledgeService.Enrich(app);
        Assert.Equal(("SAFE", "Google Chrome Web App"), (app.InfoAdviceLevel, app.InfoCategory));
        Assert.Contains("will NOT be removed", app.InfoExtraNote);

        // A setup.exe --uninstall command under the browser's own name counts as the browser core,
        // not as a web app, and has no app id.
        Assert.Equal((false, true, "Google Chrome", ""), AppUninstallerService.ClassifyBrowserEntry("Google Chrome", "setup.exe --uninstall"));
        var browser = new InstalledAppItem { DisplayName = "Google Chrome", IsBrowserCore = true, HostBrowserName = "Google Chrome", RelatedWebAppCount = 2 };
        AppKnowledgeService.Enrich(browser);
        // Uninstalling a browser core warns that the 2 related web apps go with it.
        Assert.Contains("ALSO remove 2 web app(s)", browser.InfoExtraNote);
        Assert.Contains("'Chrome Web App'", browser.InfoExtraNote);

        // The WebView2 runtime is neither a web app nor a browser core, even though "Edge" appears
        // in its name.
        Assert.Equal((false, false, "", ""), AppUninstallerService.ClassifyBrowserEntry("Microsoft Edge WebView2 Runtime", "setup.exe"));
    }

    [Theory]
    [InlineData("Microsoft Edge WebView2 Runtime", "Runtime Component", "KEEP")]
    [InlineData("Sample Printer Driver", "Hardware Driver", "KEEP")]
    public void Enrich_FirstRuleWinsThenKeywordFallback(string name, string category, string level)
    {
        var app = new InstalledAppItem { DisplayName = name, Publisher = "P" };
        AppKnowledgeService.Enrich(app);
        Assert.Equal((category, level), (app.InfoCategory, app.InfoAdviceLevel));
    }

    [Theory]
    [InlineData(false, "", false)]
    [InlineData(true, "  ", false)]
    [InlineData(true, ChromeWebApp, true)]
    [InlineData(true, "chrome_proxy.exe --profile-directory=Default", false)]
    [InlineData(true, "setup.exe " + ChromeWebApp, false)]
    [InlineData(true, ChromeWebApp + " --uninstall", false)]
    [InlineData(true, ChromeWebApp + " --force-uninstall", false)]
    [InlineData(false, "setup.exe --uninstall --force-uninstall", true)]
    public void UninstallGate_RefusesEmptyAndWholeBrowserCommands(bool isWebApp, string cmd, bool allowed)
    {
        var app = new InstalledAppItem { DisplayName = "Sample Mail", IsWebApp = isWebApp, HostBrowserName = "Google Chrome" };
        Assert.Equal(allowed, AppUninstallerService.ValidateUninstallCommandSafety(app, cmd).allowed);
    }

    [Fact]
    public void NameTokens_StripVersionAndArch_SkipShortOrProtected()
    {
        // "Sample Tool 2.3.1 (x64)" gives two lowercase tokens without spaces or punctuation: one
        // without the version and architecture, and one with the digits and "x64" kept.
        Assert.Equal(new[] { "sampletool", "sampletool231x64" },
            AppUninstallerService.BuildSafeAppNameTokens(new() { DisplayName = "Sample Tool 2.3.1 (x64)" }).Order());
        // "Updater" yields no tokens, because it is treated as a protected word.
        Assert.Empty(AppUninstallerService.BuildSafeAppNameTokens(new() { DisplayName = "Updater" }));
        // "Abc" is too short to become a token, so nothing is returned.
        Assert.Empty(AppUninstallerService.BuildSafeAppNameTokens(new() { DisplayName = "Abc" }));
    }
}
