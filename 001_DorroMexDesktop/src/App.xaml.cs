using System.Windows;
using DorroMex.Desktop.Services;
using DorroMex.Desktop.ViewModels;
using DorroMex.Desktop.Views;

namespace DorroMex.Desktop;

public partial class App : Application
{
    private AgentApiClient? _api;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _api = new AgentApiClient();
        var window = new MainWindow(new MainViewModel(_api));
        // The autostart entry passes --minimized.
        if (e.Args.Contains("--minimized"))
            window.WindowState = WindowState.Minimized;
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _api?.Dispose();
        base.OnExit(e);
    }
}
