/*
 * Builds the WPF windows for remote cutting on both sides of a pairing. RemoteUi holds the shared
 * styling, the text, button and row builders, a cutter picker and three status brushes, and the
 * other classes build their content from these. On the cutter, PairingPrompt shows the code
 * without blocking and reports the user's choice through a task, while RemoteJobsWindow turns each
 * IncomingJob into a card whose status line and buttons follow the job's Changed event. On the
 * sender, RemoteSendWindow starts RemoteClient.Send once it has loaded, shows per-job progress,
 * and cancels the send when it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SimpleSignman
{
  internal static class RemoteUi
  {
    // Gives a small dialog the common look.
    public static void Style(Window w, Window owner, string title, double width)
    {
      w.Title = title;
      w.Width = width;
      w.Owner = owner;
      w.ShowInTaskbar = false;
      // A null owner centres the dialog on the screen, because there is no owner window to centre
      // it over.
      w.WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen
                                              : WindowStartupLocation.CenterOwner;
      w.Background = new SolidColorBrush(Color.FromRgb(243, 243, 243));
      w.FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
      w.FontSize = 13;
    }

    public static TextBlock Text(string t, Brush colour = null, double top = 0,
                                 bool bold = false)
    {
      return new TextBlock
      {
        Text = t,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, top, 0, 0),
        Foreground = colour ?? Brushes.Black,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
      };
    }

    public static Button Button(string content, Action click, bool isDefault = false)
    {
      var b = new Button
      {
        Content = content,
        MinWidth = 90,
        Height = 28,
        Padding = new Thickness(10, 0, 10, 0),
        Margin = new Thickness(0, 0, 8, 0),
        IsDefault = isDefault
      };
      // The discards ignore the sender and event arguments, so callers pass a plain Action.
      b.Click += (_, _) => click();
      return b;
    }

    public static StackPanel Row(params UIElement[] items)
    {
      var panel = new StackPanel { Orientation = Orientation.Horizontal,
                                   Margin = new Thickness(0, 8, 0, 0) };
      foreach (var item in items) panel.Children.Add(item);
      return panel;
    }

    /// <summary>
    /// Returns null when the dialog is cancelled or closed, and also when nothing is selected.
    /// </summary>
    public static PairedPc PickCutter(Window owner, List<PairedPc> cutters)
    {
      var w = new Window { SizeToContent = SizeToContent.Height,
                           ResizeMode = ResizeMode.NoResize };
      Style(w, owner, "Signman", 360);
      // DisplayMemberPath shows each PairedPc's Name, and SelectedIndex = 0 preselects the first
      // cutter so OK works without a choice being made.
      var pick = new ComboBox { Height = 28, Margin = new Thickness(0, 8, 0, 0),
                                DisplayMemberPath = "Name",
                                ItemsSource = cutters, SelectedIndex = 0 };
      var panel = new StackPanel { Margin = new Thickness(16) };
      panel.Children.Add(Text("Pick a paired Signman cutter:"));
      panel.Children.Add(pick);
      panel.Children.Add(Row(
        Button("OK", () => { w.DialogResult = true; }, true),
        Button("Cancel", w.Close)));
      w.Content = panel;
      return w.ShowDialog() == true ? pick.SelectedItem as PairedPc : null;
    }

    /// <summary>
    /// These three brushes are created once and shared by every window here: green for sent, red
    /// for failed, rejected or too wide, and grey for secondary text.
    /// </summary>
    public static readonly Brush Good = new SolidColorBrush(Color.FromRgb(27, 127, 59));
    public static readonly Brush Bad = new SolidColorBrush(Color.FromRgb(180, 35, 24));
    public static readonly Brush Quiet = new SolidColorBrush(Color.FromRgb(85, 91, 101));
  }

  // ---------------------------------------------------------------
  // A small window that shows the pairing code.
  // ---------------------------------------------------------------
  internal static class PairingPrompt
  {
    // Returns true if the user pressed "Pair".  The prompt closes
    // by itself when gaveUp is cancelled.
    public static Task<bool> Ask(Window owner, string name, string code,
                                 CancellationToken gaveUp)
    {
      // The task finishes at most once. Pair sets true and then closes the window, so the false
      // set by the Closed handler afterwards has no effect.
      var done = new TaskCompletionSource<bool>();
      var w = new Window { SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
                           Topmost = true };
      RemoteUi.Style(w, owner, "Signman", 420);
      var panel = new StackPanel { Margin = new Thickness(18) };
      panel.Children.Add(RemoteUi.Text("\"" + name + "\" wants to send jobs to this computer.", null, 0, true));
      panel.Children.Add(RemoteUi.Text("Check that the code is the one shown on the cutter:", null, 8));
      panel.Children.Add(new TextBlock
      {
        Text = code.Substring(0, 3) + " " + code.Substring(3),
        FontSize = 40,
        FontWeight = FontWeights.Bold,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 10, 0, 6)
      });
      panel.Children.Add(RemoteUi.Text("When it is paired you can send jobs to its queue from Signman.", RemoteUi.Quiet));
      panel.Children.Add(RemoteUi.Row(
        RemoteUi.Button("Pair", () => { done.TrySetResult(true); w.Close(); }),
        RemoteUi.Button("Cancel", () => { done.TrySetResult(false); w.Close(); })));
      w.Content = panel;
      // The cancellation callback can run off the UI thread, so the close is queued on the
      // window's dispatcher instead of being called directly.
      var registration = gaveUp.Register(() =>
        w.Dispatcher.BeginInvoke((Action)w.Close));
      // Every way of closing ends here: the token registration is released and a still-unfinished
      // task becomes false. This covers the title-bar close and cancellation.
      w.Closed += (_, _) => { registration.Dispose(); done.TrySetResult(false); };
      // Show rather than ShowDialog, so Ask returns the pending task at once and the caller awaits
      // the answer.
      w.Show();
      return done.Task;
    }
  }

  // ---------------------------------------------------------------
  // Remote jobs window: jobs sent from paired PCs.
  // ---------------------------------------------------------------
  internal sealed class RemoteJobsWindow : Window
  {
    /// <summary>
    /// Called each time a job is added, so the current machine settings and loaded vinyl width are
    /// read at that moment rather than fixed at construction.
    /// </summary>
    private readonly Func<ExportOptions> machine;
    private readonly Func<double> vinyl;
    private readonly Action<IncomingJob> cut;
    private readonly Action<IncomingJob> preview;
    private readonly StackPanel list = new StackPanel { Margin = new Thickness(12) };
    private readonly TextBlock empty = RemoteUi.Text("No jobs have been sent.", RemoteUi.Quiet);

    public RemoteJobsWindow(Window owner, Func<ExportOptions> machine, Func<double> vinyl,
                            Action<IncomingJob> cut, Action<IncomingJob> preview)
    {
      this.machine = machine;
      this.vinyl = vinyl;
      this.cut = cut;
      this.preview = preview;
      RemoteUi.Style(this, owner, "Remote jobs", 520);
      Height = 560;
      list.Children.Add(empty);
      var scroll = new ScrollViewer { Content = list,
                                      VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
      Content = scroll;
      Closing += (_, e) =>
      {
        // While the owner is visible, closing only hides the window, so the job cards and their
        // Changed handlers stay alive and reappear when the window is shown again.
        if (Owner != null && Owner.IsVisible) { e.Cancel = true; Hide(); }   // keep the record
      };
    }

    /// <summary>
    /// Marks every job still in the "offered" state as gone, as sending has stopped. The cards stay
    /// in the list and update through their Changed handlers.
    /// </summary>
    public void Clear()
    {
      foreach (var border in list.Children.OfType<Border>().ToList())
        if (border.Tag is IncomingJob job && job.State == "offered") job.Set("gone", "sending stopped");
    }

    public void Add(IncomingJob job)
    {
      empty.Visibility = Visibility.Collapsed;
      // The job is rebuilt with this machine's options, so the sizes shown are for this cutter and
      // not the sender's.
      var (doc, shapes, options) = job.Data.Build(machine());
      var (length, width) = CutPlanner.Extent(doc, shapes, options);
      // A vinyl width of zero or less skips the check. Otherwise there is 0.5 mm of slack: with
      // 600 loaded, 600.4 across passes and 600.6 is flagged.
      bool tooWide = vinyl() > 0 && CutPlanner.AcrossVinyl(doc, shapes, options) > vinyl() + 0.5;

      var panel = new StackPanel();
      var colour = new StackPanel { Orientation = Orientation.Horizontal };
      colour.Children.Add(new System.Windows.Shapes.Rectangle
      {
        Width = 18, Height = 18, Margin = new Thickness(0, 0, 8, 0),
        Fill = new SolidColorBrush(Palette.Parse(job.Data.Color)),
        Stroke = Brushes.Gray
      });
      colour.Children.Add(RemoteUi.Text(job.Data.Name + " — from " + job.From, null, 0, true));
      panel.Children.Add(colour);
      panel.Children.Add(RemoteUi.Text(
        $"{width:0}mm across, {length:0}mm along, " +
        $"{job.Data.Speed}mm/min, blade depth {job.Data.Force}, {job.Data.Passes} passes" +
        (job.Data.Mirror ? ", mirrored" : "") +
        (tooWide ? " — wider than the vinyl loaded" : ""), tooWide ? RemoteUi.Bad : RemoteUi.Quiet, 4));
      panel.Children.Add(Thumbnail(job.Data));

      // Every card starts as "Waiting to be cut" whatever state the job is in. Only a later
      // Changed event updates it.
      var state = RemoteUi.Text("Waiting to be cut", null, 4);
      var cutButton = RemoteUi.Button("Cut…", () => cut(job));
      var previewButton = RemoteUi.Button("Preview", () => preview(job));
      // Reject sets the job's state through job.Set and does not change the card itself. The
      // Changed handler below then updates the text and buttons.
      var reject = RemoteUi.Button("Reject", () => job.Set("rejected", "Rejected at the machine"));
      panel.Children.Add(state);
      panel.Children.Add(RemoteUi.Row(cutButton, previewButton, reject));

      var border = new Border
      {
        Child = panel, Tag = job, Background = Brushes.White,
        BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1),
        Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 8)
      };
      list.Children.Add(border);
      // Runs on every state change. Labels are mapped only for known states, and an unknown state
      // keeps the current text.
      job.Changed += (j, _) =>
      {
        state.Text = j.State switch
        {
          "sent" => "Sent to the cutter",
          "failed" => "Could not be sent",
          "rejected" => "Rejected at the machine",
          "gone" => "Sending stopped before it was sent",
          _ => state.Text
        };
        state.Foreground = j.State == "sent" ? RemoteUi.Good
                           : j.State is "failed" or "rejected" ? RemoteUi.Bad
                           : Brushes.Black;
        bool waiting = j.State == "offered";
        // All three buttons are enabled only while the job is "offered", so a job can't be cut,
        // previewed or rejected again once it has left that state.
        cutButton.IsEnabled = previewButton.IsEnabled = reject.IsEnabled = waiting;
      };
    }

    // The sender's preview, drawn with the sender's own colour.
    private static UIElement Thumbnail(JobData job)
    {
      var geometry = new GeometryGroup();
      // Each contour becomes one StreamGeometry, and each of its entries becomes an unfilled
      // figure, closed when c.Closed is set.
      foreach (var contour in job.Shapes)
      {
        var figure = new StreamGeometry();
        using (var f = figure.Open())
        {
          foreach (var c in contour)
          {
            // P is a flat list of coordinates. The first x,y pair starts the figure and the loop
            // adds a line to each later pair. For six values, lines go from (P0,P1) to (P2,P3) to
            // (P4,P5), and a trailing odd value is ignored.
            f.BeginFigure(new System.Windows.Point(c.P[0], c.P[1]), false, isClosed: c.Closed);
            for (int i = 2; i + 1 < c.P.Length; i += 2)
              f.LineTo(new System.Windows.Point(c.P[i], c.P[i + 1]), true, false);
          }
        }
        geometry.Children.Add(figure);
      }
      var colour = Palette.Parse(job.Color);
      var path = new System.Windows.Shapes.Path
      {
        Data = geometry, Stretch = Stretch.Uniform, Height = 130, Margin = new Thickness(6),
        StrokeThickness = 1,
        Stroke = new SolidColorBrush(colour.R > 225 && colour.G > 225 && colour.B > 225 ? Colors.Gray : colour)
      };
      return new Border { Child = path, Background = new SolidColorBrush(Color.FromRgb(250, 250, 244)),
                          Margin = new Thickness(0, 6, 0, 0) };
    }
  }

  // ---------------------------------------------------------------
  // Sending jobs to a Signman on another computer.
  // ---------------------------------------------------------------
  internal sealed class RemoteSendWindow : Window
  {
    public RemoteSendWindow(Window owner, RemoteClient client, PairedPc cutter,
                             List<JobData> jobs)
    {
      RemoteUi.Style(this, owner, "Send to remote cutter", 420);
      SizeToContent = SizeToContent.Height;
      ResizeMode = ResizeMode.NoResize;
      var panel = new StackPanel { Margin = new Thickness(16) };
      panel.Children.Add(RemoteUi.Text($"Sending {jobs.Count} job" + (jobs.Count == 1 ? "" : "s") +
                                       " to " + cutter.Name, null, 0, true));
      // Rows are kept in the same order as jobs, so index i from the progress callback points to
      // both the job name and its row.
      var rows = jobs.Select(j => RemoteUi.Text(j.Name + ": waiting", null, 6)).ToList();
      foreach (var row in rows) panel.Children.Add(row);
      var note = RemoteUi.Text("Keep this computer awake and on the same network.", RemoteUi.Quiet, 12);
      panel.Children.Add(note);
      panel.Children.Add(RemoteUi.Row(RemoteUi.Button("Cancel", Close)));
      Content = panel;

      var stop = new CancellationTokenSource();
      // Closing the window, including through Cancel, cancels the token passed to Send.
      Closed += (_, _) => stop.Cancel();
      Loaded += async (_, _) =>
      {
        try
        {
          // The progress callback can be invoked from any thread, so each row update is queued on
          // this window's dispatcher.
          await client.Send(cutter, jobs, (i, state, why) => Dispatcher.BeginInvoke(() =>
          {
            rows[i].Text = jobs[i].Name + ": " + state + (why == null ? "" : " — " + why);
            rows[i].Foreground = state == "sent" ? RemoteUi.Good
                                 : state is "failed" or "rejected" ? RemoteUi.Bad : Brushes.Black;
          }), ct: stop.Token);
          // Reached only when Send returns without throwing.
          note.Text = "All sent.  They are waiting in Remote jobs.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { note.Text = ex.Message; note.Foreground = RemoteUi.Bad; }
      };
    }
  }
}
