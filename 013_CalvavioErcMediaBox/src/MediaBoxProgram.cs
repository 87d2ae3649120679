using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using Calvavio.BoxUi;
using Calvavio.ErcMediaBox.Services;
using Application = System.Windows.Application;

namespace Calvavio.ErcMediaBox;

internal static class MediaBoxProgram
{
    [STAThread]
    static int Main(string[] args)
    {
        var smoke = Array.IndexOf(args, "--ui-smoke");
        if (smoke >= 0 && smoke + 1 < args.Length) { return UiDiagnostics.Run(args[smoke + 1]); }

        using var guard = new Mutex(true, "Local\\Calvavio.ErcMediaBox.Tray", out var first);
        return first ? new MediaBoxApplication(args).Run() : 0;
    }
}

internal sealed class MediaBoxApplication : Application
{
    private readonly string[] _args;
    private readonly MediaBoxStatus _status;
    private readonly Func<MediaBoxStatus, CancellationToken, Task<int>> _run;
    private readonly Func<bool> _confirmExit;
    private readonly CancellationTokenSource _shutdown = new();
    private StatusWindow? _window;
    private NotifyIcon? _tray;
    private Icon? _icon;
    private Task<int>? _runtime;
    private bool _exiting;
    private bool _confirmingExit;

    public MediaBoxApplication(
        string[] args,
        MediaBoxStatus? status = null,
        Func<MediaBoxStatus, CancellationToken, Task<int>>? run = null,
        Func<bool>? confirmExit = null)
    {
        _args = args;
        _status = status ?? new MediaBoxStatus();
        _run = run ?? ((state, token) => Program.RunAsync(_args, state, token));
        _confirmExit = confirmExit ?? (() => QuitConfirmation.Show("Media Box"));
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }

    internal StatusWindow StatusWindow => _window!;
    internal bool TrayVisible => _tray?.Visible == true;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _window = new StatusWindow(_status);
        _window.ExitRequested += RequestExit;
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Images", "ERC_Icons_MediaBox.ico");
        _icon = File.Exists(iconPath) ? new Icon(iconPath) : (Icon)SystemIcons.Application.Clone();
        var menu = new ContextMenuStrip();
        menu.Items.Add("Show status", null, (_, _) => ShowStatus());
        menu.Items.Add("Quit Media Box", null, (_, _) => RequestExit());
        _tray = new NotifyIcon { Icon = _icon, Text = "ErcMediaBox", Visible = true, ContextMenuStrip = menu };
        _tray.MouseClick += (_, mouse) => { if (mouse.Button == MouseButtons.Left) { if (_window.IsVisible) { _window.Hide(); } else { ShowStatus(); } } };
        _status.IssueReported += IssueReported;
        _status.IdentifyRequested += Identify;
        _runtime = Task.Run(() => _run(_status, _shutdown.Token));
        _ = ObserveRuntime();
    }

    async Task ObserveRuntime()
    {
        try
        {
            var result = await _runtime!;
            if (_exiting) { return; }
            _status.SetConnection(false);
            _status.ReportIssue(result == 0
                ? "Media Box has stopped."
                : "Media Box could not start or stopped unexpectedly. Please check the log file.", DateTimeOffset.Now);
        }
        catch (Exception ex)
        {
            if (!_exiting) { _status.ReportIssue(ex.Message, DateTimeOffset.Now); }
        }
    }

    void Identify() => Dispatcher.BeginInvoke(ShowStatus);

    void IssueReported() => Dispatcher.BeginInvoke(() => { if (!_exiting) { ShowStatus(); } });

    void ShowStatus()
    {
        if (_exiting || _confirmingExit || _window is null) { return; }
        _window.Show();
        _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    async void RequestExit()
    {
        if (_exiting || _confirmingExit) { return; }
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
