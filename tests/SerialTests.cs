using System.Diagnostics;
using System.Runtime.CompilerServices;
using Xunit;

namespace SimpleSignman.Tests;

/// <summary>Serial against the stand-in cutter of stubs/cutter.py on a pseudo-terminal.</summary>
public sealed class SerialTests : IDisposable
{
    readonly string record = Path.GetTempFileName();
    Process? cutter;

    /// <summary>Starts the stand-in at the given speed and returns its port, /dev/pts/N.</summary>
    string Cutter(int speed, [CallerFilePath] string here = "")
    {
        // CallerFilePath is fixed when the code is compiled. Two directory levels up from this
        // source file is the folder that contains stubs, so the source tree must be present
        // wherever the tests run.
        var stub = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(here))!, "stubs", "cutter.py");
        cutter = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { stub, record, speed.ToString() },
            RedirectStandardOutput = true })!;
        return cutter.StandardOutput.ReadLine()!;
    }

    /// <summary>Settings as the window saves them; the hidden string table gives the defaults, so none is used.</summary>
    static AppSettings Link(string port)
    {
        // GetUninitializedObject skips constructors and field initializers, so only the six fields
        // set on the next line have values.
        var s = (AppSettings)RuntimeHelpers.GetUninitializedObject(typeof(AppSettings));
        (s.Port, s.Baud, s.DataBits, s.Parity, s.StopBits, s.Handshake) = (port, 4800, 8, "None", "One", Tip.Handshake1);
        return s;
    }

    /// <summary>Runs a scan until a line starting with the given text arrives, and returns every line.</summary>
    static async Task<List<string>> ScanUntil(string port, string until)
    {
        var lines = new List<string>();
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Scan returns quietly once cancelled, so stopping at the first matching line ends the
        // task normally; the 20-second timeout bounds a scan that never sees that line.
        await Serial.Scan(port, false, l => { lines.Add(l); if (l.StartsWith(until)) stop.Cancel(); }, stop.Token);
        return lines;
    }

    public void Dispose()
    {
        cutter?.Kill();
        File.Delete(record);
    }

    [Fact]
    public async Task Scan_finds_the_cutter_at_its_own_speed_only()
    {
        var port = Cutter(4800);
        var lines = await ScanUntil(port, "FOUND");
        // A quick scan tries only the first handshake, so a cutter at 4800 is tried at 1200, then
        // 2400, then 4800, where FOUND ends that port.
        Assert.Equal(new[] { $"TRY|{port}|1200|{Tip.Handshake1}", $"TRY|{port}|2400|{Tip.Handshake1}", $"TRY|{port}|4800|{Tip.Handshake1}" },
            lines.Where(l => l.StartsWith("TRY")));
        Assert.StartsWith($"FOUND|{port}|4800|8|None|One|\"STAND-IN CUTTER\"", lines.Last());
    }

    [Fact]
    public async Task Scan_reports_a_port_that_does_not_open()
    {
        var missing = Path.Combine(Path.GetTempPath(), "no-such-port");
        Assert.StartsWith($"BUSY|{missing}|", (await ScanUntil(missing, "BUSY")).Last());
    }

    [Fact]
    public async Task Send_writes_the_whole_file_to_the_cutter()
    {
        var file = Path.GetTempFileName();
        // The cast wraps modulo 256, so i = 40 gives 280, stored as 24. The 3000 bytes go out as
        // five 512-byte chunks and a final chunk of 440.
        var bytes = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(file, bytes);
        var lines = new List<string>();
        Assert.Equal(0, await Serial.Send(Link(Cutter(4800)), file, lines.Add, CancellationToken.None));
        // This waits at most 100 × 50 ms, five seconds, for the stub to record every byte.
        for (var i = 0; i < 100 && new FileInfo(record).Length < bytes.Length; i++) await Task.Delay(50);
        Assert.Equal(bytes, File.ReadAllBytes(record));
        Assert.DoesNotContain(lines, l => l.StartsWith("ERROR"));
        File.Delete(file);
    }

    [Fact]
    public async Task Send_to_a_missing_port_reports_an_error()
    {
        var file = Path.GetTempFileName();
        var lines = new List<string>();
        Assert.NotEqual(0, await Serial.Send(Link(Path.Combine(Path.GetTempPath(), "no-such-port")), file, lines.Add, CancellationToken.None));
        Assert.Contains(lines, l => l.StartsWith("ERROR\t"));
        File.Delete(file);
    }
}
