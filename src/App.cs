using System.Windows;

namespace Cue;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        base.OnStartup(e);

        var single = new SingleInstance();
        if (!single.Acquired)
        {
            _ = single.SendLink(SingleInstance.Link(e.Args));
            Shutdown();
            return;
        }

        Links.Arrive += single.Link;
        Links.Arrive += Route;
        new MainWindow().Show();
        if (e.Args.FirstOrDefault(a => Uri.TryCreate(a, UriKind.Absolute, out var uri)
            && uri.Scheme == "cue" && uri.Host == "auth") is { } link)
            Links.Arrive(link);

        _ = single.Listen();
    }

    /// Forwarded links reach the live window, otherwise a sign-in link arriving at a
    /// window that is already open would sit unread.
    private static void Route(string link)
    {
        if (Current?.MainWindow is MainWindow window) window.HandleLink(link);
        else { var opened = new MainWindow(); opened.Show(); opened.HandleLink(link); }
    }
}
