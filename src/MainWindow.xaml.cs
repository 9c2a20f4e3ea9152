using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Cue;

public partial class MainWindow : Window
{
    private const int HistoryTurns = 6;

    // Hide from screen capture. WDA_EXCLUDEFROMCAPTURE keeps the window on the user's
    // display while screen shares, recordings and screenshots capture an empty rectangle
    // in its place.
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

    private readonly Api api = Api.Shared;
    private readonly SystemAudio audio = new();
    private readonly ObservableCollection<QaItem> items = new();
    private readonly Dictionary<QaItem, CancellationTokenSource> answering = new();
    private List<Profile> profiles = new();
    private string? selectedProfileId;
    private TranscriptSocket? socket;
    private string? sessionId;
    private bool listening, busy, stealth = true;
    private int balanceSeconds, reconnects;
    private string pending = "", interim = "", status = "Ready";
    private long lastAudioAt;

    private readonly DispatcherTimer countdown = new() { Interval = TimeSpan.FromSeconds(1) };

    public MainWindow()
    {
        InitializeComponent();
        Cards.ItemsSource = items;
        var area = SystemParameters.WorkArea;
        Left = area.Right - Width - 24;
        Top = area.Top + 24;

        audio.Pcm += data => { lastAudioAt = Environment.TickCount64; socket?.Send(data); };
        audio.Level += level => Dispatcher.BeginInvoke(() =>
        {
            LiveDot.RenderTransform = new ScaleTransform(1 + level * 0.9, 1 + level * 0.9, 3.5, 3.5);
        });
        audio.Failed += message => Dispatcher.BeginInvoke(() =>
        {
            StopListening();
            SetStatus("Could not capture audio");
        });

        countdown.Tick += (_, _) =>
        {
            // The balance decrements locally between server checks, but only while audio
            // is actually arriving.
            if (listening && balanceSeconds > 0 && Environment.TickCount64 - lastAudioAt < 1500)
            {
                balanceSeconds--;
                Render();
            }
        };

        SourceInitialized += (_, _) => { ApplyStealth(); RegisterShortcuts(); };
        Loaded += async (_, _) =>
        {
            if (api.Token is null) return;
            ShowHud(true);
            await Refresh();
        };
        Closed += (_, _) => { audio.Stop(); socket?.Close(); };
    }

    private Profile? SelectedProfile =>
        profiles.FirstOrDefault(p => p.Id == selectedProfileId) ?? profiles.FirstOrDefault(p => p.IsDefault) ?? profiles.FirstOrDefault();

    // ── Window behaviour ─────────────────────────────────────────────────────

    private void ApplyStealth()
    {
        var helper = new WindowInteropHelper(this);
        SetWindowDisplayAffinity(helper.Handle, stealth ? 0x11u : 0x0u);
        StealthButton.Content = stealth ? "Hidden" : "Visible";
        StealthButton.Foreground = (Brush)FindResource(stealth ? "OnDark" : "Amber");
        StealthButton.ToolTip = stealth ? "Hidden from screen sharing" : "Visible in screen sharing";
    }

    private void RegisterShortcuts()
    {
        // Works while another app has focus.
        const uint ControlAlt = 0x0003;
        var helper = new WindowInteropHelper(this);
        RegisterHotKey(helper.Handle, 1, ControlAlt, 0x53); // S
        RegisterHotKey(helper.Handle, 2, ControlAlt, 0x41); // A
        RegisterHotKey(helper.Handle, 3, ControlAlt, 0x48); // H
        HwndSource.FromHwnd(helper.Handle)?.AddHook((IntPtr _, int message, IntPtr id, IntPtr _, ref bool handled) =>
        {
            const int WM_HOTKEY = 0x0312;
            if (message != WM_HOTKEY) return IntPtr.Zero;
            handled = true;
            if (!HudPanel.IsVisible && id.ToInt32() != 3) return IntPtr.Zero;
            switch (id.ToInt32())
            {
                case 1: Start_Click(this, new RoutedEventArgs()); break;
                case 2: AnswerNow(); break;
                case 3:
                    if (WindowState == WindowState.Minimized) { WindowState = WindowState.Normal; Activate(); }
                    else WindowState = WindowState.Minimized;
                    break;
            }
            return IntPtr.Zero;
        });
    }

    private void Drag(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }

    private void ShowHud(bool signedIn)
    {
        SignInPanel.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        HudPanel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetStatus(string text)
    {
        status = text;
        Render();
    }

    private void Render()
    {
        StatusText.Text = interim.Length > 0 ? interim : pending.Length > 0 ? pending : status;
        MinutesText.Text = $"{Math.Max(0, balanceSeconds) / 60}:{Math.Max(0, balanceSeconds) % 60:00}";

        LiveDot.Fill = (Brush)FindResource(listening ? "Amber" : "Muted");
        if (!listening) LiveDot.RenderTransform = null;

        StartButton.Content = listening ? "Stop" : "Start";
        StartButton.Style = (Style)FindResource(listening ? "GhostPill" : "Pill");
        StartButton.IsEnabled = !busy;

        // While a session is live the footer action answers a silence; before that it is
        // the way into the resume picker.
        SideButton.Content = listening ? "Answer now" : ResumeLabel();
        SideButton.Style = (Style)FindResource(listening ? "Pill" : "GhostPill");

        ProfileButton.Content = $"{SelectedProfile?.Name ?? "General"}  ▾";
        ProfileButton.IsEnabled = !listening;
        EmptyState.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Text = listening ? "Listening for a question" : "Press Start when the interview begins";
        EmptyDot.Fill = listening ? (Brush)FindResource("Amber") : new SolidColorBrush(Color.FromArgb(0x24, 0xFF, 0xFF, 0xFF));
    }

    private string ResumeLabel()
    {
        var profile = SelectedProfile;
        if (profile is null || !profile.HasContext) return "Resume";
        return profile.ContextName.Length <= 16 ? profile.ContextName : profile.ContextName[..14] + "…";
    }

    // ── Sign in ──────────────────────────────────────────────────────────────

    private static string Describe(Exception error) => error switch
    {
        ApiException apiError => apiError.Message,
        HttpRequestException or TaskCanceledException => "Can't reach Cue. Check your connection.",
        _ => "Something went wrong. Try again.",
    };

    private void Open(string path) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(api.Web(path).ToString()) { UseShellExecute = true });

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        if (busy || EmailBox.Text.Length == 0 || PasswordInput.Password.Length == 0) return;
        busy = true;
        SignInButton.IsEnabled = false;
        AuthError.Visibility = Visibility.Collapsed;
        try
        {
            var response = await api.Send<TokenResponse>(HttpMethod.Post, "auth/signin",
                new { email = EmailBox.Text, password = PasswordInput.Password });
            await CompleteSignIn(response.Token);
        }
        catch (Exception error) { ShowAuthError(Describe(error)); }
        busy = false;
        SignInButton.IsEnabled = true;
    }

    private void Password_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) SignIn_Click(sender, e); }

    private void Browser_Click(object sender, RoutedEventArgs e) => Open("connect");

    private void Create_Click(object sender, RoutedEventArgs e) => Open("signup?next=/connect");

    private void Dashboard_Click(object sender, RoutedEventArgs e) => Open("dashboard");

    private void Billing_Click(object sender, RoutedEventArgs e) => Open("dashboard/billing");

    private void Quit_Click(object sender, RoutedEventArgs e) => Close();

    private void ShowAuthError(string message)
    {
        AuthError.Text = message;
        AuthError.Visibility = Visibility.Visible;
    }

    /// The finished handover: the one-time code from the browser is exchanged for a token.
    public async void HandleLink(string link)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme != "cue" || uri.Host != "auth") return;
        var code = uri.Query.TrimStart('?').Split('&').Select(pair => pair.Split('=', 2)).FirstOrDefault(pair => pair.Length == 2 && pair[0] == "code")?[1];
        if (code is null) return;
        Activate();
        try
        {
            var response = await api.Send<TokenResponse>(HttpMethod.Post, "auth/exchange", new { code = Uri.UnescapeDataString(code) });
            await CompleteSignIn(response.Token);
        }
        catch (Exception error) { ShowAuthError(Describe(error)); }
    }

    private async Task CompleteSignIn(string token)
    {
        api.SetToken(token);
        PasswordInput.Clear();
        ShowHud(true);
        SetStatus("Ready");
        await Refresh();
    }

    private void SignOut()
    {
        StopListening();
        foreach (var (_, source) in answering) source.Cancel();
        answering.Clear();
        api.SetToken(null);
        profiles = new();
        items.Clear();
        sessionId = null;
        Notice.Visibility = Visibility.Collapsed;
        ShowHud(false);
    }

    private async Task Refresh()
    {
        try
        {
            var account = await api.Send<Account>(HttpMethod.Get, "me");
            profiles = await api.Send<List<Profile>>(HttpMethod.Get, "profiles");
            if (!listening) balanceSeconds = account.BalanceSeconds;
            Notice.Visibility = balanceSeconds <= 0 ? Visibility.Visible : Visibility.Collapsed;
            if (profiles.All(p => p.Id != selectedProfileId)) selectedProfileId = SelectedProfile?.Id;
            Render();
        }
        catch (ApiException error) when (error.Status == 401) { SignOut(); }
        catch (Exception error) { SetStatus(Describe(error)); }
    }

    // ── Chrome ───────────────────────────────────────────────────────────────

    private void Profile_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = ProfileButton };
        foreach (var profile in profiles)
        {
            var entry = new MenuItem
            {
                Header = profile.Role.Length == 0 ? profile.Name : $"{profile.Name} — {profile.Role}",
                IsChecked = profile.Id == SelectedProfile?.Id,
            };
            entry.Click += (_, _) => { selectedProfileId = profile.Id; Render(); };
            menu.Items.Add(entry);
        }
        menu.Items.Add(new Separator());
        var manage = new MenuItem { Header = "New profile…" };
        manage.Click += Dashboard_Click;
        menu.Items.Add(manage);
        menu.IsOpen = true;
    }

    private void More_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = MoreButton };
        void Item(string title, Action action)
        {
            var entry = new MenuItem { Header = title };
            entry.Click += (_, _) => action();
            menu.Items.Add(entry);
        }
        Item("Dashboard", () => Open("dashboard"));
        Item("Clear answers", ClearAnswers);
        Item("Hide or show    Ctrl+Alt+H", () => WindowState = WindowState.Minimized);
        menu.Items.Add(new Separator());
        // The global shortcuts are listed here for reference only.
        menu.Items.Add(new MenuItem { Header = "Start or stop    Ctrl+Alt+S", IsEnabled = false });
        menu.Items.Add(new MenuItem { Header = "Answer now    Ctrl+Alt+A", IsEnabled = false });
        menu.Items.Add(new Separator());
        Item("Sign out", SignOut);
        Item("Quit Cue", Close);
        menu.IsOpen = true;
    }

    private void Stealth_Click(object sender, RoutedEventArgs e) { stealth = !stealth; ApplyStealth(); }

    private void ClearAnswers()
    {
        foreach (var (_, source) in answering) source.Cancel();
        answering.Clear();
        items.Clear();
        pending = interim = "";
        SetStatus(listening ? "Listening" : "Ready");
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        if (listening) StopListening(); else _ = StartListening();
    }

    private void Side_Click(object sender, RoutedEventArgs e)
    {
        if (listening) AnswerNow(); else PickFile();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Handled at the window so it works wherever focus is.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control && HudPanel.IsVisible)
            AnswerNow();
    }

    // ── Session and transcription ────────────────────────────────────────────

    private async Task StartListening()
    {
        if (listening || busy) return;
        busy = true;
        SetStatus("Starting…");
        try
        {
            var session = await api.Send<SessionResponse>(HttpMethod.Post, "sessions", new { profileId = SelectedProfile?.Id ?? "" });
            sessionId = session.Id;
            balanceSeconds = session.BalanceSeconds;
            Notice.Visibility = Visibility.Collapsed;
            pending = interim = "";
            reconnects = 0;
            Connect();
            audio.Start();
            listening = true;
            countdown.Start();
            status = "Connecting…";
        }
        catch (ApiException error) when (error.Status == 402)
        {
            Notice.Visibility = Visibility.Visible;
            status = "Out of minutes";
        }
        catch (ApiException error) when (error.Status == 401) { busy = false; SignOut(); return; }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
        {
            status = Describe(error);
        }
        catch
        {
            // A capture that fails after Connect leaves the socket open and the session running,
            // so both are let go here.
            socket?.Close();
            socket = null;
            if (sessionId is { } id) _ = EndSession(id);
            status = "Could not capture audio";
        }
        busy = false;
        Render();
    }

    /// Whether a listening session is running; App offers no update during one.
    public bool Listening => listening;

    public void StopListening()
    {
        if (!listening) return;
        countdown.Stop();
        audio.Stop();
        socket?.Close();
        socket = null;
        listening = false;
        interim = "";
        SetStatus("Ready");
        var id = sessionId;
        if (id is not null) _ = EndSession(id);
    }

    private async Task EndSession(string id)
    {
        try { await api.Send<object>(HttpMethod.Post, $"sessions/{id}/end"); } catch { }
        await Refresh();
    }

    private void Connect()
    {
        if (sessionId is null || api.Token is null) return;
        var stream = new TranscriptSocket();
        // Sockets still draining from older turns keep firing after a replacement has
        // taken over, so only the current socket's events are acted on.
        void OnSocket(Action action) => Dispatcher.BeginInvoke(() => { if (socket == stream) action(); });
        stream.Opened += () => OnSocket(() =>
        {
            reconnects = 0;
            if (answering.Count == 0) SetStatus("Listening");
        });
        stream.Interim += text => OnSocket(() => { interim = text; Render(); });
        stream.Final += (text, _) => OnSocket(() =>
        {
            if (text.Length == 0) return;
            pending = (pending + " " + text).Trim();
            interim = "";
            Render();
        });
        stream.Question += (id, text, replaces) => OnSocket(() =>
        {
            pending = interim = "";
            Answer(text, id, replaces);
        });
        stream.Balance += seconds => OnSocket(() => { balanceSeconds = seconds; Render(); });
        stream.AutoTopUp += minutes => OnSocket(() =>
        {
            Notice.Visibility = Visibility.Collapsed;
            SetStatus($"Auto top-up added {minutes} minutes");
        });
        stream.Limit += () => OnSocket(() =>
        {
            balanceSeconds = 0;
            StopListening();
            Notice.Visibility = Visibility.Visible;
            SetStatus("Out of minutes");
        });
        stream.Disconnected += () => OnSocket(Reconnect);
        socket = stream;
        stream.Run(api.TranscriptUri(sessionId), api.Token);
    }

    private async void Reconnect()
    {
        if (!listening) return;
        socket = null;
        AnswerPending();
        if (reconnects >= 8) { StopListening(); SetStatus("Connection lost. Press Start to retry."); return; }
        reconnects++;
        SetStatus("Reconnecting…");
        await Task.Delay(TimeSpan.FromSeconds(Math.Min(reconnects, 5)));
        if (listening && socket is null) Connect();
    }

    /// Answers without waiting for the interviewer to stop. While the socket is open the
    /// server is asked to answer; otherwise the local transcript is answered.
    private void AnswerNow()
    {
        if (listening && socket is { IsOpen: true })
        {
            socket.AnswerNow();
            return;
        }
        AnswerPending();
    }

    private void AnswerPending()
    {
        var text = (pending + " " + interim).Trim();
        if (text.Length == 0) return;
        pending = interim = "";
        Answer(text);
    }

    private async void Answer(string question, string? turnId = null, string? replacing = null)
    {
        if (sessionId is null) return;

        // A corrected question replaces whatever is on screen for the question it was cut
        // from, rather than sitting beside it as a second card. Whatever it was still
        // writing is abandoned first — it was answering a truncated question.
        if (replacing is not null)
        {
            var previous = items.FirstOrDefault(i => i.TurnId == replacing);
            if (previous is not null)
            {
                if (answering.Remove(previous, out var old)) old.Cancel();
                items.Remove(previous);
            }
        }

        var history = items.Where(i => i.IsComplete && !i.IsError && i.Answer.Length > 0)
                           .TakeLast(HistoryTurns).Select(i => new { question = i.Question, answer = i.Answer }).ToList();
        var item = new QaItem { Question = question, TurnId = turnId };
        var cancel = new CancellationTokenSource();
        items.Add(item);
        answering[item] = cancel;
        SetStatus("Answering…");
        Scroller.ScrollToEnd();

        try
        {
            await api.StreamAnswer(sessionId, question, history, piece =>
            {
                Dispatcher.BeginInvoke(() => { item.Answer += piece; Scroller.ScrollToEnd(); });
            }, cancel.Token);

            await Dispatcher.InvokeAsync(() => { });
            if (item.Answer.Length == 0) { item.IsError = true; item.Answer = "No answer came back. Press Answer now to retry."; }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { return; }
        catch (Exception error)
        {
            await Dispatcher.InvokeAsync(() => { });
            if (item.Answer.Length == 0) { item.IsError = true; item.Answer = Describe(error); }
        }
        item.IsComplete = true;
        answering.Remove(item);
        if (answering.Count == 0 && status == "Answering…") SetStatus(listening ? "Listening" : "Ready");
    }

    // ── Context ──────────────────────────────────────────────────────────────

    private void PickFile()
    {
        var dialog = new OpenFileDialog { Filter = "Resume or notes|*.pdf;*.txt;*.md" };
        if (dialog.ShowDialog(this) == true) _ = Attach(dialog.FileName);
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (HudPanel.IsVisible && e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files)
            _ = Attach(files[0]);
    }

    private async Task Attach(string path)
    {
        var profile = SelectedProfile;
        if (profile is null) return;
        if (!Documents.Extensions.Contains(System.IO.Path.GetExtension(path).ToLowerInvariant()))
        {
            SetStatus("Use a PDF, TXT or MD file");
            return;
        }

        var name = System.IO.Path.GetFileName(path);
        SetStatus("Reading " + name + "…");
        try
        {
            var text = await Task.Run(() => Documents.ReadText(path));
            if (string.IsNullOrWhiteSpace(text))
            {
                SetStatus("No text found in that file");
                return;
            }
            await api.Send<Profile>(HttpMethod.Put, $"profiles/{profile.Id}/context", new { name, text });
            await Refresh();
            SetStatus("Added " + name);
        }
        catch { SetStatus("Could not add that file"); }
    }
}
