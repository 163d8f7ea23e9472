/*
 * Sets up the application's startup modes. A matching first argument makes brand assets, takes
 * documentation screenshots, or writes a self-test report into the folder given as the second
 * argument, then quits. With no such argument the normal licensed start runs. It loads the licence
 * state, may ask the server or show the licence dialog, then opens the main window. A 15-minute
 * timer then calls CheckLicence, which shares the licences object, lastCheck and locking with the
 * startup path.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ka;

namespace SimpleSignman;

public class App : Application {
  private readonly A.b licences = A.b.C();
  /// <summary>
  /// MinValue makes the first CheckLicence ask the server, unless StartLicensed already stamped the
  /// current time.
  /// </summary>
  private DateTime lastCheck = DateTime.MinValue;
  /// <summary>
  /// Stays true while the lock dialog is open, so timer ticks during the dialog return early
  /// instead of opening a second one.
  /// </summary>
  private bool locking;

  protected override void OnStartup(StartupEventArgs e) {
    // Both screenshot and asset modes need a second argument because it is used as the output
    // folder.
    if (e.Args.Length > 1 && e.Args[0] == qu.f()) {
      Branding.MakeAssets(e.Args[1]);
      Shutdown();
      return;
    }
    if (e.Args.Length > 1 && e.Args[0] == qu.G()) {
      var owner = new Window { Width = 800, Height = 600, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterScreen };
      owner.Show();
      var plotter = new PlotterWindow(owner, new AppSettings { Port = qu.g() });
      plotter.DemoFill();
      plotter.Show();
      plotter.UpdateLayout();
      // At 96 DPI, one pixel equals one device-independent unit, so the bitmap matches the
      // window's layout size.
      var bmp = new RenderTargetBitmap((int) plotter.ActualWidth, (int) plotter.ActualHeight, 96, 96, PixelFormats.Pbgra32);
      bmp.Render((Visual) plotter.Content);
      var enc = new PngBitmapEncoder();
      enc.Frames.Add(BitmapFrame.Create(bmp));
      using (var f = File.Create(Path.Combine(e.Args[1], qu.H()))) enc.Save(f);
      File.WriteAllText(Path.Combine(e.Args[1], qu.h()),
        qu.I() + plotter.ActualWidth.ToString(qu.i()) + qu.J() + plotter.ActualHeight.ToString(qu.i()) + qu.j() + SystemParameters.WorkArea.Height.ToString(qu.i()));
      var licenceWindow = new A.A(new A.b(qu.K(), qu.k(), Path.Combine(e.Args[1], qu.L()), qu.l(), null), null);
      licenceWindow.Show();
      licenceWindow.UpdateLayout();
      var content = (FrameworkElement) licenceWindow.Content;
      var shot = new RenderTargetBitmap((int) licenceWindow.ActualWidth, (int) content.ActualHeight + 40, 96, 96, PixelFormats.Pbgra32);
      var background = new DrawingVisual();
      // The window background is painted first because rendering Content alone leaves transparent
      // pixels where the window background would show.
      using (var dc = background.RenderOpen()) dc.DrawRectangle(licenceWindow.Background, null, new Rect(0, 0, licenceWindow.ActualWidth, content.ActualHeight + 40));
      shot.Render(background);
      shot.Render(content);
      var shotEncoder = new PngBitmapEncoder();
      shotEncoder.Frames.Add(BitmapFrame.Create(shot));
      using (var f = File.Create(Path.Combine(e.Args[1], qu.M()))) shotEncoder.Save(f);
      licenceWindow.Close();
      RemoteShots(e.Args[1], owner);
      Shutdown();
      return;
    }
    if (e.Args.Length != 0 && e.Args[0] == qu.m()) {
      // The self-test needs only its flag; without a folder the report goes to the temp directory.
      var dir = e.Args.Length > 1 ? e.Args[1] : Path.GetTempPath();
      string report;
      try {
        report = SelfTest.Run(dir);
      } catch (Exception ex) {
        // An exception becomes the report text, so a report file is still written.
        report = qu.N() + ex;
      }
      File.WriteAllText(Path.Combine(dir, qu.n()), report);
      Shutdown();
      return;
    }
    base.OnStartup(e);
    StartLicensed();
  }

  /// <summary>
  /// Screenshots the remote-sharing windows: network settings, the incoming
  /// jobs window with one sample job, and the pairing prompt.
  /// </summary>
  private static void RemoteShots(string dir, Window owner) {
    // Runs a nested dispatcher frame for the given time, so the UI keeps processing layout and
    // pending work while the caller waits.
    void Wait(int ms) { var frame = new DispatcherFrame(); var t = new DispatcherTimer {Interval = TimeSpan.FromMilliseconds(ms)}; t.Tick += (_, _) => { t.Stop(); frame.Continue = false; }; t.Start(); Dispatcher.PushFrame(frame); }
    // Captures the content plus its margin over the window background, then closes the window once
    // the PNG is saved.
    void Shot(Window w, string name) { w.UpdateLayout(); var inner = (FrameworkElement) w.Content; var m = inner.Margin; var size = new Size(inner.ActualWidth + m.Left + m.Right, inner.ActualHeight + m.Top + m.Bottom); var bmp = new RenderTargetBitmap((int) size.Width, (int) size.Height, 96, 96, PixelFormats.Pbgra32); var dv = new DrawingVisual(); using (var dc = dv.RenderOpen()) dc.DrawRectangle(w.Background, null, new Rect(size)); bmp.Render(dv); bmp.Render(inner); var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp)); using (var f = File.Create(Path.Combine(dir, name))) { enc.Save(f); w.Close(); } }

    var store = new RemoteStore(Path.Combine(dir, qu.O()));
    var peer = new RemotePeer { PcId = qu.o(), Token = () => qu.k(), Refuse = (_, _) => qu.hu() };
    var settings = new NetworkSettingsWindow(owner, store, new RemoteClient(store, peer), qu.o(), () => false, () => { });
    settings.Show();
    Wait(9000);
    Shot(settings, qu.P());
    var jobs = new RemoteJobsWindow(owner, () => new ExportOptions { Rotate = 270 }, () => 300.0, _ => { }, _ => { });
    jobs.Show();
    var data = new JobData { Name = qu.Q(), Color = qu.q(), PageW = 200, PageH = 120, Box = new double[] { 10, 10, 190, 110 } };
    data.Shapes.Add(new List<ContourData> { new ContourData { Closed = true, P = new double[] { 10, 110, 100, 10, 190, 110 } } });
    var job = new IncomingJob { From = qu.p(), Data = data };
    jobs.Add(job);
    Shot(jobs, qu.R());
    PairingPrompt.Ask(owner, qu.p(), qu.r(), CancellationToken.None);
    // The prompt is picked from the owner's owned windows by title; Last takes the most recently
    // opened match.
    Shot(owner.OwnedWindows.Cast<Window>().Last(x => x.Title == qu.HO()), qu.S());
  }

  private async void StartLicensed() {
    // Closing the licence dialog before any main window exists would otherwise end the app under
    // the default shutdown mode.
    ShutdownMode = ShutdownMode.OnExplicitShutdown;
    licences.d();
    if (licences.A == null && licences.adu()) {
      lastCheck = DateTime.UtcNow;
      await licences.F();
    }
    // If there is still no licence and the dialog is not confirmed, the app quits.
    if (licences.A == null && !new A.A(licences, null).ShowDialog().GetValueOrDefault()) {
      Shutdown();
      return;
    }
    var main = new MainWindow(licences);
    MainWindow = main;
    // From here, only closing the main window ends the app, so hiding it while locked keeps the
    // process alive.
    ShutdownMode = ShutdownMode.OnMainWindowClose;
    main.Show();
    var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
    timer.Tick += async (_, _) => await CheckLicence(main);
    timer.Start();
    await CheckLicence(main);
  }

  /// <summary>
  /// Asks the server again when the licence is not valid or the last check is
  /// a day old. While the licence stays invalid, the main window is hidden
  /// behind the licence dialog; closing that dialog without success quits.
  /// </summary>
  private async Task CheckLicence(MainWindow main) {
    if (locking) return;
    if (!licences.E() || DateTime.UtcNow - lastCheck >= TimeSpan.FromHours(24)) {
      lastCheck = DateTime.UtcNow;
      // This outcome pulls lastCheck back 23 hours, so the server is asked again one hour later.
      // For example, a check at 10:00 sets lastCheck to 11:00 the day before, and the first tick
      // at or after 11:00 passes the 24-hour test.
      if (await licences.F() == A.B.a) lastCheck -= TimeSpan.FromHours(23);
    }
    // locking is checked again because another call may have started the lock while this one
    // awaited the server.
    if (locking || licences.E()) {
      main.UpdateTitle();
      return;
    }
    locking = true;
    main.Locked = true;
    // Sharing is stopped before the window hides, so nothing keeps running while the app is
    // locked.
    main.StopSharing();
    main.Hide();
    if (!new A.A(licences, () => main.HasUnsavedWork).ShowDialog().GetValueOrDefault()) {
      Shutdown();
      return;
    }
    main.Locked = false;
    locking = false;
    main.Show();
    main.UpdateTitle();
  }
}
