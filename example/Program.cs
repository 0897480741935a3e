// The library as a game uses it, against the stand-in resource server in stubs/.
using System.Diagnostics;
using Stubs;
using TaldeRia;

// Each run gets its own temp root, which holds both the server folder and the game's folders.
string root = Path.Combine(Path.GetTempPath(), "talderia-example-" + Guid.NewGuid().ToString("N"));
using var server = new ResServer(Path.Combine(root, "server"));
// The trailing names c.txt and d.txt are written as the package's order list.
string pkgInfoUrl = server.PublishPkg("full", "1.0.0.1", new Dictionary<string, string> {
    ["a.txt"] = "alpha 1", ["b.txt"] = "bravo", ["c.txt"] = "charlie", ["d.txt"] = "delta",
}, "c.txt", "d.txt");
string patchInfoUrl = server.PublishPatch("patch", "1.0.0.2", new Dictionary<string, string> {
    ["a.txt"] = "alpha 2", ["b.txt"] = "bravo",
});
string pkgDir = Path.Combine(root, "game", "pkg");
string updateDir = Path.Combine(root, "game", "update");

YGame yg = YGame.Inst;
// The handlers are registered before Init so that the first step changes are seen too.
yg.RegStepChangeEvent(step => Console.WriteLine("step: " + step), true);
yg.RegProgressChangeEvent(p => Console.WriteLine($"download progress: {p:P0}"), true);
// The three-argument overload reports the patch update in bytes done and bytes in all.
yg.RegProgressChangeEvent((p, done, all) => Console.WriteLine($"update progress: {p:P0} ({done}/{all} bytes)"), true);
yg.Init(patchInfoUrl, updateDir, pkgInfoUrl, pkgDir);

// The game's frame loop, for at most 30 seconds.
var clock = Stopwatch.StartNew();
// clock starts once and is shared by every call, so 30 seconds bounds the whole run, not each
// wait.
bool Frames(Func<bool> until) {
    while (!until()) {
        if (clock.Elapsed > TimeSpan.FromSeconds(30)) return false;
        // The library is advanced one Update per frame; the sleep keeps the loop from spinning.
        yg.Update();
        Thread.Sleep(10);
    }
    return true;
}

Frames(() => yg.GetStep() is JG_STEP.NeeUpdateRes or JG_STEP.DoNotUpdateRes or JG_STEP.InitFail);
// A timeout also lands here, because init has then not succeeded.
if (!yg.IsInit) {
    Console.WriteLine("init failed: " + yg.GetStep());
    return 1;
}
if (yg.GetStep() == JG_STEP.NeeUpdateRes) {
    yg.StartUpdateResDL();
}
bool runtimeDone = false;
// With no patch due, IsInUpdate is already false and this returns at once.
if (Frames(() => !yg.IsInUpdate)) {
    yg.RuntimeDL("b.txt", ok => { Console.WriteLine("RuntimeDL b.txt: " + ok); runtimeDone = true; });
    yg.StartBgDL();
}
// Both the background download and the runtime callback must be done.
if (!Frames(() => yg.IsFinish && runtimeDone)) {
    Console.WriteLine("not finished in time: " + yg.GetStep());
    return 1;
}

foreach (string dir in new[] { pkgDir, updateDir }) {
    foreach (string file in Directory.GetFiles(dir).Order()) {
        Console.WriteLine($"{Path.GetRelativePath(root, file)}: {File.ReadAllText(file)}");
    }
}
Directory.Delete(root, true);
return 0;
