/*
 * Offers a newer release in a yes/no message box and, on yes, stops listening and hands the
 * install to Updater.Shared, whose callback releases _instanceLock and quits. No offer is made
 * while Shell is listening, and each version is offered at most once.
 */
using System.Windows;

namespace Cue;

public partial class App : Application
{
    static System.Version? _offered;

    public static MainWindow? Shell { get; private set; }

    static void OfferUpdate(UpdateInfo u)
    {
        // Returning while listening leaves _offered unchanged, so the same version can still be
        // offered on a later call.
        if (_offered == u.Version || Shell?.Listening == true) return;
        _offered = u.Version;                    // ask once per release
        if (MessageBox.Show(
                $"Cue {u.Version} is available (you have {Updater.Current}).\n\n{u.Notes}\n\nInstall it now? Cue restarts by itself in a few seconds.",
                "Cue update", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            _ = InstallUpdate(u);
    }

    /// <summary>Download and drive the updater.</summary>
    public static async Task InstallUpdate(UpdateInfo u)
    {
        Shell?.StopListening();
        var err = await Updater.Shared.Install(u, () => { _instanceLock?.Dispose(); _instanceLock = null; Quit(); });
        if (err != null) MessageBox.Show(err, "Cue update", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    public static void Quit()
    {
        Shell?.StopListening();
        Shell?.Close();
        Current.Shutdown();
    }
}
