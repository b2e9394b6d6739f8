// Tests the smart fast copy: plan building (new, identical, conflicts, in-source duplicates),
// plan execution (copy, replace, keep-both rename, move) and the conflict/quality rules.
using WinFixCleanPortable.Models;
using WinFixCleanPortable.Services;

namespace Tests;

public class FastCopyTests
{
    private static FastCopyOptions Opts(TempDir t, ConflictPolicy policy, bool move = false, bool preserve = true) => new()
    {
        SourcePaths = { Path.Combine(t.Path, "src") },
        DestinationFolder = Path.Combine(t.Path, "dst"),
        IsMoveMode = move,
        PreserveFolderStructure = preserve,
        Policy = policy
    };

    private static async Task<(List<CopyPlanItem> Plan, FastCopySummary Sum)> Run(FastCopyOptions o)
    {
        var svc = new SmartFastCopyService();
        var plan = await svc.BuildPlanAsync(o, null, CancellationToken.None);
        return (plan, await svc.ExecutePlanAsync(plan, o, null, CancellationToken.None));
    }

    private static CopyPlanItem Item(List<CopyPlanItem> plan, string name) => plan.Single(p => p.FileName == name);

    private static string Read(TempDir t, string rel) => File.ReadAllText(Path.Combine(t.Path, rel));

    [Fact]
    public async Task Run_CopiesNew_SkipsIdentical_ResolvesConflictsByPolicy()
    {
        using var t = new TempDir();
        t.File("src/sub/new.txt", "brand new");
        t.File("src/same.txt", "same content");
        t.File("dst/same.txt", "same content");
        t.File("src/big.txt", "larger source text");
        t.File("dst/big.txt", "old");
        t.File("src/small.txt", "s");
        t.File("dst/small.txt", "kept destination");

        var (plan, sum) = await Run(Opts(t, ConflictPolicy.KeepLargerSize));

        Assert.Equal(CopyDecision.CopyNew, Item(plan, "new.txt").Decision);
        var same = Item(plan, "same.txt");
        Assert.True(same.IsExactContentDuplicate);
        Assert.False(same.IsConflict);
        Assert.Equal(CopyDecision.SkipIdenticalDuplicate, same.Decision);
        Assert.True(Item(plan, "big.txt").IsConflict);
        Assert.Equal(CopyDecision.UseSourceReplaceDest, Item(plan, "big.txt").Decision);
        Assert.Equal(CopyDecision.KeepDestinationSkip, Item(plan, "small.txt").Decision);

        Assert.Equal((1, 1, 1, 1, 0), (sum.CopiedNew, sum.SkippedDuplicates, sum.ReplacedBetterQuality, sum.SkippedKeptDestination, sum.FailedCount));
        Assert.Equal("brand new", Read(t, "dst/sub/new.txt"));
        Assert.Equal("larger source text", Read(t, "dst/big.txt"));
        Assert.Equal("kept destination", Read(t, "dst/small.txt"));
    }

    [Fact]
    public async Task Run_KeepBothRename_KeepsOldAndAddsNumberedCopy()
    {
        using var t = new TempDir();
        t.File("src/photo.txt", "incoming");
        t.File("dst/photo.txt", "existing one");

        var (plan, sum) = await Run(Opts(t, ConflictPolicy.KeepBothRename));

        Assert.Equal(CopyDecision.KeepBothRename, plan.Single().Decision);
        Assert.Equal(1, sum.RenamedKeptBoth);
        Assert.Equal("existing one", Read(t, "dst/photo.txt"));
        Assert.Equal("incoming", Read(t, "dst/photo (2).txt"));
    }

    [Fact]
    public async Task Run_MoveMode_DeletesCopiedSourcesOnly()
    {
        using var t = new TempDir();
        var moved = t.File("src/a.txt", "move me");
        var skipped = t.File("src/b.txt", "already there");
        t.File("dst/b.txt", "already there");

        var (_, sum) = await Run(Opts(t, ConflictPolicy.KeepBetterQuality, move: true));

        Assert.Equal((1, 1), (sum.CopiedNew, sum.SkippedDuplicates));
        Assert.False(File.Exists(moved));
        Assert.Equal("move me", Read(t, "dst/a.txt"));
        Assert.True(File.Exists(skipped));
    }

    [Fact]
    public async Task Plan_SecondIdenticalSourceFile_IsSkippedAsDuplicateInSource()
    {
        using var t = new TempDir();
        t.File("src/first.txt", "twin");
        t.File("src/sub/second.txt", "twin");

        var (plan, sum) = await Run(Opts(t, ConflictPolicy.KeepBetterQuality));

        Assert.Equal(CopyDecision.CopyNew, Item(plan, "first.txt").Decision);
        var dup = Item(plan, "second.txt");
        Assert.Equal(CopyDecision.SkipIdenticalDuplicate, dup.Decision);
        Assert.Equal("Skip (Duplicate in Source)", dup.RecommendedWinner);
        Assert.Equal((1, 1), (sum.CopiedNew, sum.SkippedDuplicates));
        Assert.False(File.Exists(Path.Combine(t.Path, "dst/sub/second.txt")));
    }

    [Fact]
    public async Task Plan_Flattened_SameNameInTwoFolders_LargerWinsTheSinglePath()
    {
        using var t = new TempDir();
        t.File("src/x/deep/f.txt", "aa");
        t.File("src/y/f.txt", "bbbb");

        var (plan, _) = await Run(Opts(t, ConflictPolicy.KeepBetterQuality, preserve: false));

        Assert.All(plan, p => Assert.Equal("f.txt", p.RelativePath));
        Assert.All(plan, p => Assert.Equal(Path.Combine(t.Path, "dst", "f.txt"), p.DestinationPath));
        Assert.Equal(CopyDecision.KeepDestinationSkip, plan.Single(p => p.SourceSize == 2).Decision);
        Assert.Equal("bbbb", Read(t, "dst/f.txt"));
    }

    [Fact]
    public async Task Plan_Flattened_SameNameAlsoAtDestination_OnlyTheLargestSourceReplacesIt()
    {
        using var t = new TempDir();
        t.File("src/x/f.txt", "aaaa");
        t.File("src/y/f.txt", "bbbbbb");
        t.File("dst/f.txt", "d");

        var (plan, sum) = await Run(Opts(t, ConflictPolicy.KeepLargerSize, preserve: false));

        Assert.Equal(CopyDecision.KeepDestinationSkip, plan.Single(p => p.SourceSize == 4).Decision);
        Assert.Equal(CopyDecision.UseSourceReplaceDest, plan.Single(p => p.SourceSize == 6).Decision);
        Assert.Equal(1, sum.ReplacedBetterQuality);
        Assert.Equal("bbbbbb", Read(t, "dst/f.txt"));
    }

    [Fact]
    public async Task Run_KeepBothWithinOneRun_RenamedCopyNeverTakesTheOtherCopysPath()
    {
        using var t = new TempDir();
        t.File("src/x/f.txt", "first");
        t.File("src/y/f.txt", "second");
        var o = Opts(t, ConflictPolicy.KeepBothRename, preserve: false);
        o.ThreadCount = 1;
        var svc = new SmartFastCopyService();
        var plan = await svc.BuildPlanAsync(o, null, CancellationToken.None);
        // Running the renamed item first stands for the thread that gets there first.
        plan.Reverse();

        var sum = await svc.ExecutePlanAsync(plan, o, null, CancellationToken.None);

        Assert.Equal((1, 1), (sum.CopiedNew, sum.RenamedKeptBoth));
        var written = new[] { Read(t, "dst/f.txt"), Read(t, "dst/f (2).txt") };
        Assert.Equal(new[] { "first", "second" }, written.Order());
    }

    [Theory]
    [InlineData(200, 1, 0, 100, 9, 5, true)]   // more pixels beat smaller size and older date
    [InlineData(100, 9, 5, 200, 1, 0, false)]  // destination has more pixels
    [InlineData(0, 9, 0, 200, 1, 5, true)]     // unknown resolution: larger size wins
    [InlineData(100, 1, 5, 100, 9, 0, false)]  // same pixels: destination larger
    [InlineData(0, 5, 2, 0, 5, 1, true)]       // same size: newer source wins
    [InlineData(0, 5, 1, 0, 5, 1, false)]      // full tie keeps destination
    public void CompareQuality_PixelsThenSizeThenDate(long sPx, long sSize, int sDay, long dPx, long dSize, int dDay, bool srcWins)
    {
        var day = new DateTime(2024, 1, 1);
        var (wins, reason) = SmartFastCopyService.CompareQuality(sPx, sSize, day.AddDays(sDay), dPx, dSize, day.AddDays(dDay));
        Assert.Equal(srcWins, wins);
        Assert.NotEmpty(reason);
    }

    [Theory]
    [InlineData(ConflictPolicy.SkipDuplicatesAndExisting, 10, 1, 1, CopyDecision.KeepDestinationSkip)]
    [InlineData(ConflictPolicy.OverwriteExisting, 1, 10, -1, CopyDecision.UseSourceReplaceDest)]
    [InlineData(ConflictPolicy.KeepNewerDate, 1, 10, 1, CopyDecision.UseSourceReplaceDest)]
    [InlineData(ConflictPolicy.KeepNewerDate, 10, 1, -1, CopyDecision.KeepDestinationSkip)]
    public void ApplyConflictDecision_FollowsPolicyOverQuality(ConflictPolicy policy, long srcSize, long destSize, int srcDaysNewer, CopyDecision expected)
    {
        var day = new DateTime(2024, 1, 1);
        var item = new CopyPlanItem
        {
            DestinationExists = true,
            SourceSize = srcSize, DestSize = destSize,
            SourceModified = day.AddDays(srcDaysNewer), DestModified = day
        };
        SmartFastCopyService.ApplyConflictDecision(item, policy);
        Assert.Equal(expected, item.Decision);
    }
}
