/*
 * The program's entry point: WPF needs a single-threaded apartment, and App.OnStartup picks the mode.
 */
namespace SimpleSignman;

public static class Program
{
    [STAThread]
    public static void Main() => new App().Run();
}
