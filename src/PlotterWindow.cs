/*
 * Builds, in code, a dialog that finds the cutter's serial port and stores the link settings. The
 * constructor lays out a six-row grid and wires the buttons. Find runs DoScan, which turns
 * pipe-separated lines from Serial.Scan into feed rows through Add and keeps the first hit in
 * chosen. Look at port runs DoTest, which saves the typed fields and sends a small probe file
 * through Serial.Send. Explain turns raw port errors into a title and hint for both paths, and
 * both closing buttons end in Apply, which saves through Commit. The cts field is non-null only
 * while a scan runs; a second Find click or closing the window cancels it.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;

namespace SimpleSignman;

/// <summary>
/// Finds the cutter's serial port: Find scans the ports and reports what answered,
/// "Look at port" tests only the selected one, and the chosen link settings are stored.
/// </summary>
public sealed class PlotterWindow : Window
{
    /// <summary>
    /// Feed colours: Good for hits, Bad for failures, Warn for partial or refused answers, and Info
    /// for neutral rows and every detail line.
    /// </summary>
    static readonly Brush Good = new SolidColorBrush(Color.FromRgb(0x1B, 0x7F, 0x3B));
    static readonly Brush Bad = new SolidColorBrush(Color.FromRgb(0xB4, 0x23, 0x18));
    static readonly Brush Warn = new SolidColorBrush(Color.FromRgb(0x9A, 0x5B, 0x00));
    static readonly Brush Info = new SolidColorBrush(Color.FromRgb(0x44, 0x4B, 0x55));

    readonly AppSettings settings;
    /// <summary>
    /// The port box is editable, so a port that Serial.PortNames did not list can still be typed
    /// and tested.
    /// </summary>
    readonly ComboBox ports = new() { Width = 110, IsEditable = true, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
    readonly ComboBox baud = new() { Width = 84, Height = 28, IsEditable = true, VerticalContentAlignment = VerticalAlignment.Center };
    readonly ComboBox handshake = new() { Width = 150, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
    readonly CheckBox deep = new() { Content = Tip.DeepScanShort, VerticalAlignment = VerticalAlignment.Center };
    readonly ListBox feed = new() { BorderBrush = new SolidColorBrush(Color.FromRgb(0xC8, 0xCD, 0xD3)),
        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
    readonly Button scan = new() { Content = "Find the cutter", MinWidth = 140, Height = 30, Padding = new Thickness(10, 0, 10, 0),
        FontWeight = FontWeights.SemiBold };
    readonly Button test = new() { Content = "Look at port", MinWidth = 120, Height = 30,
        Padding = new Thickness(10, 0, 10, 0),
        ToolTip = "Look at the selected port only, without scanning everything" };
    readonly Button use = new() { Content = Tip.Use, MinWidth = 140, Height = 30, IsEnabled = false,
        Margin = new Thickness(0, 0, 8, 0) };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray,
        VerticalAlignment = VerticalAlignment.Center };
    readonly ProgressBar busy = new() { IsIndeterminate = true, Height = 4, Visibility = Visibility.Collapsed,
        Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// cts doubles as the "scan running" flag for DoScan's re-entry check; chosen holds port,
    /// speed, data bits, parity and stop bits from the first FOUND line, and only Apply(fromResult:
    /// true) reads it.
    /// </summary>
    CancellationTokenSource? cts;
    (string port, int baud, int data, string parity, string stop)? chosen;

    public PlotterWindow(Window? owner, AppSettings s)
    {
        settings = s;
        Owner = owner;
        Title = "Find the cutter";
        Width = 620;
        Height = 640;
        MinWidth = 520;
        MinHeight = 440;
        // Never taller than the screen this opens on.
        var workArea = SystemParameters.WorkArea;
        // Math.Max keeps the cap from dropping below MinHeight; a work area 700 high gives a cap
        // of 680, one 400 high still gives 440.
        MaxHeight = Math.Max(440, workArea.Height - 20);
        ResizeMode = ResizeMode.CanResizeWithGrip;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(0xF3, 0xF3, 0xF3));
        FontFamily = new FontFamily(Fonts.Ui);
        FontSize = 13;

        var panel = new Grid { Margin = new Thickness(16) };
        // Only row 3, the result feed, takes the star height, so it absorbs all resizing while the
        // other rows stay at their natural height.
        for (var i = 0; i < 6; i++) panel.RowDefinitions.Add(new RowDefinition
        { Height = i == 3 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

        var intro = new TextBlock { Text = Tip.Intro, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12) };
        Grid.SetRow(intro, 0); panel.Children.Add(intro);

        var row1 = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row1.Children.Add(Label("Port"));
        foreach (var name in Serial.PortNames()) ports.Items.Add(name);
        ports.Text = s.Port;
        ports.ToolTip = Tip.Port;
        row1.Children.Add(ports);
        scan.Margin = new Thickness(12, 0, 12, 0);
        row1.Children.Add(scan);
        row1.Children.Add(deep);
        Grid.SetRow(row1, 1); panel.Children.Add(row1);

        var progress = new StackPanel { Margin = new Thickness(0, 10, 0, 8) };
        progress.Children.Add(status);
        progress.Children.Add(busy);
        status.Text = Tip.Ready;
        Grid.SetRow(progress, 2); panel.Children.Add(progress);

        ScrollViewer.SetHorizontalScrollBarVisibility(feed, ScrollBarVisibility.Disabled);
        Grid.SetRow(feed, 3); panel.Children.Add(feed);

        var row2 = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        row2.Children.Add(Label("Speed"));
        foreach (var b in new[] { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 }) baud.Items.Add(b);
        // The speed box is editable, so a typed speed outside the list is kept as text and parsed
        // later in Commit.
        baud.Text = s.Baud.ToString();
        row2.Children.Add(baud);
        row2.Children.Add(Label("Connection"));
        foreach (var h in new[] { Tip.Handshake1, Tip.Handshake2, Tip.Handshake3, "None" }) handshake.Items.Add(h);
        handshake.SelectedItem = s.Handshake;
        // A saved handshake that is not one of the four items leaves SelectedItem null, so the
        // first item is selected instead.
        if (handshake.SelectedItem == null) handshake.SelectedIndex = 0;
        row2.Children.Add(handshake);
        test.Margin = new Thickness(12, 0, 0, 0);
        row2.Children.Add(test);
        Grid.SetRow(row2, 4); panel.Children.Add(row2);

        var buttons = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
        var noCutter = new Button { Content = "No cutter shows", MinWidth = 110, Height = 30,
            Padding = new Thickness(10, 0, 10, 0) };
        noCutter.Click += (_, _) => Dialogs.PortSetupGuide(this);
        var website = new Button { Content = "More about this", MinWidth = 110, Height = 30,
            Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(10, 0, 10, 0),
            ToolTip = "Opens the help page in your browser" };
        website.Click += (_, _) =>
        {
            // The browser is opened through the shell; any failure to launch it is swallowed so
            // the dialog stays open.
            try { Process.Start(new ProcessStartInfo("https://www.cutter-help.example/") { UseShellExecute = true }); }
            catch { }
        };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, Height = 30, IsCancel = true };
        // With LastChildFill off, cancel is docked first at the far right and use lands just to
        // its left, while noCutter and website stack from the left edge.
        DockPanel.SetDock(noCutter, Dock.Left); DockPanel.SetDock(website, Dock.Left);
        DockPanel.SetDock(cancel, Dock.Right); DockPanel.SetDock(use, Dock.Right);
        buttons.Children.Add(noCutter); buttons.Children.Add(website);
        buttons.Children.Add(cancel); buttons.Children.Add(use);
        Grid.SetRow(buttons, 5); panel.Children.Add(buttons);

        Content = panel;

        // With no saved port, the setup guide opens once the window has loaded, so it can use this
        // window as its owner.
        if (string.IsNullOrEmpty(s.Port)) Loaded += (_, _) => Dialogs.PortSetupGuide(this);

        scan.Click += async (_, _) => await DoScan();
        test.Click += async (_, _) => await DoTest();
        use.Click += (_, _) => Apply(fromResult: true);
        cancel.Click += (_, _) => Apply(fromResult: false);
        // Closing cancels a running scan; Serial.Scan receives cts.Token, so the scan stops
        // instead of posting rows to a closed window.
        Closing += (_, _) => cts?.Cancel();
    }

    static TextBlock Label(string t) => new()
    { Text = t, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };

    /// <summary>
    /// Each feed entry is a two-column grid: a 26-wide icon cell and a wrapping body holding the
    /// bold or normal text plus an optional smaller grey detail line.
    /// </summary>
    void Add(string icon, string text, Brush colour, bool bold = false, string? detail = null)
    {
        var row = new Grid { Margin = new Thickness(2, 3, 2, 3) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new TextBlock { Text = icon, Foreground = colour, FontWeight = FontWeights.Bold,
            FontSize = 15, VerticalAlignment = VerticalAlignment.Top });

        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = text, Foreground = colour,
            TextWrapping = TextWrapping.Wrap, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal });
        if (detail != null) body.Children.Add(new TextBlock { Text = detail, Foreground = Info,
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 2, 0, 0) });
        Grid.SetColumn(body, 1); row.Children.Add(body);

        feed.Items.Add(row);
        // Scrolling to the new row keeps the newest result visible as a scan streams in many rows.
        feed.ScrollIntoView(row);
    }

    /// <summary>
    /// Reads the vendor id before the colon: "0403:6001" gives vid "0403" and returns " USB
    /// 0403:6001 - an FTDI cable - the plotter's usual USB interface". An unknown vid falls back to
    /// the generic adapter text, and a blank input returns "".
    /// </summary>
    static string ChipHint(string vidpid)
    {
        if (string.IsNullOrWhiteSpace(vidpid)) return "";
        var vid = vidpid.Split(':')[0];
        var chip = vid == "0403" ? "an FTDI cable - the plotter's usual USB interface"
            : vid == "067B" ? "a Prolific cable - the plotter's usual USB interface"
            : vid == "1A86" ? "a CH340 cable"
            : vid == "10C4" ? "a CP210x cable"
            : vid == "2341" ? "an Arduino - the controller people retrofit for port-powered gear"
            : vid == "0D28" ? "a BBC micro:bit development board"
            : "a USB-serial adapter";
        return $" USB {vidpid} - {chip}";
    }

    /// <summary>
    /// Fills the feed with fixed rows showing the info, error and success styles, and runs Explain
    /// and ChipHint on fixed inputs.
    /// </summary>
    internal void DemoFill()
    {
        Add("ℹ", "COM3 - 2 cables could be this plotter. Each was opened for real:", Info, bold: true,
            detail: ChipHint("0403:6001"));
        var (title, detail) = Explain("COM4", "Access to the port 'COM4' is denied.");
        Add("✗", title, Bad, bold: true, detail: detail);
        Add("✓", "The cutter is on COM4 at 9600 speed.", Good, bold: true,
            detail: $" Cables: FTDI cable; 1.07. At 1200 nothing answered, at 2400 nothing"
                + $" answered, it was answering at 9600. It needs: Xon/Xoff.");
        status.Text = Tip.Unavailable;
    }

    /// <summary>Turns a raw port error into a short title and a hint on what to do.</summary>
    static (string title, string detail) Explain(string port, string raw)
    {
        // The checks run in order, and the first match wins. "Access to the port 'COM4' is
        // denied." contains "access", so it becomes "COM4 is in use" before the "not found" or
        // "power" checks are reached.
        var err = raw ?? "";
        if (err.Contains("access", StringComparison.OrdinalIgnoreCase))
            return ($"{port} is in use", "another program has this port open (eg a USB shell). "
                + "Close that and run the test again.");
        if (err.Contains("not found", StringComparison.OrdinalIgnoreCase)
            || err.Contains("cannot find", StringComparison.OrdinalIgnoreCase))
            return ($"{port} does not exist", "choose a port from the list.");
        if (err.Contains("power", StringComparison.OrdinalIgnoreCase)
            || err.Contains("function", StringComparison.OrdinalIgnoreCase))
            return ($"{port} is switched off", "switch on your cutting machine, then "
                + "choose Find again.");
        // Anything unmatched keeps the raw message, trimmed, as the hint.
        return ($"{port} did not open correctly", err.Trim());
    }

    /// <summary>
    /// Writes the typed port, speed and handshake to settings and saves them. DoTest relies on
    /// this, because it sends using settings, not the controls.
    /// </summary>
    void Commit()
    {
        settings.Port = ports.Text.Trim();
        // Text that does not parse leaves the previously saved speed untouched.
        if (int.TryParse(baud.Text, out var b)) settings.Baud = b;
        settings.Handshake = handshake.SelectedItem?.ToString() ?? Tip.Handshake1;
        settings.Save();
    }

    /// <summary>
    /// Applies whatever has been typed. "Use this port" also applies the link settings
    /// that Find worked out.
    /// </summary>
    void Apply(bool fromResult)
    {
        // The typed fields are always saved first. Only for Use this port, with a FOUND result in
        // chosen, are they overwritten with the scan's five link values and saved again. A port
        // confirmed by DoTest alone never sets chosen, so Use then keeps just the typed values.
        Commit();
        if (fromResult && chosen is { } c)
        {
            settings.Port = c.port; settings.Baud = c.baud; settings.DataBits = c.data;
            settings.Parity = c.parity; settings.StopBits = c.stop;
            settings.Save();
        }
        // Both buttons set DialogResult to true, which closes the dialog.
        DialogResult = true;
    }

    /// <summary>
    /// Scan stays enabled while a scan runs, because then it works as the Stop button for DoScan;
    /// during a probe it is disabled, as Test is during a scan, so a probe and a scan cannot run
    /// together.
    /// </summary>
    void SetBusy(bool on)
    {
        busy.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        scan.IsEnabled = !on || cts != null;
        test.IsEnabled = !on;
    }

    async Task DoTest()
    {
        // An empty port box is caught here before anything is saved or sent.
        if (string.IsNullOrWhiteSpace(ports.Text))
        {
            Add("⛔", "Choose a port first (eg COM4).", Warn);
            return;
        }
        Commit();

        // The probe file goes in its own folder under the temp path and is overwritten on each
        // test. CreateDirectory does nothing if the folder already exists.
        var probe = Path.Combine(Path.GetTempPath(), Branding.Slug, "port.bmp");
        Directory.CreateDirectory(Path.GetDirectoryName(probe)!);
        File.WriteAllText(probe, "P1\n1 1\n0\n");

        SetBusy(true);
        status.Text = $"Checking {settings.Port} at {settings.Baud}...";
        string? error = null;
        var note = "";
        try
        {
            // The 15-second limit covers only this one send; it is separate from cts, so Stop and
            // window closing do not cancel a test.
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var code = await Serial.Send(settings, probe, l =>
            {
                // Driver lines are tab-tagged. The text after "ERROR\t" replaces any earlier
                // error, and every "NOTE\t" text is appended to note.
                if (l.StartsWith("ERROR\t")) error = l[6..];
                else if (l.StartsWith("NOTE\t")) note += l[5..];
            }, limit.Token);
            // A reported error wins over the exit code; only a zero code with no error counts as
            // success and enables Use this port.
            if (error != null)
            {
                var (title, detail) = Explain(settings.Port, error);
                Add("✗", title, Bad, bold: true, detail: detail);
            }
            else if (code == 0)
            {
                use.IsEnabled = true;
                Add("✓", $"{settings.Port} at {settings.Baud} writes to the cutter.", Good, bold: true,
                    detail: "Choose Use this port.");
            }
            else
                Add("⛔", $"Nothing on {settings.Port} writes to a cutter.",
                    Warn, bold: true,
                    detail: (note.Length > 0 ? "The driver said: " + note.Trim() + "." : "")
                      + " Run Find - it tries the other speeds and handshakes for you.");
        }
        catch (Exception ex) { Add("✗", "The test failed: " + ex.Message, Bad); }

        // Reached after success, a reported error and a caught exception alike, so the buttons are
        // always restored.
        SetBusy(false);
        status.Text = "Nothing was printed. If it reads back properly, nothing is broken.";
    }

    async Task DoScan()
    {
        // A click while a scan runs only cancels it; the running call finishes and resets the
        // button and cts itself.
        if (cts != null) { cts.Cancel(); return; }

        cts = new CancellationTokenSource();
        scan.Content = Tip.Stop;
        // Each scan starts with an empty feed and no choice, so Use this port cannot apply a
        // result from an earlier scan.
        feed.Items.Clear();
        use.IsEnabled = false;
        chosen = null;
        SetBusy(true);
        status.Text = "Searching";

        // A typed port is passed to the scan as preferred; a blank box passes null.
        var preferred = string.IsNullOrWhiteSpace(ports.Text) ? null : ports.Text.Trim();
        var foundAny = false;
        var openFailure = false;

        try
        {
            // Each reported line is posted to the window's Dispatcher, so every feed and status
            // change runs on the UI thread.
            await Serial.Scan(preferred, deep.IsChecked == true, line =>
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Lines are "TAG|field|field..." with the tag in f[0]; a tag not handled below
                    // is ignored.
                    var f = line.Split('|');
                    switch (f[0])
                    {
                        case "TRY":
                            status.Text = $"Trying {f[1]} at {f[2]} speed, {f[3]}...";
                            break;

                        case "PORT":
                        {
                            var what = f.Length > 2 && f[2].Length > 0 ? f[2] : "an unnamed device";
                            // Missing or non-numeric fields default to a generic name, zero
                            // answers and no hint. A device that answered at least once but not
                            // like a plotter gets a warning row instead of an info row.
                            var answers = f.Length > 3 && int.TryParse(f[3], out var n) ? n : 0;
                            var hint = ChipHint(f.Length > 4 ? f[4] : "");
                            if (answers != 0)
                                Add("!", f[1] + " - " + what, Warn, bold: true,
                                    detail: $"Answered {answers} time(s), but not like a plotter.{hint}".Trim());
                            else
                                Add("ℹ", f[1] + " - " + what, Info, bold: true, detail: hint.Length > 0 ? hint : null);
                            break;
                        }

                        case "BUSY":
                            // Any open failure changes the final status to Tip.Unavailable unless
                            // a FOUND line also arrives.
                            openFailure = true;
                            {
                                var (title, detail) = Explain(f[1], f.Length > 2 ? f[2] : "");
                                Add("✗", title, Bad, bold: true, detail: detail);
                            }
                            break;

                        // A port the driver refuses outright reads back as nothing - the same
                        // answer as a cable that is off. Saying so is the difference between
                        // "turn the cutter off and on" and naming the program that has the port.
                        case "OTHERAPP":
                            Add(Tip.IconProblem, f[1] + Tip.InUseWarn, Warn, detail: Tip.InUseDetail);
                            break;

                        case "FOREIGN":
                            Add("✗", "Their cutter's interface is on this computer", Bad, bold: true,
                                detail: "This program cannot talk to it; their software owns it.");
                            break;

                        case "FOUND":
                        {
                            foundAny = true;
                            // f[3] to f[5] become a compact framing code. For
                            // "FOUND|COM4|9600|8|None|One|..." the row reads "COM4 - 9600 speed,
                            // 8N1"; any stop value other than "One" shows as 2.
                            var detail = Tip.HitNote + f[6];
                            Add("✓", $"{f[1]} - {f[2]} speed, {f[3]}{f[4].Substring(0, 1)}{(f[5] == "One" ? "1" : "2")} - gave the expected answers.",
                                Good, bold: true, detail: detail);

                            // Only the first hit is kept and copied into the port and speed boxes;
                            // later hits are listed but do not change the choice.
                            if (chosen == null)
                            {
                                chosen = (f[1], int.Parse(f[2]), int.Parse(f[3]), f[4], f[5]);
                                use.IsEnabled = true;
                                ports.Text = f[1];
                                baud.Text = f[2];
                            }
                            break;
                        }

                        case "ERROR":
                            // Everything after the tag is rejoined with spaces, so an error text
                            // containing "|" is not cut short.
                            Add("✗", Tip.CheckFailed + string.Join(" ", f.Skip(1)), Bad);
                            break;
                    }
                })), cts.Token);
        }
        catch (Exception ex)
        {
            Add("✗", Tip.ScanFailed + ex.Message, Bad);
        }
        // Reached on normal end, cancel and failure alike; it resets the controls the same way as
        // SetBusy(false).
        busy.Visibility = Visibility.Collapsed;
        test.IsEnabled = true;

        // The status is chosen by priority: a hit, then an open failure, then no answer at all.
        status.Text = foundAny ? Tip.Chosen
            : openFailure ? Tip.Unavailable
            : Tip.Unanswered;
        scan.Content = "Find the cutter";
        // Clearing cts marks the scan as finished, so the next Find click starts a new scan
        // instead of cancelling.
        cts = null;
    }
}
