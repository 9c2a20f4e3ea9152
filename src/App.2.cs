using System.Windows;

namespace Cue;

public partial class App : Application
{
    static System.Threading.Mutex? _single;
    static System.Version? _offered;

    public static MainWindow? Shell { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Runs before the single-instance check, so update leftovers are handled even when this
        // launch then exits.
        Updater.AfterUpdate(e.Args);
        // The named mutex is held for the process lifetime; a second launch sees first == false
        // and exits. It is released explicitly before an update restart so the new copy can start.
        _single = new System.Threading.Mutex(true, @"Cue.SingleInstance.v1", out var first);
        if (!first)
        {
            MessageBox.Show("Cue is already running. Look for its icon in the system tray, next to the clock.", "Cue");
            Shutdown();
            return;
        }
        DispatcherUnhandledException += (_, ex) =>
        {
            Log.Write("crash: " + ex.Exception);
            MessageBox.Show("Something went wrong: " + ex.Exception.Message, "Cue");
            // Marking the exception handled keeps the tray app alive after the message.
            ex.Handled = true;
        };
        base.OnStartup(e);
        Log.Write($"=== Cue {typeof(App).Assembly.GetName().Version} started on {Environment.OSVersion} ({System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture})");

        MouseWatcher.Shared.Start();
        Shell = new MainWindow();
        Tray.Shared.Install();
        Shell.Show();
        if (!AppSettings.Shared.Onboarded) ShowOnboarding(Shell);

        // Quiet checks while we run. No update is offered while a session is going —
        // the offer waits for the next check.
        Updater.Shared.StartAutomaticChecks(OfferUpdate, work => Current.Dispatcher.BeginInvoke(work));
    }

    static void OfferUpdate(UpdateInfo u)
    {
        // Asks once per release and never during a running session; a skipped offer is repeated on
        // a later check.
        if (_offered == u.Version || SessionEngine.Shared.IsRunning) return;
        _offered = u.Version;                    // ask once per release
        if (MessageBox.Show(
                $"Cue {u.Version} is available (you have {Updater.Current}).\n\n{u.Notes}\n\nInstall it now? Cue restarts by itself in a few seconds.",
                "Cue update", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            _ = InstallUpdate(u);
    }

    /// <summary>Download and drive the updater.</summary>
    public static async Task InstallUpdate(UpdateInfo u)
    {
        // A running session is stopped before installing, since the install ends with Quit.
        if (SessionEngine.Shared.IsRunning) SessionEngine.Shared.Stop("Stopped to install an update");
        var err = await Updater.Shared.Install(u, () => { _single?.Dispose(); _single = null; Quit(); });
        if (err != null) MessageBox.Show(err, "Cue update", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    public static void ShowOnboarding(Window owner)
    {
        var win = new OnboardingWindow { Owner = owner };
        win.ShowDialog();
        AppSettings.Shared.Onboarded = true;
    }

    public static void Quit()
    {
        SessionEngine.Shared.Stop("Session stopped");
        MouseWatcher.Shared.Dispose();
        Tray.Shared.Dispose();
        // AllowClose lets the main window actually close instead of being kept open, so shutdown
        // is not blocked.
        if (Shell != null) { Shell.AllowClose = true; Shell.Close(); }
        Current.Shutdown();
    }
}
