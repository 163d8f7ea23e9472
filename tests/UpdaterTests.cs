using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Xunit;

namespace SimpleSignman.Tests;

/// <summary>
/// Updater against a feed folder, read directly or served over HTTP on 127.0.0.1 by Serve.
/// </summary>
public class UpdaterTests
{
    static readonly byte[] Setup = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();
    static readonly Version Newer = new(Updater.Current.Major, Updater.Current.Minor, Updater.Current.Build + 1);

    // A feed folder holding setup.exe and an update.json that names it relative to the manifest.
    static string Feed(Version version, string sha256)
    {
        var dir = Directory.CreateTempSubdirectory("ssg-feed").FullName;
        File.WriteAllBytes(Path.Combine(dir, "setup.exe"), Setup);
        File.WriteAllText(Path.Combine(dir, "update.json"),
            $$"""{ "version": "{{version}}", "notes": "Fixes", "url": "setup.exe", "sha256": "{{sha256}}" }""");
        return dir;
    }

    // Serves the folder's files on a free port of 127.0.0.1 until closed; returns the feed URL.
    static (HttpListener, string) Serve(string dir)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var http = new HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var c = await http.GetContextAsync();
                var path = Path.Combine(dir, c.Request.Url!.AbsolutePath.TrimStart('/'));
                if (File.Exists(path)) c.Response.Close(File.ReadAllBytes(path), false);
                else { c.Response.StatusCode = 404; c.Response.Close(); }
            }
        });
        return (http, url);
    }

    // Runs against the folder itself or its HTTP address, then removes the folder.
    static async Task<T> Through<T>(bool overHttp, string dir, Func<string, Task<T>> run)
    {
        var (http, feed) = overHttp ? Serve(dir) : (null, dir);
        try { return await run(feed); }
        finally { http?.Close(); Directory.Delete(dir, true); }
    }

    [Theory, InlineData(false), InlineData(true)]
    public async Task NewerVersionIsFoundAndDownloadedWithMatchingChecksum(bool overHttp)
    {
        var dir = Feed(Newer, Convert.ToHexString(SHA256.HashData(Setup)).ToLowerInvariant());
        int last = -1;
        var file = await Through(overHttp, dir, async feed =>
        {
            var info = await Updater.CheckAsync(feed);
            Assert.NotNull(info);
            Assert.Equal(Newer.ToString(), info.Version);
            return await Updater.DownloadAsync(info, p => last = p);
        });
        Assert.Equal(Setup, File.ReadAllBytes(file));
        Assert.Equal(100, last);
        File.Delete(file);
    }

    // A wrong checksum, and a manifest that gives none at all.
    [Theory, InlineData(false, "00"), InlineData(true, "00"), InlineData(false, "")]
    public async Task WrongOrMissingChecksumThrowsAndLeavesNoFile(bool overHttp, string sha256)
    {
        var dir = Feed(Newer, sha256);
        var error = await Through(overHttp, dir, async feed =>
            await Record.ExceptionAsync(async () => await Updater.DownloadAsync((await Updater.CheckAsync(feed))!, _ => { })));
        Assert.IsType<InvalidDataException>(error);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "ssg-update", $"SimpleSignman-{Newer}-setup.exe")));
    }

    [Theory, InlineData(false), InlineData(true)]
    public async Task RunningVersionGivesNoUpdate(bool overHttp)
    {
        var dir = Feed(Updater.Current, "");
        Assert.Null(await Through(overHttp, dir, Updater.CheckAsync));
    }
}
