/*
 * Creates the main window at startup, registers it as the application's main window, then shows
 * and activates it.
 */
using System.Windows;

namespace AudioMapper;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        window.Activate();
    }
}
