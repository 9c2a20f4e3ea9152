using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace Cue;

/// The desktop twin: a single running copy, which also receives cue:// links.
public partial class App : Application {
    const string PipeName = "cue-desktop-links";

    static Mutex? _instanceLock;

    protected override void OnStartup(StartupEventArgs e) {
        // Runs before the single-instance check, so update leftovers are handled even when this
        // launch then exits.
        Updater.AfterUpdate(e.Args);
        base.OnStartup(e);

        // Windows launches us with a cue:// URL as an argument, so routing it is
        // just one instance of the app receiving one: either this launch, or a
        // running copy we hand it to.
        var link = e.Args.FirstOrDefault(a => a.StartsWith("cue://", StringComparison.OrdinalIgnoreCase));

        _instanceLock = new Mutex(true, "CueDesktopSingleInstance", out bool first);
        if (!first) {
            if (link != null) SendToRunningCopy(link);
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, ex) => {
            Log.Write("crash: " + ex.Exception);
            MessageBox.Show("Something went wrong: " + ex.Exception.Message, "Cue");
            // Marking the exception handled keeps the app alive after the message.
            ex.Handled = true;
        };
        Log.Write($"=== Cue {typeof(App).Assembly.GetName().Version} started on {Environment.OSVersion} ({System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture})");

        RegisterLinkHandler();

        var window = new MainWindow();
        MainWindow = Shell = window;
        window.Show();

        if (link != null) window.HandleLink(link);
        _ = ListenForLinks(window);

        // Quiet checks while we run. No update is offered while a session is going —
        // the offer waits for the next check.
        Updater.Shared.StartAutomaticChecks(OfferUpdate, work => Current.Dispatcher.BeginInvoke(work));
    }

    /// cue:// is ours by registering it: Windows starts us with the URL as an
    /// argument.
    static void RegisterLinkHandler() {
        try {
            var exe = Environment.ProcessPath;
            if (exe == null) return;
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\cue");
            key.SetValue("", "URL:Cue");
            key.SetValue("URL Protocol", "");
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{exe}\" \"%1\"");
        } catch {
            // Read at every start; failing to register is tried again at the
            // next launch.
        }
    }

    static void SendToRunningCopy(string link) {
        try {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(2000);
            using var writer = new StreamWriter(client);
            writer.WriteLine(link);
        } catch {
            // The running copy went away between launches.
        }
    }

    /// Links from our own later launches, handed on to the window.
    static async Task ListenForLinks(MainWindow window) {
        while (true) {
            try {
                using var server = new NamedPipeServerStream(PipeName, PipeDirection.In);
                await server.WaitForConnectionAsync();
                using var reader = new StreamReader(server);
                var link = await reader.ReadLineAsync();
                if (link != null) window.Dispatcher.Invoke(() => window.HandleLink(link));
            } catch {
                await Task.Delay(1000);
            }
        }
    }
}
