// Stand-in for the game's resource server: serves one folder over HTTP on 127.0.0.1 with Kestrel and
// the static files middleware (which answers Range requests itself), and publishes into that folder
// what YGame reads: packages, their info JSON and the order list.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace Stubs;

public sealed class ResServer : IDisposable {
    private readonly WebApplication mApp;
    public string Dir { get; }
    public string Url { get; }

    public ResServer(string dir) {
        Dir = Path.GetFullPath(dir);
        Directory.CreateDirectory(Dir);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        mApp = builder.Build();
        mApp.UseStaticFiles(new StaticFileOptions {
            FileProvider = new PhysicalFileProvider(Dir),
            ServeUnknownFileTypes = true,
        });
        mApp.StartAsync().GetAwaiter().GetResult();
        Url = mApp.Urls.First();
    }

    // Whole package: returns the address of its info JSON.
    public string PublishPkg(string name, string resVer, IDictionary<string, string> files, params string[] order) {
        var (pkgUrl, offset, size) = WritePkg(name, files);
        File.WriteAllLines(Path.Combine(Dir, name + ".order.txt"), order);
        return WriteInfo(name, new { resVer, pkgUrl, offset, size, useMd5 = true, crazyTask = 4, slientTask = 2, dlOrderUrl = Url + "/" + name + ".order.txt" });
    }

    // Patch package: returns the address of its info JSON.
    public string PublishPatch(string name, string resVer, IDictionary<string, string> files) {
        var (pkgUrl, offset, size) = WritePkg(name, files);
        return WriteInfo(name, new { resVer, pkgUrl, offset, size, resCnt = files.Count });
    }

    // The files back to back, then the resource list.
    private (string, long, long) WritePkg(string name, IDictionary<string, string> files) {
        using var pkg = new MemoryStream();
        var lst = new List<object>();
        foreach (var (fn, text) in files) {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            lst.Add(new { fn, md = Convert.ToHexStringLower(MD5.HashData(bytes)), offset = pkg.Length, size = bytes.LongLength });
            pkg.Write(bytes);
        }
        long offset = pkg.Length;
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(lst);
        pkg.Write(json);
        File.WriteAllBytes(Path.Combine(Dir, name + ".pkg"), pkg.ToArray());
        return (Url + "/" + name + ".pkg", offset, json.LongLength);
    }

    private string WriteInfo(string name, object info) {
        File.WriteAllText(Path.Combine(Dir, name + ".json"), JsonSerializer.Serialize(info));
        return Url + "/" + name + ".json";
    }

    public void Dispose() {
        mApp.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)mApp).Dispose();
    }
}
