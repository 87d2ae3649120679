/*
 * Hosts the operator's main game window and keeps several animated regions in step with the shared
 * room model from RoomManager. Hint-panel and room-model property changes drive the hint overlay,
 * its progress bar and the bottom panel, which shows either the prepper QR code or the room-light
 * grid. Window-state changes switch between a bordered window and a borderless fullscreen mode,
 * and shortcut keys are caught at the message-loop level before normal routing. Every height
 * animation first pins the current animated value, then animates from it, so a reversal mid-way
 * never jumps. Event subscriptions made in the constructor are removed again in Window_Closed.
 */
using Microsoft.Extensions.Configuration;
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.Logging;
using Calvavio.ErcGameHost.CoreConnection;
using Calvavio.ErcGameHost.EditorDialogs;
using Calvavio.ErcGameHost.Models;
using Calvavio.ErcGameHost.Services;
using Calvavio.ErcGameHost.Types;
using Calvavio.ErcGameHost.ViewModels;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Calvavio.ErcGameHost;
/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Design width in layout units: the grid height is scaled against it so the design keeps a
    /// fixed width and only its height follows the window's aspect ratio.
    /// </summary>
    private const double LayoutWidth = 2304d;

    private readonly RoomViewModel _model;
    /// <summary>
    /// Re-entrancy guard for Window_StateChanged, which sets WindowState itself and would otherwise
    /// be raised again from inside its own handler.
    /// </summary>
    private bool _busy = false;
    /// <summary>
    /// Currently open hint selection mode; null means the hint panel is closed, and every hint
    /// navigation call checks this first.
    /// </summary>
    private HintSelectionMode? _openHintMode;
    /// <summary>
    /// The user's wish to see the room-light grid, kept apart from what is shown because the QR
    /// code takes priority and can temporarily hide the lights.
    /// </summary>
    private bool _roomLightsRequestedOpen;
    /// <summary>
    /// Mode actually shown by the bottom panel, recomputed by UpdateBottomPanelState.
    /// </summary>
    private BottomPanelMode _bottomPanelMode = BottomPanelMode.None;
    /// <summary>
    /// Incremented on every bottom-panel height change so that Completed handlers of superseded
    /// animations can tell they are stale.
    /// </summary>
    private int _bottomPanelAnimationVersion;
    /// <summary>
    /// Set once the room manager has stopped, so the repeated Close call is let through.
    /// </summary>
    private bool _roomManagerStopped;

    public MainWindow()
    {
        // Store outside "Program Files" so the config is writable.
        BasicInfo.StorageBasePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            BasicInfo.CompanyName);

        // The logger reads appsettings.json before any UI is built, so it can record what happens
        // during InitializeComponent.
        LoggerHelper.SetupLogger(new ConfigurationBuilder().AddJsonFile("appsettings.json").Build());

        InitializeComponent();

        // The window shares RoomManager's single model instance rather than creating its own, so
        // the subscriptions below react to changes made anywhere in the application.
        _model = RoomManager.Instance.Model;
        DataContext = _model;
        _model.HintPanelViewModel.PropertyChanged += HintPanelViewModel_PropertyChanged;
        _model.PropertyChanged += RoomViewModel_PropertyChanged;
        // The light list is only watched when it raises collection changes; otherwise the
        // room-light panel height is not recomputed when lights are added or removed.
        if (_model.LightStatusList is INotifyCollectionChanged lightStatusCollection)
        {
            lightStatusCollection.CollectionChanged += LightStatusList_CollectionChanged;
        }
        // The window starts with the menu hidden and in the bordered, non-fullscreen state
        // regardless of the XAML defaults.
        HideMenuPanel();
        _model.IsFullscreen = false;
        WindowState = WindowState.Normal;
        // ComponentDispatcher's event is static, so this handler must be removed in Window_Closed
        // or the delegate would keep the window reachable.
        ComponentDispatcher.ThreadPreprocessMessage += ComponentDispatcher_ThreadPreprocessMessage;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Sizes are applied before the room manager starts; the bottom panel is set without
        // animation so it opens at its final height.
        UpdateAdaptiveLayout(layoutRoot.ActualWidth, layoutRoot.ActualHeight);
        UpdateBottomPanelState(animate: false);
        await RoomManager.Instance.StartAsync();
    }

    private void LayoutRoot_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateAdaptiveLayout(e.NewSize.Width, e.NewSize.Height);
    }

    private void LeftWorkspace_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only an open bottom panel needs resizing, because its maximum height is a share of the
        // left workspace's height.
        if (bottomPanelHost != null && _bottomPanelMode != BottomPanelMode.None)
        {
            UpdateBottomPanelState(animate: false);
        }
    }

    private void UpdateAdaptiveLayout(double availableWidth, double availableHeight)
    {
        // Size events can arrive before the grid exists or with a zero size, which would otherwise
        // give a zero or infinite height.
        if (mainGrid == null || availableWidth <= 0 || availableHeight <= 0)
        {
            return;
        }

        // The design is calculated for a 16:9 window with a 2304px width. A wider settings/dashboard area
        // adds only vertical drawing space; all X coordinates and fonts stay unchanged.
        mainGrid.Height = LayoutWidth * availableHeight / availableWidth;
    }

    /// <summary>
    /// Runs for every message on the UI thread before WPF routes it, so shortcuts fire whichever
    /// control has focus.
    /// </summary>
    private void ComponentDispatcher_ThreadPreprocessMessage(ref MSG msg, ref bool handled)
    {
        const int WM_KEYDOWN = 0x0100;
        const int WM_SYSKEYDOWN = 0x0104;

        // Messages already handled elsewhere are skipped, as is everything other than key-down;
        // WM_SYSKEYDOWN covers Alt combinations and F10.
        if (handled
            || (msg.message != WM_KEYDOWN && msg.message != WM_SYSKEYDOWN)
            || (msg.lParam.ToInt64() & 0x4000_0000) != 0)
        {
            return;
        }

        var key = KeyInterop.KeyFromVirtualKey(msg.wParam.ToInt32());
        // Marking the message handled keeps the key from also reaching the focused control, such
        // as a text box.
        if (QuickControlShortcutService.Instance.TryHandle(key, Keyboard.Modifiers))
        {
            handled = true;
        }
    }

    private async void Window_Closing(object sender, CancelEventArgs e)
    {
        if (_roomManagerStopped)
        {
            return;
        }
        // Closing during a running game needs confirmation; answering No sets Cancel before the
        // first await, so the cancellation still takes effect.
        if (RoomManager.Instance.GameInfo.GameIsRunning)
        {
            if (MessageBox.Show("There is still a game running, are you sure to close?.", "Close ERC", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                e.Cancel = true;
                await RoomManager.Instance.StopAsync();
                _roomManagerStopped = true;
                Dispatcher.InvokeAsync(Close);
            }
            else
            {
                e.Cancel = true;
            }
        }
        else
        {
            e.Cancel = true;
            await RoomManager.Instance.StopAsync();
            _roomManagerStopped = true;
            Dispatcher.InvokeAsync(Close);
        }
    }

    private void Window_Closed(object sender, EventArgs e)
    {
        // Every subscription made in the constructor is undone here so the shared model and the
        // static dispatcher event keep no reference to the closed window.
        ComponentDispatcher.ThreadPreprocessMessage -= ComponentDispatcher_ThreadPreprocessMessage;
        _model.HintPanelViewModel.PropertyChanged -= HintPanelViewModel_PropertyChanged;
        _model.PropertyChanged -= RoomViewModel_PropertyChanged;
        if (_model.LightStatusList is INotifyCollectionChanged lightStatusCollection)
        {
            lightStatusCollection.CollectionChanged -= LightStatusList_CollectionChanged;
        }
        TraceLog.Info("----- ErcGameHost Stopped -----");
    }

    private void RoomViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // QR visibility is changed through the model, by buttons here or elsewhere, so the bottom
        // panel follows it through this handler.
        if (e.PropertyName == nameof(RoomViewModel.PrepperQrCodeVisible))
        {
            UpdateBottomPanelState();
        }
    }

    private void LightStatusList_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A changed light count changes the row count and therefore the height, but only while the
        // lights are the shown content.
        if (_bottomPanelMode == BottomPanelMode.RoomLights)
        {
            UpdateBottomPanelState();
        }
    }

    private void HintPanelViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(HintPanelViewModel.ActualHintVisible))
        {
            // Showing a hint fades the overlay in and restarts the progress bar; hiding resets the
            // bar first and then fades out.
            if (_model.HintPanelViewModel.ActualHintVisible)
            {
                ShowActiveHintOverlay();
                StartActiveHintProgress();
            }
            else
            {
                ResetActiveHintProgress();
                HideActiveHintOverlay();
            }
        }
        else if (e.PropertyName == nameof(HintPanelViewModel.ActualHintInfoText)
                 && _model.HintPanelViewModel.ActualHintVisible)
        {
            StartActiveHintProgress();
        }
    }

    private void ShowActiveHintOverlay()
    {
        // Clearing the running animation would snap Opacity back to its base value, so the current
        // animated value is captured and written back to make the fade start where the previous
        // one stopped.
        double startOpacity = activeHintOverlay.Opacity;
        activeHintOverlay.BeginAnimation(OpacityProperty, null);
        activeHintOverlay.Opacity = startOpacity;
        activeHintOverlay.Visibility = Visibility.Visible;
        activeHintOverlay.IsHitTestVisible = true;

        var animation = new DoubleAnimation(startOpacity, 1, TimeSpan.FromMilliseconds(250))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        activeHintOverlay.BeginAnimation(OpacityProperty, animation);
    }

    private void HideActiveHintOverlay()
    {
        // An overlay that is already hidden needs no fade-out.
        if (activeHintOverlay.Visibility != Visibility.Visible)
        {
            return;
        }

        double startOpacity = activeHintOverlay.Opacity;
        activeHintOverlay.BeginAnimation(OpacityProperty, null);
        activeHintOverlay.Opacity = startOpacity;

        var animation = new DoubleAnimation(startOpacity, 0, TimeSpan.FromMilliseconds(300))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };
        // If a new hint became visible during the 300 ms fade, the overlay is left as
        // ShowActiveHintOverlay set it; otherwise it is made hidden and stops catching clicks.
        animation.Completed += (_, _) =>
        {
            if (_model.HintPanelViewModel.ActualHintVisible)
            {
                return;
            }

            activeHintOverlay.BeginAnimation(OpacityProperty, null);
            activeHintOverlay.Opacity = 0;
            activeHintOverlay.IsHitTestVisible = false;
            // Hidden rather than Collapsed keeps the overlay's space in the layout.
            activeHintOverlay.Visibility = Visibility.Hidden;
        };
        activeHintOverlay.BeginAnimation(OpacityProperty, animation);
    }

    private void StartActiveHintProgress()
    {
        // Any running width animation is removed so the bar really restarts at zero.
        activeHintProgressIndicator.BeginAnimation(WidthProperty, null);
        activeHintProgressIndicator.Width = 0;

        var duration = RoomManager.Instance.HintDuration;
        // With no positive hint duration the bar is shown full at once instead of animating over a
        // zero or negative time.
        if (duration <= TimeSpan.Zero)
        {
            activeHintProgressIndicator.Width = activeHintProgressTrack.Width - 4;
            return;
        }

        // The bar grows from 0 to 4 units less than the track width; for a 400-wide track it ends
        // at 396. HoldEnd keeps it full after the duration ends.
        var animation = new DoubleAnimation(0, activeHintProgressTrack.Width - 4, duration)
        {
            FillBehavior = FillBehavior.HoldEnd
        };
        activeHintProgressIndicator.BeginAnimation(WidthProperty, animation);
    }

    private void ResetActiveHintProgress()
    {
        activeHintProgressIndicator.BeginAnimation(WidthProperty, null);
        activeHintProgressIndicator.Width = 0;
    }

    private void Window_StateChanged(object sender, EventArgs e)
    {
        // Setting WindowState below raises StateChanged again; the flag makes those nested calls
        // return at once.
        if (!_busy)
        {
            _busy = true;
            // The window goes back to Normal, drops its border and resizing, then is maximized
            // again, so the maximized state is entered with the borderless style already applied.
            if (WindowState == WindowState.Maximized)
            {
                // Nur für den internen Vollbildmodus
                WindowState = WindowState.Normal;
                ResizeMode = ResizeMode.NoResize;
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Maximized;
                _model.IsFullscreen = true;
            }
            else
            {
                WindowStyle = WindowStyle.SingleBorderWindow;
                ResizeMode = ResizeMode.CanResize;
                _model.IsFullscreen = false;
            }
            _busy = false;
            // Queued at Loaded priority so the layout is recomputed after WPF has applied the new
            // window size and ActualWidth and ActualHeight are current.
            Dispatcher.BeginInvoke(new Action(() => UpdateAdaptiveLayout(layoutRoot.ActualWidth, layoutRoot.ActualHeight)), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        HideMenuPanel();
        Close();
    }

    private void BtnRestoreWindow_Click(object sender, RoutedEventArgs e)
    {
        // Leaving fullscreen needs the password only when fullscreen is in Locked mode, and
        // CheckPassword passes anyway when no password is in use.
        if (RoomManager.Instance.Preferences.FullscreenStartMode != FullscreenStartMode.Locked || CheckPassword())
        {
            HideMenuPanel();
            WindowState = WindowState.Normal;
        }
    }

    private void BtnFullscreen_Click(object sender, RoutedEventArgs e)
    {
        HideMenuPanel();
        WindowState = WindowState.Maximized;
    }

    private async void BtnOperatorPanelClose_Click(object sender, RoutedEventArgs e)
    {
        // Tells the connected hub to close the alert panel; the command carries no payload.
        await ConnectionService.Instance.ConnectionHubConnector.InvokeCommand("GameHostAlert", CommandType.AlertPanelClose, null);
    }

    #region Menu panel
    private void MenuButton_Click(object sender, RoutedEventArgs e)
    {
        // The menu's visibility lives in RoomManager; the window only asks for it to change.
        RoomManager.Instance.RequestMenuVisible(true);
    }

    private void MenuRectangle_MouseDown(object sender, MouseButtonEventArgs e)
    {
        HideMenuPanel();
    }

    private static void HideMenuPanel()
    {
        RoomManager.Instance.RequestMenuVisible(false);
    }

    /// <summary>
    /// Preferences are password-protected when a password is set.
    /// </summary>
    private void PreferencesButton_Click(object sender, RoutedEventArgs e)
    {
        if (CheckPassword())
        {
            HideMenuPanel();
            // The current settings are kept before the dialog edits the shared preferences object,
            // and the preferences are stored after the dialog closes whatever result it returns.
            RoomManager.Instance.Preferences.KeepOriginalSettings();
            new Calvavio.ErcGameHost.EditorDialogs.EditPreferences(RoomManager.Instance.Preferences) { Owner = this }
                .ShowDialog();
            RoomManager.Instance.StorePreferences();
        }
    }

    private void LicenseInfoButton_Click(object sender, RoutedEventArgs e)
    {
        new LicenseInfoDialog { Owner = this }
            .ShowDialog();
    }
    private static bool CheckPassword()
    {
        if (RoomManager.Instance.Preferences.UsePassword)
        {
            // A dialog closed without a result gives null, which counts as a wrong password.
            return new Dialogs.PasswordDialog(RoomManager.Instance.Preferences.Password)
            {
                Owner = Application.Current.MainWindow
            }.ShowDialog() ?? false;
        }
        return true;
    }
    #endregion



    #region CoreControl-Buttons
    private async void BtnStartCore_Click(object sender, RoutedEventArgs e)
    {
        await RoomManager.Instance.LoadAndStartConfigurationAsync();
    }

    /// <summary>
    /// A running game needs confirmation before restarting, since the restart stops it.
    /// </summary>
    private async void BtnRestartCore_Click(object sender, RoutedEventArgs e)
    {
        if (!RoomManager.Instance.GameInfo.GameIsRunning ||
            MessageBox.Show("There is still a game running, restart will stop this game. Are you sure to restart?", "Close ERC", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            // The running configuration is fully stopped before it is loaded and started again.
            await RoomManager.Instance.StopConfigurationAsync();
            await RoomManager.Instance.LoadAndStartConfigurationAsync();
        }
    }
    #endregion



    #region Hint-Buttons
    private void BtnRoomHints_Click(object sender, RoutedEventArgs e)
    {
        ToggleHintPanel(HintSelectionMode.Room);
    }

    private void BtnPuzzleHints_Click(object sender, RoutedEventArgs e)
    {
        ToggleHintPanel(HintSelectionMode.Puzzle);
    }

    /// <summary>
    /// Clicking the button of the open mode closes the panel; clicking the other mode switches to
    /// it.
    /// </summary>
    private void ToggleHintPanel(HintSelectionMode mode)
    {
        if (_openHintMode == mode)
        {
            CloseHintPanel();
            return;
        }

        OpenHintPanel(mode);
    }

    internal void OpenHintPanel(HintSelectionMode mode)
    {
        // Reopening the mode that is already open does nothing, so the panel's selection is not
        // prepared again.
        if (_openHintMode == mode)
        {
            return;
        }

        _openHintMode = mode;
        // Only the mode is set here; the panel height follows when the selection panel reports its
        // desired height through HintSelectionPanel_DesiredHeightChanged.
        gameControlPanel.SetActiveHintMode(mode);
        hintSelectionPanel.Prepare(mode);
    }

    /// <summary>
    /// These return false without touching the panel when no hint mode is open, so the caller
    /// learns that nothing was done.
    /// </summary>
    internal bool SelectNextHint() => _openHintMode.HasValue && hintSelectionPanel.SelectNextHint();

    internal bool SelectPreviousHint() => _openHintMode.HasValue && hintSelectionPanel.SelectPreviousHint();

    internal bool ShowSelectedHint() => _openHintMode.HasValue && hintSelectionPanel.ShowSelectedHint();

    internal void FocusCustomHintInput()
    {
        // A custom hint is typed in room mode, so an open puzzle panel is switched to room mode
        // first.
        OpenHintPanel(HintSelectionMode.Room);
        hintSelectionPanel.FocusCustomHintInput();
    }

    internal void CloseHintPanel()
    {
        // The mode is cleared before the height animation, so any later desired-height report
        // while collapsing is ignored.
        _openHintMode = null;
        gameControlPanel.SetActiveHintMode(null);
        AnimateHintPanelHeight(0);
    }

    private void HintSelectionPanel_CloseRequested(object? sender, RoutedEventArgs e)
    {
        CloseHintPanel();
    }

    private void HintSelectionPanel_DesiredHeightChanged(object? sender, RoutedEventArgs e)
    {
        // Desired-height reports are ignored while the panel is closed, so it cannot reopen by
        // itself.
        if (_openHintMode.HasValue)
        {
            AnimateHintPanelHeight(hintSelectionPanel.DesiredPanelHeight);
        }
    }

    private void AnimateHintPanelHeight(double targetHeight)
    {
        // Starting from ActualHeight lets a change mid-animation continue from the visible height
        // instead of jumping.
        double startHeight = hintPanelHost.ActualHeight;
        hintPanelHost.BeginAnimation(HeightProperty, null);
        hintPanelHost.Height = startHeight;

        var animation = new DoubleAnimation(startHeight, targetHeight, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        // After completion the animation is removed and its target written as the local Height, so
        // later animations and layout read a real value.
        animation.Completed += (_, _) =>
        {
            hintPanelHost.BeginAnimation(HeightProperty, null);
            hintPanelHost.Height = targetHeight;
        };
        hintPanelHost.BeginAnimation(HeightProperty, animation);
    }
    #endregion


    #region Bottom-Panel: Prepper-QR and Room-Lights
    private enum BottomPanelMode
    {
        None,
        RoomLights,
        PrepperQr
    }

    private void UpdateBottomPanelState(bool animate = true)
    {
        // The QR code wins over the lights: with both requested, the QR is shown and the lights
        // request is remembered for later.
        BottomPanelMode mode = _model.PrepperQrCodeVisible
            ? BottomPanelMode.PrepperQr
            : _roomLightsRequestedOpen
                ? BottomPanelMode.RoomLights
                : BottomPanelMode.None;

        _bottomPanelMode = mode;
        // A ScaleY of -1 flips a button's triangle to show that its panel is open.
        prepperQrTriangleTransform.ScaleY = _model.PrepperQrCodeVisible ? -1 : 1;
        roomLightsTriangleTransform.ScaleY = mode == BottomPanelMode.RoomLights ? -1 : 1;

        // Content is switched before opening; when closing, the old content stays visible until
        // the collapse finishes in FinishAnimation.
        if (mode != BottomPanelMode.None)
        {
            ShowBottomPanelContent(mode);
        }

        double targetHeight = mode switch
        {
            BottomPanelMode.RoomLights => GetRoomLightsPanelHeight(),
            BottomPanelMode.PrepperQr => GetPrepperQrPanelHeight(),
            _ => 0
        };

        AnimateBottomPanelHeight(targetHeight, mode, animate);
    }

    private void ShowBottomPanelContent(BottomPanelMode mode)
    {
        prepperQrPanel.Visibility = mode == BottomPanelMode.PrepperQr ? Visibility.Visible : Visibility.Collapsed;
        roomLightsPanel.Visibility = mode == BottomPanelMode.RoomLights ? Visibility.Visible : Visibility.Collapsed;
    }

    private double GetPrepperQrPanelHeight()
    {
        // The QR panel is 380 high unless the workspace limit is smaller.
        return Math.Min(380, GetMaximumBottomPanelHeight());
    }

    private double GetRoomLightsPanelHeight()
    {
        // The list is counted as plain objects, so any enumerable list type works.
        int lightCount = _model.LightStatusList.Cast<object>().Count();
        // Three lights per row, rounded up, and at least one row. Example: 7 lights give (7 + 2) /
        // 3 = 3 rows and 80 + 3 * 32 = 176; an empty list still gives 112.
        int rowCount = Math.Max(1, (lightCount + 2) / 3);
        return Math.Min(80 + (rowCount * 32), GetMaximumBottomPanelHeight());
    }

    private double GetMaximumBottomPanelHeight()
    {
        // Before the first layout pass ActualHeight is still 0.
        double availableHeight = leftWorkspace.ActualHeight;
        if (availableHeight <= 0)
        {
            // Window is not laid out yet: estimate based on the original height header + vertical margins
            availableHeight = mainGrid.Height - 224;
        }

        // At most 48% of the workspace, but never below 140; a workspace 1000 high allows 480,
        // while one 250 high still allows 140.
        return Math.Max(140, availableHeight * 0.48);
    }

    private void AnimateBottomPanelHeight(double targetHeight, BottomPanelMode requestedMode, bool animate)
    {
        // Each call claims a new version; when an older animation completes, its FinishAnimation
        // sees a newer version and leaves the height alone.
        int animationVersion = ++_bottomPanelAnimationVersion;

        void FinishAnimation()
        {
            // A stale finish is also skipped if the shown mode has changed since this animation
            // started.
            if (animationVersion != _bottomPanelAnimationVersion || _bottomPanelMode != requestedMode)
            {
                return;
            }

            bottomPanelHost.BeginAnimation(HeightProperty, null);
            bottomPanelHost.Height = targetHeight;
            // Content is hidden only after the panel has reached zero height, so it does not
            // vanish while still collapsing.
            if (requestedMode == BottomPanelMode.None)
            {
                ShowBottomPanelContent(BottomPanelMode.None);
            }
        }

        // The current animated height is pinned as the local value before the running animation is
        // removed, so the next animation starts without a jump.
        double startHeight = bottomPanelHost.ActualHeight;
        bottomPanelHost.BeginAnimation(HeightProperty, null);
        bottomPanelHost.Height = startHeight;

        // Without animation, or when the height would change by less than half a unit, the final
        // state is applied at once.
        if (!animate || Math.Abs(startHeight - targetHeight) < 0.5)
        {
            FinishAnimation();
            return;
        }

        var animation = new DoubleAnimation(startHeight, targetHeight, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new QuadraticEase
            {
                EasingMode = targetHeight > startHeight ? EasingMode.EaseOut : EasingMode.EaseIn
            }
        };
        animation.Completed += (_, _) => FinishAnimation();
        bottomPanelHost.BeginAnimation(HeightProperty, animation);
    }

    private void BtnCancelWaiting_Click(object sender, RoutedEventArgs e)
    {
        // Clears the model's auto-start request to stop the waiting state.
        RoomManager.Instance.Model.AutoStartRequested = false;
    }

    private void BtnCloseQrCode_Click(object sender, RoutedEventArgs e)
    {
        // Only the model is changed; RoomViewModel_PropertyChanged then updates the bottom panel.
        _model.PrepperQrCodeVisible = false;
    }

    private void BtnOpenQrCode_Click(object sender, RoutedEventArgs e)
    {
        _model.PrepperQrCodeVisible = !_model.PrepperQrCodeVisible;
    }

    private void BtnRoomLights_Click(object sender, RoutedEventArgs e)
    {
        // With the QR shown, the lights are requested and the QR is hidden; the model's change
        // notification then calls UpdateBottomPanelState, which now picks the lights, so no extra
        // call is made here.
        if (_model.PrepperQrCodeVisible)
        {
            _roomLightsRequestedOpen = true;
            _model.PrepperQrCodeVisible = false;
            return;
        }

        _roomLightsRequestedOpen = !_roomLightsRequestedOpen;
        UpdateBottomPanelState();
    }

    private void BtnCloseRoomLights_Click(object sender, RoutedEventArgs e)
    {
        _roomLightsRequestedOpen = false;
        UpdateBottomPanelState();
    }



    #endregion

    private void ContentControl_MouseUp(object sender, MouseButtonEventArgs e)
    {
    }

    private static SolidColorBrush GetBrush(DeviceConnectionState state)
    {
        // Maps a connection state to its text colour in the device tooltip; any other state is
        // shown in WhiteSmoke.
        return state switch
        {
            DeviceConnectionState.On => Brushes.LightGreen,
            DeviceConnectionState.Connecting => Brushes.Gold,
            DeviceConnectionState.Off => Brushes.IndianRed,
            _ => Brushes.WhiteSmoke,
        };
    }

    private void Rectangle_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Only clicks whose original source is a rectangle bound to a device open a state tooltip.
        if (e.OriginalSource is Rectangle rect)
        {
            if (rect.DataContext is DeviceModel device)
            {
                List<StateInfoLine> infoLines = device.GetStateInfo();
                StackPanel stateInfo = new()
                {
                    Orientation = Orientation.Vertical
                };
                foreach (StateInfoLine stateInfoLine in infoLines)
                {
                    TextBlock textBlock = new()
                    {
                        TextAlignment = TextAlignment.Left,
                        Margin = new Thickness(2, 0, 2, 0)
                    };
                    // Each line shows the object name in WhiteSmoke followed by its state in the
                    // state's colour.
                    textBlock.Inlines.Add(new Run($"{stateInfoLine.ObjectName}:")
                    {
                        Foreground = Brushes.WhiteSmoke
                    });
                    textBlock.Inlines.Add(new Run($" {stateInfoLine.State}")
                    {
                        Foreground = GetBrush(stateInfoLine.State)
                    });
                    stateInfo.Children.Add(textBlock);
                }
                // The tooltip is opened directly above the clicked rectangle instead of waiting
                // for hover.
                ToolTip tooltip = new()
                {
                    Background = new SolidColorBrush(Color.FromRgb(22, 22, 22)),
                    PlacementTarget = rect,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
                    Content = stateInfo,
                    StaysOpen = false,
                    IsOpen = true,
                };
                // A one-shot timer closes the tooltip after two seconds and stops itself, so it
                // does not tick again.
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(2)
                };
                timer.Tick += (s, args) =>
                {
                    tooltip.IsOpen = false;
                    timer.Stop();
                };
                timer.Start();
            }
        }
    }
}
