using System.Windows;

namespace TalneRo.App;

/// <summary>
/// The WPF application: its entry point creates it and runs it until the main window closes or
/// the window's code calls Shutdown.
/// </summary>
public sealed class App : Application
{
    [STAThread]
    public static void Main() => new App().Run(new MainWindow());
}
