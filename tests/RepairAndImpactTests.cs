// Tests the repair service (running System32 tools, reading SFC findings from CBS.log, the core
// file check) against a temp Windows folder, and the delete-impact rules of FileImpactService.
using System.Collections.Concurrent;
using WinFixCleanPortable.Services;

namespace Tests;

public class RepairAndImpactTests
{
    /// <summary>
    /// The temp folder stands in for a Windows folder: the script goes under its System32, and the
    /// user-execute bit lets the process run it.
    /// </summary>
    private static void Script(TempDir dir, string name, string body)
    {
        var path = dir.File(Path.Combine("System32", name), "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    [Fact]
    public async Task RunSystemCommand_StreamsLinesInOrderAndReturnsExitCode()
    {
        using var dir = new TempDir();
        // The script echoes its first argument, prints a second line and exits with 3, which tests
        // argument passing, line order and the exit code.
        Script(dir, "tool", "echo \"one $1\"\necho two\nexit 3");
        // A concurrent queue, because output lines can arrive on a thread other than the test's.
        var lines = new ConcurrentQueue<string>();

        int code = await new WindowsRepairService(dir.Path).RunSystemCommandAsync("tool", "x", lines.Enqueue, CancellationToken.None);

        Assert.Equal(3, code);
        Assert.Equal(new[] { "one x", "two" }, lines);
    }

    [Fact]
    public async Task RunSystemCommand_Utf16DecodesWideOutput()
    {
        using var dir = new TempDir();
        // printf writes each character followed by a zero byte, that is UTF-16LE text, which has
        // to be decoded as "café".
        Script(dir, "wide", @"printf 'c\000a\000f\000\351\000\n\000'");
        var lines = new ConcurrentQueue<string>();

        int code = await new WindowsRepairService(dir.Path).RunSystemCommandAsync("wide", "", lines.Enqueue, CancellationToken.None, isUtf16: true);

        Assert.Equal(0, code);
        Assert.Equal(new[] { "café" }, lines);
    }

    [Fact]
    public void ParseCbsLog_ReportsEachSfcFileOnceAndIgnoresOtherLines()
    {
        using var dir = new TempDir();
        const string p = "2024-05-01 10:00:00, Info                  CSI    00000010 ";
        // This line appears twice in the log, but its file must be reported only once.
        string cannot = p + "[SR] Cannot repair member file [l:5]\"a.dll\" of Microsoft-Windows-A, version 10.0.19041.1, arch amd64, nonSxS, pkt {l:8 b:31bf3856ad364e35} in the store, hash mismatch";
        dir.File(Path.Combine("Logs", "CBS", "CBS.log"), string.Join("\n",
            p + "[SR] Verifying 100 components",
            "2024-05-01 10:00:00, Info                  CBS    Corrupt file found in store",
            cannot,
            p + "[SR] Repairing corrupted file [ml:520{260},l:36{18}]\"\\??\\C:\\WINDOWS\\System32\"\\[l:5]\"b.dll\" from store",
            p + "[SR] Hashes for file member \\SystemRoot\\WinSxS\\amd64_c_31bf_10.0_none_1\\c.dll do not match actual file [l:5]\"c.dll\" :",
            p + "[SR] Repaired file \\SystemRoot\\WinSxS\\Manifests\\d.manifest by copying from backup",
            cannot,
            p + "[SR] Verify complete"));

        var found = new WindowsRepairService(dir.Path).ParseCbsLogForSystemFileIssues();

        // Findings keep their first-appearance order: "Repairing corrupted file" and "Repaired
        // file" map to Repaired, and a hash mismatch maps to Corrupt.
        Assert.Equal(new[] { "a.dll|Cannot Repair", "b.dll|Repaired", "c.dll|Corrupt", "d.manifest|Repaired" },
            found.Select(f => f.FileName + "|" + f.Status));
    }

    [Fact]
    public void ParseCbsLog_MissingLogGivesNoFindings()
    {
        using var dir = new TempDir();
        // Without Logs/CBS/CBS.log the parser returns an empty list and does not throw.
        Assert.Empty(new WindowsRepairService(dir.Path).ParseCbsLogForSystemFileIssues());
    }

    [Fact]
    public void CheckCommonSystemDlls_MarksPresentOkAndAbsentMissing()
    {
        using var dir = new TempDir();
        // The files are empty, so the check only has to look for the file's presence.
        dir.File(Path.Combine("System32", "ntdll.dll"));
        dir.File(Path.Combine("System32", "user32.dll"));

        var items = new WindowsRepairService(dir.Path).CheckCommonSystemDlls();

        Assert.Equal(new[] { "ntdll.dll", "user32.dll" }, items.Where(d => d.Status == "OK").Select(d => d.FileName));
        // Every checked file is either OK or Missing; there is no third status.
        Assert.Equal(items.Count - 2, items.Count(d => d.Status == "Missing"));
        Assert.Contains(items, d => d.FileName == "kernel32.dll" && d.Status == "Missing");
    }

    [Theory]
    [InlineData("/mnt/d/PageFile.SYS", "HIGH RISK", "HIGH RISK")]
    [InlineData(@"C:\Users\me\AppData\Local\App\run.log", "SAFE", "SAFE TO DELETE")]
    [InlineData(@"D:\isos\os.iso", "SAFE", "USUALLY SAFE — Disk Image")]
    [InlineData(@"C:\Users\me\Desktop\setup.exe", "SAFE", "USUALLY SAFE — Setup")]
    [InlineData(@"C:\Users\me\AppData\Local\App\app.exe", "CAUTION", "CAUTION — App Data")]
    [InlineData(@"D:\backup\old.zip", "CAUTION", "CAUTION — Compressed")]
    [InlineData("~/Downloads/new.zip", "SAFE", "USUALLY SAFE — Downloaded Archive")]
    [InlineData(@"D:\vms\disk.vhdx", "CAUTION", "CAUTION — Virtual Machine")]
    [InlineData(@"D:\pics\cat.jpg", "CAUTION", "PERSONAL FILE")]
    [InlineData(@"D:\work\data.json", "CAUTION", "CHECK BEFORE DELETING")]
    public void Analyze_FirstMatchingRuleDecidesRisk(string path, string level, string titleStart)
    {
        // The ~ is expanded to the real profile so that the Downloads rule can recognize a path
        // inside the user's profile.
        if (path.StartsWith('~'))
            path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path[1..];

        // The size is given, so no file lookup takes place; only the path decides the rules.
        var a = FileImpactService.Analyze(path, 10);

        Assert.Equal(level, a.RiskLevel);
        Assert.StartsWith(titleStart, a.RiskTitle);
    }

    [Fact]
    public void Analyze_EscapesSearchUrlsAndLooksUpSizeWhenNotGiven()
    {
        using var dir = new TempDir();
        // The space and & in the name check how the search URLs are escaped.
        var a = FileImpactService.Analyze(dir.File("a & b.iso", "12345"));

        Assert.Equal(5, a.SizeBytes);
        // Spaces become %20, quotes %22 and & becomes %26, so the name cannot break the query
        // string.
        Assert.Equal("https://www.google.com/search?q=what%20is%20%22a%20%26%20b.iso%22%20file%20windows", a.GoogleWhatIsUrl);
        Assert.StartsWith("https://www.google.com/search?q=is%20it%20safe%20to%20delete%20%22a%20%26%20b.iso%22%20", a.GoogleDeleteImpactUrl);
        Assert.DoesNotContain("&", a.GoogleDeleteImpactUrl);
        // A missing file whose size has to be looked up yields a size of 0 rather than an
        // exception.
        Assert.Equal(0, FileImpactService.Analyze(Path.Combine(dir.Path, "gone.iso")).SizeBytes);
    }
}
