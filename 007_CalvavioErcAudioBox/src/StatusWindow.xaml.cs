/*
 * Shows a status popup for a shared AudioBoxStatus. Refresh runs once at construction and again on
 * every Changed event, redrawing the identity, identify LED, state and device list. Closing,
 * minimizing, Escape and losing focus only hide the window, and Dispose drops the subscription. A
 * profile change is saved at once, and Exit only raises ExitRequested.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Calvavio.ErcAudioBox.AudioCore;
using Calvavio.ErcAudioBox.Services;

namespace Calvavio.ErcAudioBox;

public partial class StatusWindow : IDisposable
{
    private readonly AudioBoxStatus _status;

    public event Action? ExitRequested;

    public StatusWindow(AudioBoxStatus status)
    {
        InitializeComponent();
        _status = status;
        PlaybackProfileChoice.ItemsSource = Enum.GetValues<PlaybackProfile>();
        // Setting this fires PlaybackProfileChanged, which returns early because the profile is
        // unchanged, so nothing is saved at startup.
        PlaybackProfileChoice.SelectedItem = _status.PlaybackSettings.Profile;
        _status.Changed += Refresh;
        Refresh();
        Deactivated += (_, _) => Hide();
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { Hide(); e.Handled = true; } };
        Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            // Places the window at the bottom right with a 16-pixel margin, clamped to the work
            // area: a 1920x1040 area and a 400x300 window give Left 1504 and Top 724.
            Left = Math.Max(area.Left, area.Right - ActualWidth - 16);
            Top = Math.Max(area.Top, area.Bottom - ActualHeight - 16);
        };
    }

    void Refresh()
    {
        // Changed may be raised off the UI thread, so the call is posted back to the dispatcher
        // before any control is touched.
        if (!Dispatcher.CheckAccess()) { _ = Dispatcher.BeginInvoke(Refresh); return; }
        var state = _status.Snapshot;
        BoxId.Text = state.BoxId;
        Version.Text = "Version: " + state.Version;
        IdentifyLed.Tag = state.IsIdentifying;
        IdentifyLed.Visibility = state.IsIdentifying ? Visibility.Visible : Visibility.Collapsed;
        OperationalState.Text = state.OperationalState;
        DevicesHeading.Text = state.HasConfiguration ? "Audio devices" : "ASIO devices found";
        // Once a configuration exists, devices marked Unused are hidden; before that, every
        // detected device is listed.
        var devices = state.Devices.Where(d => !state.HasConfiguration || d.Status != "Unused").ToArray();
        Devices.ItemsSource = devices;
        NoDevices.Visibility = devices.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        NoDevices.Text = state.HasConfiguration ? "No audio devices selected" : "No ASIO devices detected";
    }

    /// <summary>
    /// Cancelling keeps this window object usable for later Show calls.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e) { e.Cancel = true; Hide(); }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WindowState.Minimized) { Hide(); }
    }

    void HideClick(object sender, RoutedEventArgs e) => Hide();
    void ExitClick(object sender, RoutedEventArgs e) => ExitRequested?.Invoke();

    void PlaybackProfileChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_status is null || PlaybackProfileChoice.SelectedItem is not PlaybackProfile profile ||
            profile == _status.PlaybackSettings.Profile)
        {
            return;
        }

        try
        {
            _status.PlaybackSettings.Save(profile);
            PlaybackProfileHint.Text = "Saved. Applies on next configuration or restart.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Restores the stored profile; the selection event this fires hits the early return
            // above, so no save loop follows.
            PlaybackProfileChoice.SelectedItem = _status.PlaybackSettings.Profile;
            PlaybackProfileHint.Text = "Could not save this setting. Check folder permissions.";
        }
    }

    public void Dispose() => _status.Changed -= Refresh;
}
