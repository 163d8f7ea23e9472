/*
 * The network settings window, built in code from RemoteUi like the windows in Helpers.cs. It shows
 * this machine's name and whether its cutter is shared, looks for the other machines on the
 * network when it opens (Find looks again), pairs with the one picked by the code its cutter shows,
 * and lists the paired cutters (Test, Forget) and the machines allowed to send here (Forget).
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SimpleSignman
{
  internal sealed class NetworkSettingsWindow : Window
  {
    private readonly RemoteStore store;
    private readonly RemoteClient client;
    private readonly ListBox found = new ListBox { Height = 90, Margin = new Thickness(0, 6, 0, 0) };
    private readonly StackPanel cutters = new StackPanel(), senders = new StackPanel();
    private readonly TextBlock status = RemoteUi.Text("", RemoteUi.Quiet, 10);

    /// <param name="sharing">Whether this machine shares its cutter now.</param>
    /// <param name="toggleSharing">Turns sharing on when it is off and off when it is on.</param>
    public NetworkSettingsWindow(Window owner, RemoteStore store, RemoteClient client, string ownPcId,
                                 Func<bool> sharing, Action toggleSharing)
    {
      this.store = store;
      this.client = client;
      RemoteUi.Style(this, owner, "Network settings", 480);
      SizeToContent = SizeToContent.Height;
      ResizeMode = ResizeMode.NoResize;
      var share = new CheckBox { Content = "Let paired computers send jobs to this computer's cutter",
                                 IsChecked = sharing(), Margin = new Thickness(0, 8, 0, 0) };
      share.Click += (_, _) => { toggleSharing(); share.IsChecked = sharing(); };
      var panel = new StackPanel { Margin = new Thickness(16) };
      panel.Children.Add(RemoteUi.Text("This computer: " + Environment.MachineName, bold: true));
      panel.Children.Add(share);
      panel.Children.Add(RemoteUi.Text("Computers on this network", top: 14, bold: true));
      panel.Children.Add(found);
      panel.Children.Add(RemoteUi.Row(RemoteUi.Button("Find", () => Find(ownPcId)),
                                      RemoteUi.Button("Pair…", Pair)));
      panel.Children.Add(RemoteUi.Text("Paired cutters", top: 14, bold: true));
      panel.Children.Add(cutters);
      panel.Children.Add(RemoteUi.Text("Computers that may send jobs here", top: 14, bold: true));
      panel.Children.Add(senders);
      panel.Children.Add(status);
      panel.Children.Add(RemoteUi.Row(RemoteUi.Button("Close", Close, true)));
      Content = panel;
      ShowPaired();
      Loaded += (_, _) => Find(ownPcId);
    }

    private async void Find(string ownPcId)
    {
      status.Text = "Looking for computers on this network…";
      try
      {
        found.ItemsSource = await Lan.Find(ownPcId: ownPcId);
        found.SelectedIndex = 0;
        status.Text = found.Items.Count == 0 ? "No other computer answered. Is sharing on there?" : "";
      }
      catch (Exception ex) { status.Text = ex.Message; }
    }

    private async void Pair()
    {
      if (found.SelectedItem is not FoundPc pc) { status.Text = "Pick a computer to pair with first."; return; }
      status.Text = "Pairing with " + pc.Name + "…";
      try
      {
        var cutter = await client.Pair(pc.Address, pc.Port, name => Task.FromResult<string?>(AskCode(name)));
        status.Text = "Paired with " + cutter.Name + ".";
        ShowPaired();
      }
      catch (Exception ex) { status.Text = ex.Message; }
    }

    // The code the cutter shows, typed here; null when cancelled.
    private string? AskCode(string name) =>
      MainWindow.Ask(this, "Pair with " + name, "Type the six-digit code shown on " + name + ":", "");

    private void ShowPaired()
    {
      cutters.Children.Clear();
      senders.Children.Clear();
      foreach (var pc in store.Cutters)
        cutters.Children.Add(RemoteUi.Row(Label(pc.Name + "  (" + pc.Address + ")"),
          RemoteUi.Button("Test", async () =>
          {
            status.Text = "Asking " + pc.Name + "…";
            try { await client.Test(pc); status.Text = pc.Name + " answers and takes jobs from here."; }
            catch (Exception ex) { status.Text = pc.Name + ": " + ex.Message; }
          }),
          RemoteUi.Button("Forget", () => { store.Forget(pc); ShowPaired(); })));
      foreach (var pc in store.Senders)
        senders.Children.Add(RemoteUi.Row(Label(pc.Name), RemoteUi.Button("Forget", () => { store.Forget(pc); ShowPaired(); })));
      if (cutters.Children.Count == 0) cutters.Children.Add(RemoteUi.Text("None yet.", RemoteUi.Quiet, 4));
      if (senders.Children.Count == 0) senders.Children.Add(RemoteUi.Text("None yet.", RemoteUi.Quiet, 4));
    }

    private static TextBlock Label(string text)
    {
      var t = RemoteUi.Text(text);
      t.Width = 220;
      t.VerticalAlignment = VerticalAlignment.Center;
      return t;
    }
  }
}
