using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Security.Cryptography;

namespace SimpleSignman
{
    // Silent installer updater for the private feed. The feed is a plain folder
    // (or URL) holding a small update.json manifest plus the downloaded installer:
    //   { "version":"1.4.2", "notes":"…", "url":"<installer file/URL>", "sha256":"<hex>" }
    // Simple, and trivial for us to publish: copy the new installer +
    // update.json to the share and everyone's app notices. Versions compare as
    // MAJOR.MINOR.BUILD and the build number increases with every release, so
    // this works between 0.1.x releases exactly like between 0.2.x and 0.3.0.
    public static class Updater
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

        // MAJOR.MINOR.BUILD triple of the running assembly.
        public static Version Current
        {
            get
            {
                Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version
                    ?? new Version(0, 0, 0);
                return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
            }
        }

        private static bool IsUrl(string s)
            => s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
               s.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        // Resolve a feed location into the manifest URL/path: a folder gets
        // "update.json" appended, an exact *.json path is used as-is.
        private static string ManifestLocation(string feed)
        {
            // Trim AND unquote: Ctrl+C → Ctrl+V sometimes drags the surrounding "..."
            // into the text (especially for file:// URLs), which would otherwise fail.
            feed = feed.Trim().Trim('"');
            if (IsUrl(feed))
                return feed.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                    ? feed
                    : feed.TrimEnd('/') + "/update.json";
            if (Directory.Exists(feed))
                return Path.Combine(feed, "update.json");
            // Anything else (unquoted path with spaces, bare host, …) returns as-is
            // and the subsequent read throws.
            return feed;
        }

        // Returns the manifest when a newer installer is published, otherwise null;
        // throws on access errors.
        public static async Task<UpdateInfo> CheckAsync(string feed)
        {
            if (string.IsNullOrWhiteSpace(feed)) throw new InvalidOperationException("No update feed configured.");
            string loc = ManifestLocation(feed);
            string json = IsUrl(loc)
                ? await Http.GetStringAsync(loc)
                : await File.ReadAllTextAsync(loc);
            var info = JsonSerializer.Deserialize<UpdateInfo>(
                           json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                       ?? throw new InvalidDataException("Empty update manifest.");
            info.Manifest = loc;
            if (!Version.TryParse(info.Version, out Version? v))
                throw new InvalidDataException("Update manifest has no valid version.");
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build)) > Current ? info : null;
        }

        // Downloads the installer to a temp folder, reporting percent-complete.
        public static async Task<string> DownloadAsync(UpdateInfo i, Action<int> progress)
        {
            // The installer is run silently, so a manifest that names no checksum is refused.
            if (string.IsNullOrWhiteSpace(i.Sha256))
                throw new InvalidDataException("The update manifest gives no checksum for the installer.");
            string dir = Path.Combine(Path.GetTempPath(), "ssg-update");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, $"SimpleSignman-{i.Version}-setup.exe");

            // Can live directly next to the manifest (absolute, or relative to it).
            if (IsUrl(i.Url) || IsUrl(i.Manifest))
            {
                Uri src = IsUrl(i.Url)
                    ? new Uri(i.Url)
                    : new Uri(new Uri(i.Manifest), i.Url);
                using var resp = await Http.GetAsync(src, HttpCompletionOption.ResponseHeadersRead);
                resp.EnsureSuccessStatusCode();
                long total = resp.Content.Headers.ContentLength ?? -1;
                await using Stream net = await resp.Content.ReadAsStreamAsync();
                await using (var output = File.Create(file))
                {
                    var buf = new byte[81920];
                    long read = 0; int n;
                    while ((n = await net.ReadAsync(buf)) > 0)
                    {
                        await output.WriteAsync(buf.AsMemory(0, n));
                        read += n;
                        if (total > 0) progress((int)(read * 100 / total));
                    }
                }
            }
            else
            {
                string src = Path.IsPathRooted(i.Url) ? i.Url : Path.Combine(Path.GetDirectoryName(i.Manifest)!, i.Url);
                await Task.Run(() => File.Copy(src, file, overwrite: true));
                progress(100);
            }

            string got;
            await using (Stream fs = File.OpenRead(file))
            {
                byte[] hash = await SHA256.HashDataAsync(fs);
                got = Convert.ToHexString(hash);
            }
            if (!got.Equals(i.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(file);
                throw new InvalidDataException("Downloaded installer checksum did not match the feed.");
            }
            return file;
        }

        // Launches the installer silently.
        // The caller is expected to shut the app down right after.
        public static void RunInstaller(string file)
        {
            var psi = new ProcessStartInfo(file, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART")
            {
                UseShellExecute = true
            };
            Process.Start(psi);
        }
    }
}
