// Tests the large/archive/image scanner and the three-phase duplicate finder on made folders.
using WinFixCleanPortable.Services;

namespace Tests;

public class LargeAndDuplicateTests
{
    /// <summary>
    /// Reports go straight to the callback on the reporting thread; unlike Progress&lt;T&gt;,
    /// nothing is posted to a captured context, so the last stage text is already set when the scan
    /// returns.
    /// </summary>
    private sealed class Sync<T>(Action<T> on) : IProgress<T> { public void Report(T v) => on(v); }

    private static string Sparse(TempDir d, string rel, long size)
    {
        var p = d.File(rel);
        // SetLength grows the empty file to the requested size without writing any content, which
        // keeps multi-megabyte test files cheap to create.
        using (var fs = new FileStream(p, FileMode.Open)) fs.SetLength(size);
        return p;
    }

    [Fact]
    public async Task LargeScan_FindsCategorisedItemsOnceLargestFirst()
    {
        using var d = new TempDir();
        Sparse(d, "big.dat", 2 * 1024 * 1024);
        d.File("a.zip", "0123456789");
        d.File("sub/b.iso", "01234");
        d.File("sub/small.txt", "hello");
        string? last = null;
        // The subfolder is passed as a second root inside the first, so the scan must report b.iso
        // only once despite the overlapping roots.
        var items = await new LargeArchiveScannerService().ScanAsync(new LargeArchiveScanOptions
        {
            RootPaths = [d.Path, Path.Combine(d.Path, "sub")], MinLargeFileBytes = 1024 * 1024,
            IncludeLargeFiles = true, IncludeArchives = true, IncludeDiskImages = true,
            IncludeInstallersAndMedia = false, SkipSystemFolders = true
        }, new Sync<ScanProgressInfo>(p => last = p.StageText), CancellationToken.None);

        // Results are ordered largest first: big.dat (2 MiB), a.zip (10 bytes), b.iso (5 bytes);
        // small.txt is excluded because it is neither large nor an archive or image.
        Assert.Equal(["big.dat", "a.zip", "b.iso"], items.Select(i => i.FileName));
        Assert.Equal(("Large File", true, false, false), (items[0].Category, items[0].IsLarge, items[0].IsArchive, items[0].IsDiskImage));
        Assert.Equal(("ZIP / Archive", false, true, false), (items[1].Category, items[1].IsLarge, items[1].IsArchive, items[1].IsDiskImage));
        Assert.Equal(("ISO / Disk Image", false, false, true), (items[2].Category, items[2].IsLarge, items[2].IsArchive, items[2].IsDiskImage));
        // The final progress report marks the scan as Completed.
        Assert.StartsWith("Completed", last);
    }

    [Fact]
    public void NormalizeRoots_DropsBlankMissingNestedAndCaseDuplicates()
    {
        using var d = new TempDir();
        string data = Path.Combine(d.Path, "Data"), data2 = Path.Combine(d.Path, "Data2");
        foreach (var p in new[] { "Data/child", "DATA", "Data2" }) Directory.CreateDirectory(Path.Combine(d.Path, p));
        // Roots are normalized: the trailing slash is dropped, "DATA" falls away as a case
        // duplicate of "Data", child falls away as nested inside Data, blank and missing paths are
        // discarded, and Data2 is kept even though its name begins with "Data".
        var roots = LargeArchiveScannerService.NormalizeRoots(
            [data + "/", Path.Combine(d.Path, "DATA"), Path.Combine(data, "child"), data2, "", " ", Path.Combine(d.Path, "none")]);
        Assert.Equal([data, data2], roots);
    }

    [Theory]
    [InlineData(true, false, "a.zip,b.iso")]
    [InlineData(false, false, "b.iso")]
    [InlineData(false, true, "b.iso,v.mkv")]
    public async Task LargeScan_CategorySwitchesAndMediaFloor(bool archives, bool media, string expected)
    {
        using var d = new TempDir();
        d.File("a.zip", "zz");
        d.File("b.iso", "ii");
        // Media size floor: the 21 MiB video is included when media is on, the 19 MiB installer
        // never is, so the floor lies between those sizes.
        Sparse(d, "v.mkv", 21 * 1024 * 1024);
        Sparse(d, "s.exe", 19 * 1024 * 1024);
        var items = await new LargeArchiveScannerService().ScanAsync(new LargeArchiveScanOptions
        {
            RootPaths = [d.Path], IncludeLargeFiles = false, IncludeArchives = archives, IncludeInstallersAndMedia = media
        }, null, CancellationToken.None);
        Assert.Equal(expected, string.Join(",", items.Select(i => i.FileName).Order()));
        if (media) Assert.Equal("Large Video", items.Single(i => i.FileName == "v.mkv").Category);
    }

    /// <summary>
    /// Runs one duplicate scan and calls onReport on every progress report; the cancellation test
    /// uses this to cancel in the middle of a scan.
    /// </summary>
    private static Task<(List<WinFixCleanPortable.Models.DuplicateFileItem> Items, int TotalGroups, long WastedBytes)> Dups(
        DuplicateScanOptions o, CancellationToken ct = default, Action? onReport = null) =>
        new DuplicateFinderService().FindDuplicatesAsync(o, new Sync<DuplicateScanProgress>(_ => onReport?.Invoke()), ct);

    private static byte[] Bytes(int size, byte fill) => Enumerable.Repeat(fill, size).ToArray();

    [Fact]
    public async Task Duplicates_GroupsIdenticalCopiesOnly()
    {
        using var d = new TempDir();
        var text = new string('x', 2000);
        var copies = new[] { d.File("a.txt", text), d.File("s/b.txt", text), d.File("s/t/c.txt", text) };
        d.File("other.txt", new string('y', 2000));
        // Two 200 KiB buffers that agree in their first and last 64 KB, so only a full comparison
        // can tell them apart; they must not be grouped.
        byte[] m1 = Bytes(200 * 1024, 1), m2 = Bytes(200 * 1024, 1);
        m2[100 * 1024] = 2; // differs only outside the first and last 64 KB
        File.WriteAllBytes(Path.Combine(d.Path, "m1.bin"), m1);
        File.WriteAllBytes(Path.Combine(d.Path, "m2.bin"), m2);

        var (items, groups, wasted) = await Dups(new DuplicateScanOptions { TargetFolders = [d.Path], MinFileSizeBytes = 1 });

        // Three 2000-byte copies give one group, and its waste is the two extra copies: 2 × 2000 =
        // 4000 bytes; other.txt has the same size but different content.
        Assert.Equal((1, 4000L), (groups, wasted));
        Assert.Equal(copies.Order(), items.Select(i => i.FullPath).Order());
        // Every member of the group shares the same id, count and header.
        Assert.All(items, i => Assert.Equal((1, 3, items[0].GroupHeader), (i.GroupId, i.GroupCount, i.GroupHeader)));
    }

    [Fact]
    public async Task Duplicates_FiltersBySizeExtensionAndSubfolderSwitch()
    {
        using var d = new TempDir();
        foreach (var n in new[] { "s1.txt", "s2.txt" }) d.File(n, "tiny");
        foreach (var n in new[] { "l1.log", "l2.log" }) d.File(n, new string('l', 5000));
        foreach (var n in new[] { "k1.txt", "k2.txt", "sub/k3.txt" }) d.File(n, new string('k', 5000));

        var (items, _, _) = await Dups(new DuplicateScanOptions
        {
            TargetFolders = [d.Path], MinFileSizeBytes = 1000, IncludeSubfolders = false,
            AllowedExtensions = new(StringComparer.OrdinalIgnoreCase) { ".txt" }
        });
        // The size floor removes the 4-byte s files, the .txt filter removes the logs, and turning
        // subfolders off removes sub/k3.txt, leaving k1 and k2.
        Assert.Equal(["k1.txt", "k2.txt"], items.Select(i => i.FileName).Order());
    }

    [Fact]
    public async Task Duplicates_GroupsOrderedByWastedBytes()
    {
        using var d = new TempDir();
        d.File("p1", new string('p', 1000)); d.File("p2", new string('p', 1000)); // waste 1000
        for (int i = 0; i < 3; i++) d.File($"f{i}", new string('f', 900)); // waste 1800
        d.File("g1", new string('g', 3000)); d.File("g2", new string('g', 3000)); // waste 3000

        var (items, groups, wasted) = await Dups(new DuplicateScanOptions { TargetFolders = [d.Path], MinFileSizeBytes = 1 });
        // Waste per group is its size times (copies − 1): 1000 + 2 × 900 + 3000 = 5800 bytes over
        // 3 groups.
        Assert.Equal((3, 5800L), (groups, wasted));
        // Group ids rise as waste falls: g (3000) comes first, then f (1800), then p (1000), even
        // though f's files are smaller than p's.
        Assert.Equal(["g", "f", "p"], items.GroupBy(i => i.GroupId).OrderBy(g => g.Key).Select(g => g.First().FileName[..1]));
    }

    [Fact]
    public async Task Duplicates_CancelDuringScanThrows()
    {
        using var d = new TempDir();
        d.File("a", "same content"); d.File("b", "same content");
        using var cts = new CancellationTokenSource();
        // The token is cancelled at the first progress report, so the scan must stop with an
        // OperationCanceledException or a subtype of it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Dups(new DuplicateScanOptions { TargetFolders = [d.Path], MinFileSizeBytes = 1 }, cts.Token, cts.Cancel));
    }
}
