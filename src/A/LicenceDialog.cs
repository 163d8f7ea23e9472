/*
 * The licence dialog and the result of a licence request. A shows the licence status, the account
 * and this machine's id, and activates through b with an account and secret. It closes with
 * DialogResult true once b holds a valid licence; every other close gives false, and App then quits.
 */
using System.Windows;
using System.Windows.Controls;
using SimpleSignman;

namespace A;

/// <summary>
/// Result of a licence request: A accepted, B refused (or nothing stored to ask with), a could not
/// ask (network or server error).
/// </summary>
enum B { A, B, a }

/// <summary>
/// Built in code like the windows in Helpers.cs. A true hasUnsavedWork adds the warning that
/// closing quits and loses that work.
/// </summary>
sealed class A : Window
{
    public A(b licences, Func<bool>? hasUnsavedWork)
    {
        RemoteUi.Style(this, null!, "Signman licence", 420);
        // No other window of the program shows while this one is open.
        ShowInTaskbar = true;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        var status = RemoteUi.Text(Status(licences), bold: true);
        var account = new TextBox { Text = licences.B(), Height = 28, Margin = new Thickness(0, 4, 0, 0),
                                    VerticalContentAlignment = VerticalAlignment.Center };
        var secret = new PasswordBox { Height = 28, Margin = new Thickness(0, 4, 0, 0),
                                       VerticalContentAlignment = VerticalAlignment.Center };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(status);
        panel.Children.Add(RemoteUi.Text("This computer: " + licences.c(), RemoteUi.Quiet, 8));
        panel.Children.Add(RemoteUi.Text("Account", top: 12));
        panel.Children.Add(account);
        panel.Children.Add(RemoteUi.Text("Secret", top: 8));
        panel.Children.Add(secret);
        if (hasUnsavedWork?.Invoke() == true)
            panel.Children.Add(RemoteUi.Text("Closing this window quits Signman and loses your unsaved work.", RemoteUi.Bad, 12));
        panel.Children.Add(RemoteUi.Row(
            RemoteUi.Button("Activate", async () =>
            {
                // Disabled while the server is asked, so a second click sends no second request.
                IsEnabled = false;
                var result = await licences.a(account.Text, secret.Password);
                IsEnabled = true;
                // b already checked a good reply's token; a failed request left the server's answer in the status.
                if (result == B.A && licences.A != null) { DialogResult = true; return; }
                status.Text = Status(licences);
            }, true),
            RemoteUi.Button("Quit", Close)));
        Content = panel;
    }

    // b's status is empty until a check fails or a request is made.
    static string Status(b licences) => licences.a().Length > 0 ? licences.a() : "This computer has no licence yet.";
}
