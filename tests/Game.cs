using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Stubs;
using TaldeRia;

namespace TaldeRia.Tests;

// One game client (a new YGame with its own folders) and the stand-in server it downloads from.
public sealed class Game : IDisposable {
    public readonly string Root = Path.Combine(Path.GetTempPath(), "talderia-test-" + Guid.NewGuid().ToString("N"));
    public readonly ResServer Server;
    public YGame YG;
    public readonly ConcurrentQueue<JG_STEP> Steps = new();

    public Game() {
        Server = new ResServer(Path.Combine(Root, "server"));
    }

    public string PkgDir => Path.Combine(Root, "game", "pkg");
    public string UpdateDir => Path.Combine(Root, "game", "update");
    public string Disk(string name) => Path.Combine(Root, "game", name);

    public static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));

    // A new client started as the game starts it; returns when init has ended.
    public JG_STEP Start(string pkgInfoUrl, string patchInfoUrl) {
        YG = new YGame();
        YG.RegStepChangeEvent(Steps.Enqueue, true);
        YG.Init(patchInfoUrl, UpdateDir, pkgInfoUrl, PkgDir);
        WaitFor(() => YG.GetStep() is JG_STEP.NeeUpdateRes or JG_STEP.DoNotUpdateRes or JG_STEP.InitFail);
        return YG.GetStep();
    }

    // Runs the game's frames (Update) until cond holds; fails after 20 seconds.
    public void WaitFor(Func<bool> cond, bool frames = true) {
        var clock = Stopwatch.StartNew();
        while (!cond()) {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out at step " + YG.GetStep());
            if (frames) YG.Update();
            Thread.Sleep(5);
        }
    }

    // Background download on the library's own task, until its files are saved.
    public void DownloadAll() {
        YG.StartBgDL();
        YG.StartTask();
        WaitFor(() => YG.IsFinish && !File.Exists(Disk("lastDLVersion.txt")), frames: false);
    }

    public void Dispose() {
        Server.Dispose();
        Directory.Delete(Root, true);
    }
}
