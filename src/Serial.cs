/*
 * Talks to the cutter over a serial port. Scan looks for it: it opens the preferred port and then
 * every other one and, at each speed and handshake it tries, sends the HP-GL identification query
 * "OI;", which a cutter answers with a line of text ending in a carriage return. What it sees goes
 * out as the pipe-separated lines PlotterWindow.DoScan reads. Send writes a file to the port with
 * the saved link settings. Dialogs.PortSetupGuide tells how to connect the cutter and find its port.
 */
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace SimpleSignman;

public static class Serial
{
    /// <summary>The speeds of the window's speed box; a quick scan tries the first six.</summary>
    static readonly int[] Speeds = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

    /// <summary>The ports the system lists, COM2 before COM10.</summary>
    public static string[] PortNames() => SerialPort.GetPortNames().Distinct()
        .OrderBy(n => n.Length).ThenBy(n => n, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Reports TRY|port|speed|handshake before each try, BUSY|port|error for a port that does not
    /// open, FOUND|port|speed|data bits|parity|stop bits|note when a cutter answers (that port's
    /// other settings are then not tried), PORT|port|description|answers|vid:pid for a port where
    /// none did (answers counts replies that were not a cutter's) and ERROR|port: error when a port
    /// fails after opening. A quick scan tries the first handshake, a deep one all four. A
    /// cancelled scan stops quietly.
    /// </summary>
    public static Task Scan(string? preferred, bool deep, Action<string> report, CancellationToken ct) => Task.Run(() =>
    {
        string[] shakes = deep ? [Tip.Handshake1, Tip.Handshake2, Tip.Handshake3, "None"] : [Tip.Handshake1];
        var tries = (from baud in deep ? Speeds : Speeds[..6] from shake in shakes select (baud, shake)).ToList();
        foreach (var name in new[] { preferred }.Concat(PortNames()).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (ct.IsCancellationRequested) return;
            SerialPort port;
            try { port = new SerialPort(name) { ReadTimeout = 500, WriteTimeout = 1000 }; port.Open(); }
            catch (Exception ex) { report($"BUSY|{name}|{ex.Message}"); continue; }
            try
            {
                using (port)
                {
                    var (answers, hit) = (0, false);
                    foreach (var (baud, shake) in tries)
                    {
                        if (ct.IsCancellationRequested) return;
                        report($"TRY|{name}|{baud}|{shake}");
                        port.BaudRate = baud;
                        port.Handshake = Enum.Parse<Handshake>(shake, true);
                        var reply = Ask(port);
                        if (reply.Length > 1 && reply[^1] == '\r' && reply[..^1].All(c => c >= ' ' && c < 127))
                        {
                            report($"FOUND|{name}|{baud}|{port.DataBits}|{port.Parity}|{port.StopBits}|\"{reply.Trim().Replace('|', '/')}\" at {baud} speed, handshake {shake}");
                            hit = true;
                            break;
                        }
                        if (reply.Length > 0) answers++;
                    }
                    if (!hit)
                    {
                        var (what, usb) = Device(name);
                        report($"PORT|{name}|{what}|{answers}|{usb}");
                    }
                }
            }
            catch (Exception ex) { report($"ERROR|{name}: {ex.Message}"); }
        }
    });

    /// <summary>Sends the identification query and returns what came back, "" when nothing did.</summary>
    static string Ask(SerialPort port)
    {
        var reply = new StringBuilder();
        port.DiscardInBuffer();
        try
        {
            port.Write("OI;");
            // A device that keeps talking is cut off after 80 characters.
            while (reply.Length < 80 && (reply.Length == 0 || reply[^1] != '\r')) reply.Append((char)port.ReadByte());
        }
        catch (TimeoutException) { }
        return reply.ToString();
    }

    /// <summary>
    /// The name Windows gives a USB port and its vendor:product id ("0403:6001"), from the device's
    /// entry under Enum\USB or Enum\FTDIBUS; blank elsewhere or when the port is not found.
    /// </summary>
    static (string what, string usb) Device(string port)
    {
        if (!OperatingSystem.IsWindows()) return ("", "");
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum");
            foreach (var bus in new[] { "USB", "FTDIBUS" })
            {
                using var b = root?.OpenSubKey(bus);
                foreach (var id in b?.GetSubKeyNames() ?? [])
                {
                    var m = Regex.Match(id, "VID_([0-9A-F]{4}).PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
                    using var k = b!.OpenSubKey(id);
                    foreach (var one in m.Success ? k?.GetSubKeyNames() ?? [] : [])
                    {
                        using var d = k!.OpenSubKey(one);
                        using var p = d?.OpenSubKey("Device Parameters");
                        if (string.Equals(p?.GetValue("PortName") as string, port, StringComparison.OrdinalIgnoreCase))
                            return (d!.GetValue("FriendlyName") as string ?? "", $"{m.Groups[1].Value}:{m.Groups[2].Value}".ToUpperInvariant());
                    }
                }
            }
        }
        catch { }
        return ("", "");
    }

    /// <summary>
    /// Writes the file to the port with the saved link settings. Returns 0 when the whole file was
    /// written; otherwise 1, after an "ERROR\t…" line (the port or file could not be used) or a
    /// "NOTE\t…" line (the cutter stopped taking data, or ct stopped the send).
    /// </summary>
    public static Task<int> Send(AppSettings s, string file, Action<string> line, CancellationToken ct) => Task.Run(() =>
    {
        var sent = 0;
        try
        {
            var data = File.ReadAllBytes(file);
            using var port = new SerialPort(s.Port, s.Baud, Enum.Parse<Parity>(s.Parity, true), s.DataBits,
                Enum.Parse<StopBits>(s.StopBits, true)) { Handshake = Enum.Parse<Handshake>(s.Handshake, true), WriteTimeout = 30000 };
            port.Open();
            // Cancelling closes the port, which also ends a write the handshake is holding back.
            using var stop = ct.Register(port.Close);
            for (; sent < data.Length; sent += Math.Min(512, data.Length - sent))
                port.Write(data, sent, Math.Min(512, data.Length - sent));
            line($"NOTE\t{sent} bytes sent to {s.Port} at {s.Baud}");
            return 0;
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            line($"NOTE\tstopped after {sent} bytes");
            return 1;
        }
        catch (TimeoutException)
        {
            line($"NOTE\tthe cutter took {sent} bytes and then no more for 30 seconds; check its handshake");
            return 1;
        }
        catch (Exception ex)
        {
            line("ERROR\t" + ex.Message);
            return 1;
        }
    });
}

/// <summary>Small windows for the cutter's link.</summary>
internal static class Dialogs
{
    /// <summary>Tells how to connect and power the cutter and find its port.</summary>
    public static void PortSetupGuide(Window owner)
    {
        var w = new Window { SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize };
        RemoteUi.Style(w, owner, "Connecting the cutter", 460);
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(RemoteUi.Text("Before the cutter can be found:", bold: true));
        foreach (var step in new[]
        {
            "1. Connect the cutter to this computer with its cable: a serial cable to a COM port, or its USB "
                + "cable. A USB cable needs its driver; Windows installs it the first time the cable is "
                + "plugged in, or it comes with the cutter.",
            "2. Switch the cutter on, load the vinyl and wait until its panel shows it is ready, not in a menu.",
            "3. Find its port: open Device Manager and look under \"Ports (COM & LPT)\". Unplug the cable and "
                + "plug it in again: the entry that goes and comes back is the cutter, eg \"USB Serial Port (COM4)\".",
            "4. Type that port in the Port box and choose Find the cutter. If nothing answers, tick "
                + $"{Tip.DeepScanShort}: the search then tries every speed and handshake."
        })
            panel.Children.Add(RemoteUi.Text(step, top: 8));
        panel.Children.Add(RemoteUi.Row(RemoteUi.Button("OK", w.Close, true)));
        w.Content = panel;
        w.ShowDialog();
    }
}
