/*
 * Each test class builds a new Game in its constructor, which holds its own temp folders and a
 * local server, and disposes it after the test. The tests publish package and patch info, start a
 * client, and drive it either through Update frames or through the library's own task.
 */
using TaldeRia;

namespace TaldeRia.Tests;

public class DownloadTests : IDisposable {
    private readonly Game g = new();
    private readonly Dictionary<string, string> files = new() { ["a.txt"] = "alpha", ["b.txt"] = "bravo", ["c.txt"] = "charlie" };
    private readonly string pkgInfo, patchInfo;

    public DownloadTests() {
        pkgInfo = g.Server.PublishPkg("full", "1.0.0.1", files, "c.txt");
        patchInfo = g.Server.PublishPatch("patch", "1.0.0.1", new Dictionary<string, string>());
    }

    public void Dispose() => g.Dispose();

    [Fact]
    public void FirstStartDownloadsTheWholePackage() {
        Assert.Equal(JG_STEP.DoNotUpdateRes, g.Start(pkgInfo, patchInfo));
        // InitSuccess is reported before the decision that no patch is needed.
        Assert.Equal(new[] { JG_STEP.InitSuccess, JG_STEP.DoNotUpdateRes }, g.Steps.TakeLast(2));
        int progressEvents = 0;
        // Registered after init, and counted with Interlocked because DownloadAll runs the
        // download on the library's own task without frames.
        g.YG.RegProgressChangeEvent(p => Interlocked.Increment(ref progressEvents), true);

        g.DownloadAll();

        foreach (var (fn, text) in files) {
            Assert.Equal(text, File.ReadAllText(Path.Combine(g.PkgDir, fn)));
        }
        Assert.True(File.Exists(g.Disk("bgPkgInfo.txt")));
        // The saved resource list holds the MD5 of b.txt's content, "bravo".
        Assert.Contains(Game.Md5("bravo"), File.ReadAllText(g.Disk("bgDLResInfo.txt")));
        Assert.True(progressEvents > 0);
        Assert.Equal(1f, g.YG.GetProgress());
        Assert.True(g.YG.IsDLFinish());
    }

    [Fact]
    public void RuntimeDLFetchesAFileAheadOfTheQueue() {
        g.Start(pkgInfo, patchInfo);
        bool? got = null;
        // No background download has been started, so b.txt is fetched on its own and a.txt and
        // c.txt stay absent.
        g.YG.RuntimeDL("b.txt", ok => got = ok);
        g.WaitFor(() => got != null);

        Assert.True(got);
        Assert.Equal("bravo", File.ReadAllText(Path.Combine(g.PkgDir, "b.txt")));
        Assert.False(File.Exists(Path.Combine(g.PkgDir, "a.txt")));
        Assert.False(File.Exists(Path.Combine(g.PkgDir, "c.txt")));

        got = null;
        g.YG.RuntimeDL("nope.txt", ok => got = ok);
        // A name that is not in the list is answered false at once, without any frames.
        Assert.False(got);
        g.YG.RuntimeDL("b.txt", ok => got = ok);
        // A file that is already saved is answered true at once.
        Assert.True(got);
    }

    [Fact]
    public void PauseStopsTheBackgroundDownloadUntilStartedAgain() {
        g.Start(pkgInfo, patchInfo);
        g.YG.StartBgDL();
        // Paused straight after starting, then 50 frames of about 5 ms each, and still no file is
        // written.
        g.YG.PauseDowload();
        for (int i = 0; i < 50; i++) {
            g.YG.Update();
            Thread.Sleep(5);
        }
        Assert.Empty(Directory.GetFiles(g.PkgDir));

        g.YG.StartBgDL();
        g.WaitFor(() => g.YG.IsFinish);
        Assert.Equal(files.Count, Directory.GetFiles(g.PkgDir).Length);
    }
}

public class PatchTests : IDisposable {
    private readonly Game g = new();
    private readonly string pkgInfo;

    public PatchTests() {
        pkgInfo = g.Server.PublishPkg("full", "1.0.0.1", new Dictionary<string, string> { ["a.txt"] = "alpha 1", ["b.txt"] = "bravo" });
    }

    public void Dispose() => g.Dispose();

    [Fact]
    public void NewerPatchIsDownloadedAndApplied() {
        string patchInfo = g.Server.PublishPatch("patch", "1.0.0.2", new Dictionary<string, string> { ["a.txt"] = "alpha 22", ["b.txt"] = "bravo" });
        Assert.Equal(JG_STEP.NeeUpdateRes, g.Start(pkgInfo, patchInfo));
        // 8 is the UTF-8 length of "alpha 22"; the unchanged b.txt adds nothing.
        Assert.Equal(8, g.YG.NeedUpdateAllSize);
        long done = -1, all = -1;
        g.YG.RegProgressChangeEvent((p, d, a) => { done = d; all = a; }, true);

        g.YG.StartUpdateResDL();
        g.WaitFor(() => g.YG.GetStep() == JG_STEP.ResUpdateSuccess);

        Assert.Equal("alpha 22", File.ReadAllText(Path.Combine(g.UpdateDir, "a.txt")));
        Assert.False(File.Exists(Path.Combine(g.UpdateDir, "b.txt")));
        // The version file takes the patch version, and the saved list swaps a.txt's old MD5 for
        // the new one.
        Assert.Equal("1.0.0.2", File.ReadAllText(g.Disk("PkgVersionInfo.txt")));
        string resLst = File.ReadAllText(g.Disk("PkgUpdateInfo.txt"));
        Assert.Contains(Game.Md5("alpha 22"), resLst);
        Assert.DoesNotContain(Game.Md5("alpha 1"), resLst);
        // The three-argument progress event ends with 8 of 8 bytes.
        Assert.Equal((8, 8), (done, all));
    }

    [Fact]
    public void PatchIsTakenOnlyWhenItsFourthNumberIsHigher() {
        string patchInfo = g.Server.PublishPatch("patch", "1.1.0.0", new Dictionary<string, string> { ["a.txt"] = "alpha 22" });
        Assert.Equal(JG_STEP.DoNotUpdateRes, g.Start(pkgInfo, patchInfo));
    }
}

public class NextStartTests : IDisposable {
    private readonly Game g = new();
    private readonly string pkgInfo, patchInfo;

    public NextStartTests() {
        pkgInfo = g.Server.PublishPkg("full", "1.0.0.1", new Dictionary<string, string> { ["a.txt"] = "alpha 1", ["b.txt"] = "bravo", ["c.txt"] = "charlie" });
        patchInfo = g.Server.PublishPatch("patch", "1.0.0.1", new Dictionary<string, string>());
    }

    public void Dispose() => g.Dispose();

    private string Saved(string fn) => Path.Combine(g.PkgDir, fn);

    // 1.0.0.2 of the package: only a.txt changed.
    private string PublishNewerPkg() => g.Server.PublishPkg("full2", "1.0.0.2", new Dictionary<string, string> { ["a.txt"] = "alpha 2", ["b.txt"] = "bravo", ["c.txt"] = "charlie" });

    private void DownloadOne(string fn) {
        bool? got = null;
        g.YG.RuntimeDL(fn, ok => got = ok);
        // A false result keeps the wait going until the 20-second timeout fails the test.
        g.WaitFor(() => got == true);
    }

    [Fact]
    public void NewerPackageFetchesOnlyTheChangedFiles() {
        g.Start(pkgInfo, patchInfo);
        g.DownloadAll();
        var old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // b.txt is back-dated, so an unchanged write time after the upgrade shows it was not
        // rewritten.
        File.SetLastWriteTimeUtc(Saved("b.txt"), old);
        string newPkgInfo = PublishNewerPkg();

        g.Start(newPkgInfo, patchInfo);
        // Steps keeps the steps of both starts, since the same Game and queue are reused.
        Assert.Contains(JG_STEP.UpgradeNorPkg, g.Steps);
        g.DownloadAll();

        Assert.Equal("alpha 2", File.ReadAllText(Saved("a.txt")));
        Assert.Equal(old, File.GetLastWriteTimeUtc(Saved("b.txt")));
    }

    [Fact]
    public void NewerPackageWithoutTheSavedListFetchesEveryFile() {
        g.Start(pkgInfo, patchInfo);
        g.DownloadAll();
        // Without the saved list, the newer package is still DoNotUpdateRes, and a.txt is
        // downloaded again with its new content.
        File.Delete(g.Disk("bgDLResInfo.txt"));
        string newPkgInfo = PublishNewerPkg();

        Assert.Equal(JG_STEP.DoNotUpdateRes, g.Start(newPkgInfo, patchInfo));
        g.DownloadAll();
        Assert.Equal("alpha 2", File.ReadAllText(Saved("a.txt")));
    }

    [Fact]
    public void InterruptedDownloadCountsFilesOnDiskAsDone() {
        g.Start(pkgInfo, patchInfo);
        DownloadOne("a.txt");

        g.Start(pkgInfo, patchInfo);
        // One of three files is on disk, so the new client starts at 1/3, checked to 3 decimals.
        Assert.Equal(1f / 3, g.YG.GetProgress(), 3);
        g.DownloadAll();
        Assert.Equal("charlie", File.ReadAllText(Saved("c.txt")));
    }

    [Fact]
    public void ReInitDeletesThePackageFolderAndInitsAgain() {
        g.Start(pkgInfo, patchInfo);
        DownloadOne("a.txt");

        g.YG.ReInit();
        // ReInit has deleted the package folder by the time it returns, before any frame runs.
        Assert.False(File.Exists(Saved("a.txt")));
        g.WaitFor(() => g.Steps.Count(s => s == JG_STEP.DoNotUpdateRes) == 2);
        Assert.Equal(2, g.Steps.Count(s => s == JG_STEP.InitSuccess));
    }
}

public class ErrorTests : IDisposable {
    private readonly Game g = new();

    public void Dispose() => g.Dispose();

    [Fact]
    public void ResourceNameOutsideTheFolderFailsInit() {
        // The name "../x" points outside the package folder; init fails, and nothing is written to
        // game/x.
        string pkgInfo = g.Server.PublishPkg("full", "1.0.0.1", new Dictionary<string, string> { ["a.txt"] = "alpha", ["../x"] = "evil" });
        string patchInfo = g.Server.PublishPatch("patch", "1.0.0.1", new Dictionary<string, string>());
        Assert.Equal(JG_STEP.InitFail, g.Start(pkgInfo, patchInfo));
        Assert.False(File.Exists(Path.Combine(g.Root, "game", "x")));
    }

    [Fact]
    public void ServerThatDoesNotAnswerFailsInit() {
        string pkgInfo = g.Server.PublishPkg("full", "1.0.0.1", new Dictionary<string, string> { ["a.txt"] = "alpha" });
        g.Server.Dispose();
        // The server is stopped before the start, and one address is used for both the package and
        // the patch info.
        Assert.Equal(JG_STEP.InitFail, g.Start(pkgInfo, pkgInfo));
    }

    [Fact]
    public void FileAnswered404IsSkippedAndTheDownloadFinishes() {
        string pkgInfo = g.Server.PublishPkg("full", "1.0.0.1", new Dictionary<string, string> { ["a.txt"] = "alpha" });
        string patchInfo = g.Server.PublishPatch("patch", "1.0.0.1", new Dictionary<string, string>());
        g.Start(pkgInfo, patchInfo);
        // The package is deleted after init, so its file requests get 404; the download still
        // finishes, with an empty folder.
        File.Delete(Path.Combine(g.Server.Dir, "full.pkg"));

        g.DownloadAll();
        Assert.Empty(Directory.GetFiles(g.PkgDir));
    }
}
