/*
 * Starts the audio box as a tray application, or in another mode that Main picks from the
 * arguments. Headless runtime flags go straight to Program.RunAsync, --ui-smoke runs
 * UiDiagnostics, and --ui-preview renders a staged StatusWindow to a PNG. Otherwise a session
 * mutex lets only the first instance start AudioBoxApplication. That class owns the tray icon and
 * window, runs the runtime delegate with a cancellation token, pops the window up on issues or
 * Identify, and on a confirmed exit cancels, awaits the runtime and shuts down.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Calvavio.BoxUi;
using Calvavio.ErcAudioBox.AudioCore;
using Calvavio.ErcAudioBox.Services;
using System.Threading;
using System.Threading.Tasks;
using Application = System.Windows.Application;
using Size = System.Windows.Size;

namespace Calvavio.ErcAudioBox;

internal static class TrayProgram
{
    [STAThread]
    static int Main(string[] args)
    {
        // Any of these flags means a run with no tray or window; the call blocks until the runtime
        // finishes, and its result becomes the exit code.
        if (args.Any(a => a.Equals("--watchdog", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--diagnostics-only", StringComparison.OrdinalIgnoreCase) ||
            a.StartsWith("--audio-", StringComparison.OrdinalIgnoreCase)))
        {
            return Program.RunAsync(args).GetAwaiter().GetResult();
        }

        // Visual preview mode for release screenshots. It does not connect to Core
        // or scan audio cards, and does not create a tray icon.
        var preview = Array.IndexOf(args, "--ui-preview");
        var smoke = Array.IndexOf(args, "--ui-smoke");
        // The argument after --ui-smoke is the result file path; if the flag has no following
        // argument, it is ignored and execution falls through.
        if (smoke >= 0 && smoke + 1 < args.Length) { return UiDiagnostics.Run(args[smoke + 1]); }
        if (preview >= 0 && preview + 1 < args.Length)
        {
            // Builds an in-memory status that shows a configured box with one active and one
            // unavailable ASIO card; --preview-unconfigured and --preview-identifying switch to
            // the other screenshot states.
            var state = new AudioBoxStatus(new PlaybackSettings());
            state.SetIdentity("AB-0123");
            state.SetCore("192.168.1.58", 5000);
            state.SetConnection(!args.Contains("--preview-unconfigured"));
            state.SetControl("Verbonden");
            state.SetCoreMode(Calvavio.ErcBasics.Types.ErcMode.Operational);
            state.SetDetectedDevices([
                new() { Id = "Focusrite USB ASIO", IsAsio = true, OutputCount = 8 },
                new() { Id = "ASIO4ALL v2", IsAsio = true, OutputCount = 0, DetectionStatus = "Unavailable · driver not connected" }]);
            state.ApplyDevices([new() { AudioCardId = "Focusrite USB ASIO", IsAsio = true }]);
            state.SetDeviceState("Focusrite USB ASIO", "Active · 8 outputs");
            state.SetConfiguration("Gereed");
            if (args.Contains("--preview-unconfigured")) { state.ResetDevices(); state.SetConfiguration("Niet geladen"); state.SetConnection(false); }
            if (args.Contains("--preview-identifying")) { state.Identify("Preview"); }
            var previewApp = new Application();
            var window = new StatusWindow(state);
            window.Loaded += (_, _) =>
            {
                var content = (FrameworkElement)window.Content;
                // Adds a 24-pixel border on each side and rounds up: content of 352.4 by 300 gives
                // a 401 by 348 image, with the content drawn at (24, 24).
                var size = new Size(Math.Ceiling(content.ActualWidth + 48), Math.Ceiling(content.ActualHeight + 48));
                var visual = new DrawingVisual();
                using (var context = visual.RenderOpen())
                {
                    context.DrawRectangle(window.Background, null, new System.Windows.Rect(size));
                    context.DrawRectangle(new VisualBrush(content), null, new System.Windows.Rect(24, 24, content.ActualWidth, content.ActualHeight));
                }
                var bitmap = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                // The argument after --ui-preview is the PNG path; the app shuts down right after
                // saving, so Run returns.
                using var stream = File.Create(args[preview + 1]);
                encoder.Save(stream);
                previewApp.Shutdown();
            };
            return previewApp.Run(window);
        }

        // A Local-prefixed mutex is per logon session. A second instance returns 0 at once, while
        // the first keeps the mutex until Run returns and the using disposes it.
        using var guard = new Mutex(true, "Local\\Calvavio.ErcAudioBox.Tray", out var first);
        return first ? new AudioBoxApplication(args).Run() : 0;
    }
}

/// <summary>
/// The optional constructor parameters let UiDiagnostics inject a status object, a stub runtime and
/// a scripted exit confirmation in place of Program.RunAsync and QuitConfirmation.
/// </summary>
internal sealed class AudioBoxApplication : Application
{
    private readonly string[] _args;
    private readonly AudioBoxStatus _status;
    private readonly Func<AudioBoxStatus, CancellationToken, Task<int>> _run;
    private readonly Func<bool> _confirmExit;
    private readonly CancellationTokenSource _shutdown = new();
    private StatusWindow? _window;
    private NotifyIcon? _tray;
    private System.Drawing.Icon? _icon;
    private Task<int>? _runtime;
    /// <summary>
    /// _exiting is set once exit is confirmed and silences popups and runtime-end reports from then
    /// on; _confirmingExit is true only while the confirmation is open.
    /// </summary>
    private bool _exiting;
    private bool _confirmingExit;

    public AudioBoxApplication(
        string[] args,
        AudioBoxStatus? status = null,
        Func<AudioBoxStatus, CancellationToken, Task<int>>? run = null,
        Func<bool>? confirmExit = null)
    {
        _args = args;
        _status = status ?? new AudioBoxStatus(null);
        _run = run ?? ((state, token) => Program.RunAsync(_args, state, token));
        _confirmExit = confirmExit ?? (() => QuitConfirmation.Show("Audio Box"));
        // Hiding or closing windows never ends the application; only the Shutdown call in
        // RequestExit does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }

    internal StatusWindow? StatusWindow => _window;
    internal bool TrayVisible => _tray?.Visible == true;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _window = new StatusWindow(_status);
        _window.ExitRequested += RequestExit;
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Images", "ERC_Icons_AudioBox.ico");
        // Cloning the system icon gives an instance this class owns, so OnExit can dispose _icon
        // whichever way it was created.
        _icon = File.Exists(iconPath) ? new System.Drawing.Icon(iconPath) : (System.Drawing.Icon)SystemIcons.Application.Clone();
        var menu = new ContextMenuStrip();
        menu.Items.Add("Show status", null, (_, _) => ShowStatus());
        menu.Items.Add("Quit Audio Box", null, (_, _) => RequestExit());
        _tray = new NotifyIcon { Icon = _icon, Text = "ErcAudioBox", Visible = true, ContextMenuStrip = menu };
        _tray.MouseClick += (_, mouse) => { if (mouse.Button == MouseButtons.Left) { if (_window.IsVisible) { _window.Hide(); } else { ShowStatus(); } } };
        _status.IssueReported += IssueReported;
        _status.IdentifyRequested += Identify;
        // The runtime runs on the thread pool so the dispatcher stays free; _shutdown.Token is its
        // only stop signal.
        _runtime = Task.Run(() => _run(_status, _shutdown.Token));
        _ = ObserveRuntime();
    }

    /// <summary>
    /// Started from OnStartup on the UI thread, so code after the await resumes there. If the
    /// runtime ends without a confirmed exit, the status is marked disconnected and an issue is
    /// raised, which opens the popup. A result of 0 gives the plain stop message and any other
    /// value the check-the-log message; a thrown exception reports its own message.
    /// </summary>
    async Task ObserveRuntime()
    {
        try
        {
            var result = await _runtime!;
            if (_exiting) { return; }
            _status.SetConnection(false);
            _status.SetConfiguration("Gestopt");
            _status.ReportIssue(result == 0
                ? "Audio Box has stopped."
                : "Audio Box could not start or stopped unexpectedly. Please check the log file.", DateTimeOffset.Now);
        }
        catch (Exception ex)
        {
            if (!_exiting) { _status.ReportIssue(ex.Message, DateTimeOffset.Now); };
        }
    }

    /// <summary>
    /// Status events may arrive from the runtime thread, so both handlers post their work to the
    /// dispatcher instead of touching the window directly.
    /// </summary>
    void Identify() => Dispatcher.BeginInvoke(ShowStatus);

    void IssueReported() => Dispatcher.BeginInvoke(() =>
    {
        if (!_exiting)
        {
            ShowStatus();
        }
    });

    void ShowStatus()
    {
        // No popup appears during exit or while the confirmation is open, so the window cannot
        // cover the dialog.
        if (_exiting || _confirmingExit || _window is null)
        {
            return;
        }
        _window.Show();
        _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    /// <summary>
    /// Repeat calls from the tray menu or the window's Exit button are dropped while a confirmation
    /// or an exit is in progress.
    /// </summary>
    async void RequestExit()
    {
        if (_exiting || _confirmingExit) { return; }
        // Recorded before the dialog opens, because focus moving to the dialog fires the window's
        // Deactivated handler, which hides it; a declined exit reopens the window only if it was
        // showing.
        var notificationVisible = _window?.IsVisible == true;
        _confirmingExit = true;
        bool confirmed;
        try { confirmed = _confirmExit(); }
        finally { _confirmingExit = false; }
        if (!confirmed)
        {
            if (notificationVisible) { ShowStatus(); }
            return;
        }
        _exiting = true;
        _window?.Hide();
        try
        {
            // Cancels the runtime's token and waits for it to finish before Shutdown, so the
            // runtime stops along its own path; any exception it throws is discarded.
            await _shutdown.CancelAsync();
            if (_runtime is not null) { await _runtime; }
        }
        catch (Exception) { /* The user chose to exit; always remove the tray icon. */ }
        finally
        {
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _status.IssueReported -= IssueReported;
        _status.IdentifyRequested -= Identify;
        _window?.Dispose();
        _tray?.ContextMenuStrip?.Dispose();
        _tray?.Dispose();
        _icon?.Dispose();
        _shutdown.Dispose();
        base.OnExit(e);
    }
}

internal static class UiDiagnostics
{
    /// <summary>
    /// Runs the real AudioBoxApplication with a stub runtime that waits for cancellation and a
    /// confirmation that counts its calls and returns allowExit. It then scripts UI actions and
    /// checks the results, returning 0 and writing PASS, or 1 and writing FAIL with the first
    /// failed check.
    /// </summary>
    internal static int Run(string resultPath)
    {
        var status = new AudioBoxStatus(new PlaybackSettings());
        var stopped = false;
        var allowExit = false;
        var confirmations = 0;
        Exception? failure = null;
        var app = new AudioBoxApplication([], status, async (_, token) =>
        {
            try { await Task.Delay(Timeout.Infinite, token); }
            catch (OperationCanceledException) { stopped = true; }
            return 0;
        }, () =>
        {
            confirmations++;
            return allowExit;
        });
        // Posted to the dispatcher because Startup fires inside base.OnStartup, before the window
        // and tray are created.
        app.Startup += (_, _) => app.Dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                Check(app.TrayVisible && !app.StatusWindow!.IsVisible, "Startup in tray");
                var startupExit = (System.Windows.Controls.Button)app.StatusWindow!.FindName("ExitButton");
                startupExit.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                // The short waits let work posted with BeginInvoke run before the next check.
                await Task.Delay(100);
                // One confirmation was shown and declined, so the tray stays and the runtime was
                // not cancelled.
                Check(confirmations == 1 && app.TrayVisible && !stopped, "Declining exit keeps runtime and tray running");
                Check(app.StatusWindow.WindowStyle == WindowStyle.None &&
                    app.StatusWindow.ResizeMode == ResizeMode.NoResize, "Notification has no title bar or resize frame");
                var choice = (System.Windows.Controls.ComboBox)app.StatusWindow.FindName("PlaybackProfileChoice");
                Check(((PlaybackProfile)choice.SelectedItem) == PlaybackProfile.Stable, "Stable is the default playback profile");
                // The selection handler saves synchronously, so the stored profile can be read
                // back at once.
                choice.SelectedItem = PlaybackProfile.Balanced;
                Check(status.PlaybackSettings.Profile == PlaybackProfile.Balanced, "Dropdown stores the selected profile without starting audio");
                status.SetDetectedDevices([
                    new() { Id = "ASIO1", IsAsio = true, OutputCount = 8 },
                    new() { Id = "ASIO2", IsAsio = true, DetectionStatus = "Unavailable · driver error" }]);
                await Task.Delay(100);
                Check(!app.StatusWindow.IsVisible && status.Snapshot.Issues.Count == 0, "Device detection does not open popup");
                Check(((System.Windows.Controls.ItemsControl)app.StatusWindow.FindName("Devices")).Items.Count == 2, "Detected devices visible");
                // Configuration selects the hardware output ASIO1; the listed ASIO2 is unused.
                status.ApplyDevices([new() { AudioCardId = "ASIO1", IsAsio = true }]);
                status.SetDeviceState("ASIO1", "Active");
                Check(status.Snapshot.Devices[1].Status == "Unused", "Unused device after configuration");
                var devices = (System.Windows.Controls.ItemsControl)app.StatusWindow.FindName("Devices");
                Check(devices.Items.Count == 1 && ((AudioDeviceStatus)devices.Items[0]!).Id == "ASIO1", "Only selected ASIO device visible");
                status.SetConnection(true); status.SetControl("Verbonden"); status.SetCoreMode(Calvavio.ErcBasics.Types.ErcMode.Operational);
                status.SetDeviceState("ASIO1", "Unavailable · driver error");
                Check(((System.Windows.Controls.TextBlock)app.StatusWindow.FindName("OperationalState")).Text == "Operational", "Device failure does not replace ERC state");
                // The check expects a single non-ASIO entry to replace both ASIO cards in the
                // list.
                status.ApplyDevices([new() { IsAsio = false }]);
                Check(devices.Items.Count == 1 && !((AudioDeviceStatus)devices.Items[0]!).IsAsio, "Windows audio hides all ASIO devices");
                status.ApplyDevices([]);
                Check(devices.Items.Count == 0 && ((System.Windows.Controls.TextBlock)app.StatusWindow.FindName("NoDevices")).Visibility == Visibility.Visible, "Empty selection shows no devices");
                await Task.Delay(100);
                Check(!app.StatusWindow.IsVisible, "Configuration and Core state changes do not open popup");
                app.StatusWindow.Close();
                status.SetIdentity("AB-0123"); status.SetCore("127.0.0.1", 5000); status.SetConfiguration("Gereed");
                var now = DateTimeOffset.UtcNow;
                status.ReportIssue("Test warning", now);
                await Task.Delay(100);
                Check(app.StatusWindow.IsVisible, "Issue opens popup");
                Check(((System.Windows.Documents.Run)app.StatusWindow.FindName("BoxId")).Text == "AB-0123", "Status updates");
                Check(((System.Windows.Controls.TextBlock)app.StatusWindow.FindName("Version")).Text.StartsWith("Version: "), "Version label");

                app.StatusWindow.Close();
                Check(!app.StatusWindow.IsVisible && app.TrayVisible, "Close hides to tray");
                // Same message with a later time; the check expects no popup for it, while a
                // different message carrying the earlier time must reopen the window.
                status.ReportIssue("Test warning", now.AddSeconds(1));
                await Task.Delay(100);
                Check(!app.StatusWindow.IsVisible, "Duplicate warning stays quiet");
                status.ReportIssue("New warning", now);
                await Task.Delay(100);
                Check(app.StatusWindow.IsVisible, "New warning reopens popup");
                app.StatusWindow.WindowState = WindowState.Minimized;
                Check(!app.StatusWindow.IsVisible && app.TrayVisible, "Minimize hides to tray");
                status.Identify("Identify test");
                await Task.Delay(100);
                Check(app.StatusWindow.IsVisible && app.StatusWindow.WindowState == WindowState.Normal, "Identify restores popup");
                var led = (System.Windows.Controls.Border)app.StatusWindow.FindName("IdentifyLed");
                var shade = (System.Windows.Shapes.Rectangle)app.StatusWindow.FindName("IdentifyShade");
                Check(led.IsVisible && shade.HasAnimatedProperties, "Identify starts yellow LED animation");
                app.StatusWindow.Close();
                // The popup was dismissed during an ongoing Identify, so a repeat must leave it
                // hidden; only a new session after StopIdentify reopens it.
                status.Identify("Repeated Identify");
                await Task.Delay(100);
                Check(!app.StatusWindow.IsVisible && status.Snapshot.IsIdentifying, "Repeated Identify does not reopen dismissed popup");
                status.StopIdentify();
                await Task.Delay(100);
                Check(led.Visibility == Visibility.Collapsed && !shade.HasAnimatedProperties, "Identify reset removes LED animation");
                status.Identify("New Identify session");
                await Task.Delay(100);
                Check(app.StatusWindow.IsVisible && led.IsVisible, "New Identify session reopens popup");
                status.StopIdentify();
            }
            catch (Exception ex) { failure = ex; }
            // Runs whether or not a check failed, so the confirmed exit always ends app.Run and
            // the result file still gets written.
            allowExit = true;
            var exit = (System.Windows.Controls.Button)app.StatusWindow!.FindName("ExitButton");
            exit.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }));
        app.Run();
        // stopped is set only when the stub runtime saw its token cancelled, which shows that exit
        // cancelled the runtime.
        if (!stopped && failure is null) { failure = new Exception("Engine was not stopped"); }
        File.WriteAllText(resultPath, failure is null
            ? "PASS: borderless notification; startup devices; configured/unused devices; live status; issue popup; close/minimize; deduplication; identification; graceful exit."
            : $"FAIL: {failure}");
        return failure is null ? 0 : 1;
    }

    private static void Check(bool condition, string name)
    {
        // The exception message is the check's name, which ends up in the FAIL line.
        if (!condition) { throw new Exception(name); }
    }
}
