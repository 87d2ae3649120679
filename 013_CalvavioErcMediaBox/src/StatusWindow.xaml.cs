/*
 * Shows the box's MediaBoxStatus in a small window and redraws it whenever the status raises
 * Changed. Once loaded, the window sits in the bottom-right corner of the work area. Losing focus,
 * Escape, minimising, closing or the hide button only hide it. Exit is handed to whoever handles
 * ExitRequested, and Dispose detaches the window from the status event.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Calvavio.ErcMediaBox.Services;

namespace Calvavio.ErcMediaBox;

public partial class StatusWindow : IDisposable
{
    private readonly MediaBoxStatus _status;

    public event Action? ExitRequested;

    public StatusWindow(MediaBoxStatus status)
    {
        InitializeComponent();
        _status = status;
        _status.Changed += Refresh;
        Refresh();
        Deactivated += (_, _) => Hide();
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { Hide(); e.Handled = true; } };
        Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            // The window's right edge sits 16 pixels inside the work area, but Math.Max keeps its
            // left edge from going past the area's left side when the window is wider than the
            // area.
            Left = Math.Max(area.Left, area.Right - ActualWidth - 16);
            Top = Math.Max(area.Top, area.Bottom - ActualHeight - 16);
        };
    }

    void Refresh()
    {
        // Changed may be raised on any thread, so the call is posted to the window's dispatcher
        // and the controls are only touched there.
        if (!Dispatcher.CheckAccess()) { _ = Dispatcher.BeginInvoke(Refresh); return; }
        var state = _status.Snapshot;
        BoxId.Text = state.BoxId;
        Version.Text = "Version: " + state.Version;
        IdentifyLed.Tag = state.IsIdentifying;
        IdentifyLed.Visibility = state.IsIdentifying ? Visibility.Visible : Visibility.Collapsed;
        OperationalState.Text = state.OperationalState;
        DevicesSection.Visibility = state.HasConfiguration ? Visibility.Visible : Visibility.Collapsed;
        Devices.ItemsSource = state.Devices;
    }

    /// <summary>
    /// The close is cancelled so that the window object survives and can be shown again later.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e) { e.Cancel = true; Hide(); }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WindowState.Minimized) { Hide(); }
    }

    void HideClick(object sender, RoutedEventArgs e) => Hide();
    void ExitClick(object sender, RoutedEventArgs e) => ExitRequested?.Invoke();

    public void Dispose() => _status.Changed -= Refresh;
}
