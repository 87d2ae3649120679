/*
 * Runs the operator window's behaviour on top of the room model from RoomManager, which is also
 * the data context. Events from the model, its hint panel view model, the light list and
 * MicrophoneService drive three animated areas: the active-hint overlay with its progress bar, a
 * shared selection host for the hint or microphone-routing list, and a bottom host for the setup
 * QR code or room lights. A thread message hook sends raw key events to
 * QuickControlShortcutService, which calls back into the internal hint and microphone methods. The
 * window also swaps between bordered and borderless fullscreen, guards settings and unlocking
 * behind an optional password, and starts or stops the room through RoomManager.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Extensions.Configuration;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcGameHost.Dialogs;
using Calvavio.ErcGameHost.Models;
using Calvavio.ErcGameHost.Services;
using Calvavio.ErcGameHost.Types;
using Calvavio.Logging;
using Path = System.IO.Path;

namespace Calvavio.ErcGameHost
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Must equal the fixed Width of mainGrid in the XAML, because UpdateAdaptiveLayout derives
        /// the grid height from it.
        /// </summary>
        private const double LayoutWidth = 2304.0;

        /// <summary>
        /// At most one bottom panel is shown at a time. None means the host is collapsed to zero
        /// height.
        /// </summary>
        private enum BottomPanelMode
        {
            None,
            RoomLights,
            PrepperQr
        }

        /// <summary>
        /// The shared RoomManager model. Handlers on it and on its hint panel view model are
        /// detached again in Window_Closed.
        /// </summary>
        private readonly RoomViewModel _model;
        /// <summary>
        /// Re-entry guard for Window_StateChanged, which changes WindowState itself and so raises
        /// StateChanged again.
        /// </summary>
        private bool _busy = false;
        /// <summary>
        /// Null while no hint list is open. Otherwise it holds the mode the hint selection panel
        /// was prepared for.
        /// </summary>
        private HintSelectionMode? _openHintMode;

        public MainWindow()
        {
            // The storage path and logger are set before InitializeComponent and before
            // RoomManager.Instance is touched, so anything created from here on can use them.
            ErcBasics.BasicInfo.StorageBasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ErcBasics.BasicInfo.CompanyName);
            Logging.LoggerHelper.SetupLogger(new ConfigurationBuilder()
                .AddJsonFile("appsettings.json")
                .Build());
            InitializeComponent();
            this._model = RoomManager.Instance.Model;
            this.DataContext = this._model;
            this._model.HintPanelViewModel.PropertyChanged += HintPanelViewModel_PropertyChanged;
            MicrophoneService.Instance.Changed += MicrophoneAvailabilityChanged;
            this.microphoneSelectionPanel.DestinationSelected += MicrophoneDestinationSelected;
            this._model.PropertyChanged += RoomViewModel_PropertyChanged;
            RoomManager.Instance.ShortcutsChanged += RoomManager.ApplyShortcuts;
            GameService.Instance.ConfirmStartOverrides = ConfirmStartOverrides;
            if (this._model.LightStatusList is INotifyCollectionChanged lightStatusChanged)
                lightStatusChanged.CollectionChanged += LightStatusList_CollectionChanged;
            HideMenuPanel();
            this._model.IsFullscreen = false;
            WindowState = WindowState.Normal;
            // Hooks raw thread messages so shortcuts are seen before WPF routes keyboard input,
            // whichever control has focus.
            ComponentDispatcher.ThreadPreprocessMessage += ComponentDispatcher_ThreadPreprocessMessage;
            // Key-up messages for keys still held when focus moves to another window don't reach
            // this thread's hook, so held microphones are released on deactivation instead.
            Deactivated += delegate { QuickControlShortcutService.Instance.ReleaseMicrophones(); };
        }

        /// <summary>
        /// The layout and the bottom panel (without animation) are set from real sizes before the
        /// room start is awaited, so the window is usable while StartAsync runs.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateAdaptiveLayout(this.layoutRoot.ActualWidth, this.layoutRoot.ActualHeight);
            UpdateBottomPanelState(false);
            // The preferences were read with RoomManager. Maximizing makes Window_StateChanged
            // switch to borderless fullscreen.
            if (RoomManager.Instance.Preferences.FullscreenStartMode != FullscreenStartMode.Off)
                WindowState = WindowState.Maximized;
            _ = ShowNewVersionNoticeAsync();
            await RoomManager.Instance.StartAsync();
        }

        /// <summary>
        /// The version check (set up by App) tells of a newer Game Host unless the preferences
        /// turn such notices off.
        /// </summary>
        private static async Task ShowNewVersionNoticeAsync()
        {
            await ErcBasicsUi.Helpers.VersionChecker.Instance.LoadVersionInfoAsync();
            var version = ErcBasicsUi.Helpers.VersionChecker.Instance.VersionModel;
            if (RoomManager.Instance.Preferences.ShowNewVersionNotifications && version.IsNewerAppVersionAvailable == true)
                ErcBasicsUi.Helpers.ReleaseHistoryLinks.ShowUpdate(version.AppUpdateNotification, ApplicationType.GameHost);
        }

        private void LayoutRoot_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateAdaptiveLayout(e.NewSize.Width, e.NewSize.Height);
        }

        /// <summary>
        /// Keeps an open bottom panel inside its height limit when the workspace resizes. It jumps
        /// to the new height without animation, and it skips when the host field is unset or no
        /// panel is shown.
        /// </summary>
        private void LeftWorkspace_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (this.bottomPanelHost != null && this._bottomPanelMode != BottomPanelMode.None)
                UpdateBottomPanelState(false);
        }

        /// <summary>
        /// The Viewbox scales mainGrid uniformly. Giving the grid the same aspect ratio as the
        /// available area makes it fill the whole window without letterboxing.
        /// </summary>
        private void UpdateAdaptiveLayout(double availableWidth, double availableHeight)
        {
            if (this.mainGrid == null || availableWidth <= 0 || availableHeight <= 0)
                return;
            // Example: a 1920×1080 area gives 2304 × 1080 / 1920 = 1296, so the grid is 2304×1296
            // and scales by 0.8333 in both directions.
            this.mainGrid.Height = LayoutWidth * availableHeight / availableWidth;
        }

        private void ComponentDispatcher_ThreadPreprocessMessage(ref MSG msg, ref bool handled)
        {
            // A key-up that the shortcut service releases (for example a held microphone key) is
            // consumed before anything else is checked.
            if ((msg.message == Native.Methods.WM_KEYUP || msg.message == Native.Methods.WM_SYSKEYUP) &&
                QuickControlShortcutService.Instance.TryRelease(System.Windows.Input.KeyInterop.KeyFromVirtualKey(msg.wParam.ToInt32())))
            {
                handled = true;
                return;
            }

            // Only fresh key-down messages go on. Bit 30 of lParam is the Win32 previous-key-state
            // flag, so auto-repeat messages are dropped and a held key fires its shortcut once.
            if (handled || ((msg.message != Native.Methods.WM_KEYDOWN && msg.message != Native.Methods.WM_SYSKEYDOWN) || (msg.lParam.ToInt64() & 0x40000000L) != 0))
                return;

            System.Windows.Input.Key key = System.Windows.Input.KeyInterop.KeyFromVirtualKey(msg.wParam.ToInt32());
            if (QuickControlShortcutService.Instance.TryHandle(key, System.Windows.Input.Keyboard.Modifiers))
                handled = true;
        }

        /// <summary>
        /// Set once the room manager has stopped, so the repeated Close call is let through.
        /// </summary>
        private bool _roomManagerStopped;

        /// <summary>
        /// e.Cancel must be set before the first await, because the close decision is taken when
        /// this handler returns synchronously.
        /// </summary>
        private async void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_roomManagerStopped)
                return;
            if (RoomManager.Instance.GameInfo.GameIsRunning)
            {
                if (MessageBox.Show("There is still a game running, are you sure to close?.", "Close ERC",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }
            e.Cancel = true;
            await RoomManager.Instance.StopAsync();
            _roomManagerStopped = true;
            Dispatcher.InvokeAsync(Close);
        }

        /// <summary>
        /// The window unhooks from the singletons and the shared model so they no longer call into
        /// a closed window.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            ComponentDispatcher.ThreadPreprocessMessage -= ComponentDispatcher_ThreadPreprocessMessage;
            this._model.HintPanelViewModel.PropertyChanged -= HintPanelViewModel_PropertyChanged;
            MicrophoneService.Instance.Changed -= MicrophoneAvailabilityChanged;
            this._model.PropertyChanged -= RoomViewModel_PropertyChanged;
            RoomManager.Instance.ShortcutsChanged -= RoomManager.ApplyShortcuts;
            GameService.Instance.ConfirmStartOverrides = null;
            if (this._model.LightStatusList is INotifyCollectionChanged lightStatusChanged)
                lightStatusChanged.CollectionChanged -= LightStatusList_CollectionChanged;
            TraceLog.Info("----- ErcGameHost Stopped -----");
        }

        /// <summary>
        /// The core starts a game while emergency overrides are on only once they are confirmed,
        /// and then switches them off; one held by an emergency button stays and refuses the start.
        /// </summary>
        private static bool ConfirmStartOverrides(DtoActiveStartOverride[] overrides) =>
            MessageBox.Show("These overrides are on and will be switched off:\n" +
                string.Join("\n", overrides.Select(item => item.HeldByEmergencyButton ? item.Title + " (held by an emergency button)" : item.Title)) +
                "\n\nStart the game?", "Start game", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

        private void RoomViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(RoomViewModel.PrepperQrCodeVisible))
            {
                UpdateBottomPanelState();
                if (this._model.PrepperQrCodeVisible)
                    _ = LoadPrepperQrCodeAsync();
            }
        }

        /// <summary>
        /// The setup QR code is the core's PNG, fetched each time the panel opens.
        /// </summary>
        private async Task LoadPrepperQrCodeAsync()
        {
            if (CoreConnection.ConnectionService.Instance.ErcCoreApi is not { } api)
                return;
            try
            {
                byte[] png = await api.GetPrepperQrCodeAsync();
                this.prepperQrImage.Source = System.Windows.Media.Imaging.BitmapFrame.Create(new System.IO.MemoryStream(png),
                    System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            }
            catch (Exception ex)
            {
                TraceLog.Error(ex);
            }
        }

        private void LightStatusList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (this._bottomPanelMode == BottomPanelMode.RoomLights)
                UpdateBottomPanelState();
        }

        /// <summary>
        /// When a hint appears, the overlay fades in before its progress bar starts. When it goes,
        /// the bar is reset before the fade-out. A new hint text while the overlay is visible
        /// restarts only the bar.
        /// </summary>
        private void HintPanelViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(HintPanelViewModel.ActualHintVisible))
            {
                if (this._model.HintPanelViewModel.ActualHintVisible)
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
            else if (e.PropertyName == nameof(HintPanelViewModel.ActualHintInfoText) && this._model.HintPanelViewModel.ActualHintVisible)
            {
                StartActiveHintProgress();
            }
        }

        private void ShowActiveHintOverlay()
        {
            // The current opacity is captured, the running animation is cleared and the value is
            // written back, so a fade-in that interrupts a fade-out starts from where it stands
            // rather than jumping.
            double from = this.activeHintOverlay.Opacity;
            this.activeHintOverlay.BeginAnimation(OpacityProperty, null);
            this.activeHintOverlay.Opacity = from;
            this.activeHintOverlay.Visibility = Visibility.Visible;
            this.activeHintOverlay.IsHitTestVisible = true;
            DoubleAnimation animation = new DoubleAnimation(from, 1, TimeSpan.FromMilliseconds(250))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            this.activeHintOverlay.BeginAnimation(OpacityProperty, animation);
        }

        /// <summary>
        /// Calling this while the overlay is already collapsed does nothing, so no fade or
        /// Completed handler starts.
        /// </summary>
        private void HideActiveHintOverlay()
        {
            if (this.activeHintOverlay.Visibility != Visibility.Visible)
                return;

            double from = this.activeHintOverlay.Opacity;
            this.activeHintOverlay.BeginAnimation(OpacityProperty, null);
            this.activeHintOverlay.Opacity = from;
            DoubleAnimation animation = new DoubleAnimation(from, 0.0, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            // If a hint became visible again during the 300 ms fade-out, the overlay stays as it
            // is. Otherwise the animation is removed and the element is made invisible and
            // click-through.
            animation.Completed += delegate
            {
                if (this._model.HintPanelViewModel.ActualHintVisible)
                    return;

                this.activeHintOverlay.BeginAnimation(OpacityProperty, null);
                this.activeHintOverlay.Opacity = 0.0;
                this.activeHintOverlay.IsHitTestVisible = false;
                this.activeHintOverlay.Visibility = Visibility.Collapsed;
            };
            this.activeHintOverlay.BeginAnimation(OpacityProperty, animation);
        }

        /// <summary>
        /// The bar fills the track over RoomManager.HintDuration. The target is the track width
        /// minus 4 for the indicator's 2-pixel margin on each side: 600 − 4 = 596.
        /// </summary>
        private void StartActiveHintProgress()
        {
            this.activeHintProgressIndicator.BeginAnimation(FrameworkElement.WidthProperty, null);
            this.activeHintProgressIndicator.Width = 0;

            TimeSpan duration = RoomManager.Instance.HintDuration;
            // A zero or negative duration can't be animated, so the bar is shown full at once.
            if (duration <= TimeSpan.Zero)
            {
                this.activeHintProgressIndicator.Width = this.activeHintProgressTrack.Width - 4;
                return;
            }

            DoubleAnimation animation = new DoubleAnimation(0, this.activeHintProgressTrack.Width - 4, duration)
            {
                FillBehavior = FillBehavior.HoldEnd
            };
            this.activeHintProgressIndicator.BeginAnimation(FrameworkElement.WidthProperty, animation);
        }

        private void ResetActiveHintProgress()
        {
            this.activeHintProgressIndicator.BeginAnimation(FrameworkElement.WidthProperty, null);
            this.activeHintProgressIndicator.Width = 0;
        }

        /// <summary>
        /// Maximizing is turned into borderless fullscreen. Any other state gives back the normal
        /// resizable border. IsFullscreen on the model follows the result.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (_busy == false)
            {
                _busy = true;
                if (WindowState == WindowState.Maximized)
                {
                    // The window is first restored, then made borderless and non-resizable, then
                    // maximized again, so the maximize is applied with no frame. The nested
                    // StateChanged events these assignments raise are swallowed by _busy.
                    WindowState = WindowState.Normal;                        
                    ResizeMode = ResizeMode.NoResize;
                    WindowStyle = WindowStyle.None;
                    WindowState = WindowState.Maximized;
                    _model.IsFullscreen= true;
                }
                else
                {
                    WindowStyle = WindowStyle.SingleBorderWindow;
                    ResizeMode = ResizeMode.CanResize;
                    _model.IsFullscreen = false;
                }
                _busy = false;
                // Layout sizes are not final until WPF has re-measured after the style change, so
                // the grid height is recomputed at Loaded priority.
                Dispatcher.BeginInvoke(() => UpdateAdaptiveLayout(this.layoutRoot.ActualWidth, this.layoutRoot.ActualHeight), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            HideMenuPanel();
            Close();
        }

        private void BtnRestoreWindow_Click(object sender, RoutedEventArgs e)
        {
            // A password is asked for only when fullscreen is locked. Otherwise leaving fullscreen
            // is allowed at once.
            if (RoomManager.Instance.Preferences.FullscreenStartMode != FullscreenStartMode.Locked || CheckPassword())
            {
                HideMenuPanel();
                WindowState= WindowState.Normal;
            }
        }

        private void BtnFullscreen_Click(object sender, RoutedEventArgs e)
        {
            HideMenuPanel();
            // Setting Maximized makes Window_StateChanged switch to borderless fullscreen.
            WindowState= WindowState.Maximized;
        }

        private async void BtnOperatorPanelClose_Click(object sender, RoutedEventArgs e)
        {
            // Sends CloseGameHostOperatorPanel over the hub connector (nothing without a
            // connection). Nothing changes locally here.
            await (CoreConnection.ConnectionService.Instance.ConnectionHubConnector?.InvokeCommand("GameHostAlert", CommandType.CloseGameHostOperatorPanel, null) ?? Task.CompletedTask);
        }

        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            RoomManager.Instance.RequestMenuVisible(true);
        }

        private void MenuRectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            HideMenuPanel();
        }

        /// <summary>
        /// Menu visibility goes through a request on RoomManager rather than through an element of
        /// this window, which is why this can be static.
        /// </summary>
        private static void HideMenuPanel()
        {
            RoomManager.Instance.RequestMenuVisible(false);
        }
        
        private void PreferencesButton_Click(object sender, RoutedEventArgs e)
        {
            if (CheckPassword())
            {
                HideMenuPanel();
                // The current settings are kept before the dialog edits the shared Preferences
                // object. OK stores the edits, Cancel puts the kept settings back.
                RoomManager.Instance.Preferences.KeepOriginalSettings();
                EditorDialogs.EditPreferences editWindow = new(RoomManager.Instance.Preferences)
                {
                    Owner = this
                };
                if (editWindow.ShowDialog() == true)
                    RoomManager.Instance.StorePreferences();
                else
                    RoomManager.Instance.Preferences.RestoreOriginalSettings();
            }
        }

        /// <summary>
        /// The dialog shows the licence of the core this Game Host is connected to, and that core's
        /// name, read again as it opens.
        /// </summary>
        private async void LicenseInfoButton_Click(object sender, RoutedEventArgs e)
        {
            await CoreConnection.ConnectionService.Instance.UpdateLicenseInfoAsync();
            new ErcDesigner.EditorDialogs.LicenseInfoDialog(CoreConnection.ConnectionService.Instance.LicenseModel) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Check, if password is provided and correct
        /// </summary>
        /// <returns>true, if operation may procced</returns>
        private static bool CheckPassword()
        {
            if (RoomManager.Instance.Preferences.UsePassword)
            {
                // The method is static, so the owner is taken from the application's main window
                // rather than from this instance.
                PasswordDialog pwd = new(RoomManager.Instance.Preferences.Password)
                {
                    Owner = Application.Current.MainWindow
                };
                return pwd.ShowDialog() == true;
            }
            return true;
        }

        private async void BtnStartCore_Click(object sender, RoutedEventArgs e)
        {
            await RoomManager.Instance.LoadAndStartConfigurationAsync();
        }

        private async void BtnRestartCore_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation is shown only while a game runs. The configuration is fully stopped
            // before it is loaded and started again.
            if (!RoomManager.Instance.GameInfo.GameIsRunning || MessageBox.Show("There is still a game running, restart will stop this game. Are you sure to restart?",
                "Close ERC", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                await RoomManager.Instance.StopConfigurationAsync();
                await RoomManager.Instance.LoadAndStartConfigurationAsync();
            }
        }

        private void BtnRoomHints_Click(object sender, RoutedEventArgs e)
        {
            ToggleHintPanel(HintSelectionMode.Room);
        }

        private void BtnPuzzleHints_Click(object sender, RoutedEventArgs e)
        {
            ToggleHintPanel(HintSelectionMode.Puzzle);
        }

        /// <summary>
        /// Pressing the button of the mode already open closes the list. Pressing the other mode
        /// switches to it.
        /// </summary>
        private void ToggleHintPanel(HintSelectionMode mode)
        {
            if (this._openHintMode == mode)
                CloseHintPanel();
            else
                OpenHintPanel(mode);
        }

        /// <summary>
        /// Opening a hint mode closes the microphone list's state and hides it. The host height is
        /// not set here: it is animated only when the hint panel raises DesiredHeightChanged while
        /// a mode is open.
        /// </summary>
        internal void OpenHintPanel(HintSelectionMode mode)
        {
            if (this._openHintMode == mode)
                return;

            SetMicrophonePanelOpen(false);
            this.microphoneSelectionPanel.Visibility = Visibility.Collapsed;
            this.hintSelectionPanel.Visibility = Visibility.Visible;
            this._openHintMode = mode;
            this.gameControlPanel.SetActiveHintMode(mode);
            this.hintSelectionPanel.Prepare(mode);
        }

        /// <summary>
        /// The three navigation methods return false without touching the panel when no hint mode
        /// is open.
        /// </summary>
        internal bool SelectNextHint()
        {
            return this._openHintMode != null && this.hintSelectionPanel.SelectNextHint();
        }

        internal bool SelectPreviousHint()
        {
            return this._openHintMode != null && this.hintSelectionPanel.SelectPreviousHint();
        }

        internal bool ShowSelectedHint()
        {
            return this._openHintMode != null && this.hintSelectionPanel.ShowSelectedHint();
        }

        /// <summary>
        /// Opens the Room mode if it isn't already open (a second open is ignored), then moves
        /// focus to the custom text box.
        /// </summary>
        internal void FocusCustomHintInput()
        {
            OpenHintPanel(HintSelectionMode.Room);
            this.hintSelectionPanel.FocusCustomHintInput();
        }

        /// <summary>
        /// The hint panel stays visible while the host shrinks to zero, so it disappears by
        /// clipping rather than by collapsing.
        /// </summary>
        internal void CloseHintPanel()
        {
            if (this._openHintMode == null)
                return;

            this._openHintMode = null;
            this.gameControlPanel.SetActiveHintMode(null);
            AnimateSelectionPanelHeight(0);
        }

        private void HintSelectionPanel_CloseRequested(object sender, RoutedEventArgs e)
        {
            CloseHintPanel();
        }

        private void HintSelectionPanel_DesiredHeightChanged(object sender, RoutedEventArgs e)
        {
            if (this._openHintMode != null)
                AnimateSelectionPanelHeight(this.hintSelectionPanel.DesiredPanelHeight);
        }

        /// <summary>
        /// The panel flag and the pending-command flag together stop a second open or send while a
        /// routing command is in flight.
        /// </summary>
        private bool _microphonePanelOpen = false;
        private bool _microphoneCommandPending = false;

        /// <summary>
        /// Choices in order: close an open list, else stop an active routing with a null
        /// destination, else show the list. Clicks are ignored while a command is pending.
        /// </summary>
        private async void BtnMicrophone_Click(object sender, RoutedEventArgs e)
        {
            if (this._microphoneCommandPending)
                return;

            MicrophoneService service = MicrophoneService.Instance;
            if (this._microphonePanelOpen)
                CloseMicrophonePanel();
            else if (service.ActiveDestinationId != null)
                await SendMicrophoneAsync(null, false);
            else
                OpenMicrophoneRoutingList();
        }

        /// <summary>
        /// The list opens only when the microphone service is configured, no routing is active and
        /// nothing is pending. The hint mode is cleared directly because the host height is taken
        /// over by the height Prepare returns.
        /// </summary>
        internal void OpenMicrophoneRoutingList()
        {
            MicrophoneService service = MicrophoneService.Instance;
            if (this._microphonePanelOpen || this._microphoneCommandPending || !service.IsConfigured || service.ActiveDestinationId != null)
                return;

            this._openHintMode = null;
            this.gameControlPanel.SetActiveHintMode(null);
            this.hintSelectionPanel.Visibility = Visibility.Collapsed;
            this.microphoneSelectionPanel.Visibility = Visibility.Visible;
            SetMicrophonePanelOpen(true);
            AnimateSelectionPanelHeight(this.microphoneSelectionPanel.Prepare());
        }

        internal void SelectMicrophoneRouting(int direction)
        {
            if (this._microphonePanelOpen)
                this.microphoneSelectionPanel.SelectRelative(direction);
        }

        internal Task ActivateSelectedMicrophoneRoutingAsync()
        {
            return this._microphonePanelOpen ? ActivateMicrophoneRoutingAsync(this.microphoneSelectionPanel.SelectedRoutingId) : Task.CompletedTask;
        }

        /// <summary>
        /// Returns the selected routing only while MicrophoneService still offers it, otherwise
        /// null.
        /// </summary>
        internal string SelectedRoutingForHold
        {
            get
            {
                string routing = this.microphoneSelectionPanel.SelectedRoutingId;
                return MicrophoneService.Instance.Available.Any(item => item.Id == routing) ? routing : null;
            }
        }

        /// <summary>
        /// The routing must be non-empty and currently available, with no routing active and no
        /// command pending. The list is closed before the open command is sent.
        /// </summary>
        internal async Task ActivateMicrophoneRoutingAsync(string routingId)
        {
            MicrophoneService service = MicrophoneService.Instance;
            if (this._microphoneCommandPending || service.ActiveDestinationId != null || string.IsNullOrEmpty(routingId) ||
                !service.Available.Any(item => item.Id == routingId))
                return;

            CloseMicrophonePanel();
            await SendMicrophoneAsync(routingId, true);
        }

        /// <summary>
        /// While the list is open, losing configuration or gaining an active routing closes it.
        /// Otherwise the choices are rebuilt and the host is resized to their height.
        /// </summary>
        private void MicrophoneAvailabilityChanged()
        {
            if (!this._microphonePanelOpen)
                return;

            MicrophoneService service = MicrophoneService.Instance;
            if (!service.IsConfigured || service.ActiveDestinationId != null)
                CloseMicrophonePanel();
            else
                AnimateSelectionPanelHeight(this.microphoneSelectionPanel.RefreshChoices());
        }

        private void MicrophoneSelectionPanel_CloseRequested(object sender, RoutedEventArgs e)
        {
            CloseMicrophonePanel();
        }

        private async void MicrophoneDestinationSelected(string destinationId)
        {
            if (this._microphonePanelOpen)
                await ActivateMicrophoneRoutingAsync(destinationId);
        }

        internal void CloseMicrophonePanel()
        {
            if (!this._microphonePanelOpen)
                return;

            SetMicrophonePanelOpen(false);
            AnimateSelectionPanelHeight(0);
        }

        /// <summary>
        /// Keeps the flag, the list's IsEnabled and the control panel's state in step. The list is
        /// disabled whenever it is closed, so it takes no input while hidden or shrinking.
        /// </summary>
        private void SetMicrophonePanelOpen(bool open)
        {
            this._microphonePanelOpen = open;
            this.microphoneSelectionPanel.IsEnabled = open;
            this.gameControlPanel.SetMicrophonePanelOpen(open);
        }

        /// <summary>
        /// The pending flag is cleared in finally, so a failed send doesn't block later microphone
        /// commands.
        /// </summary>
        private async Task SendMicrophoneAsync(string destinationId, bool open)
        {
            this._microphoneCommandPending = true;
            this.gameControlPanel.SetMicrophoneCommandPending(true);
            try
            {
                await MicrophoneService.Instance.SendAsync(destinationId, open);
            }
            finally
            {
                this._microphoneCommandPending = false;
                this.gameControlPanel.SetMicrophoneCommandPending(false);
            }
        }

        /// <summary>
        /// Incremented by every selection-host animation, so Completed handlers of superseded
        /// animations can tell they are stale.
        /// </summary>
        private int _selectionPanelAnimationVersion = 0;

        private void AnimateSelectionPanelHeight(double targetHeight)
        {
            int version = ++this._selectionPanelAnimationVersion;
            // The displayed height is captured and written back as the base value before the old
            // animation is removed, so the new one starts where the host is and doesn't snap back.
            double fromHeight = this.selectionPanelHost.ActualHeight;
            this.selectionPanelHost.BeginAnimation(HeightProperty, null);
            this.selectionPanelHost.Height = fromHeight;
            DoubleAnimation animation = new DoubleAnimation(fromHeight, targetHeight, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            // Only the latest animation fixes the final height as a base value. Older ones
            // finishing late do nothing.
            animation.Completed += delegate
            {
                if (version != this._selectionPanelAnimationVersion)
                    return;
                this.selectionPanelHost.BeginAnimation(HeightProperty, null);
                this.selectionPanelHost.Height = targetHeight;
            };
            this.selectionPanelHost.BeginAnimation(HeightProperty, animation);
        }

        private BottomPanelMode _bottomPanelMode = BottomPanelMode.None;
        private int _bottomPanelAnimationVersion = 0;

        /// <summary>
        /// The QR code takes priority. Room lights show only when requested and the QR code is
        /// hidden, so the lights request survives while the QR code covers it.
        /// </summary>
        private void UpdateBottomPanelState(bool animate = true)
        {
            BottomPanelMode requestedMode = this._model.PrepperQrCodeVisible
                ? BottomPanelMode.PrepperQr
                : this._roomLightsRequestedOpen
                    ? BottomPanelMode.RoomLights
                    : BottomPanelMode.None;
            this._bottomPanelMode = requestedMode;
            // A vertical flip of a button's triangle marks its panel as open. The QR arrow follows
            // the model directly.
            this.prepperQrTriangleTransform.ScaleY = this._model.PrepperQrCodeVisible ? -1 : 1;
            this.roomLightsTriangleTransform.ScaleY = requestedMode == BottomPanelMode.RoomLights ? -1 : 1;
            // Content is switched only when a panel is shown. On closing, the old content stays
            // visible until the shrink finishes and Finish hides it.
            if (requestedMode != BottomPanelMode.None)
                ShowBottomPanelContent(requestedMode);

            double targetHeight = requestedMode switch
            {
                BottomPanelMode.RoomLights => GetRoomLightsPanelHeight(),
                BottomPanelMode.PrepperQr => GetPrepperQrPanelHeight(),
                _ => 0
            };

            AnimateBottomPanelHeight(targetHeight, requestedMode, animate);
        }

        private void ShowBottomPanelContent(BottomPanelMode mode)
        {
            this.prepperQrPanel.Visibility = mode == BottomPanelMode.PrepperQr ? Visibility.Visible : Visibility.Collapsed;
            this.roomLightsPanel.Visibility = mode == BottomPanelMode.RoomLights ? Visibility.Visible : Visibility.Collapsed;
        }

        private double GetPrepperQrPanelHeight()
        {
            return Math.Min(380, GetMaximumBottomPanelHeight());
        }

        /// <summary>
        /// Lights are laid out three per row, rounded up with at least one row. Example: 7 lights
        /// give (7 + 2) / 3 = 3 rows, so 80 + 3 × 32 = 176. No lights give 1 row, so 112. The
        /// result is capped by GetMaximumBottomPanelHeight.
        /// </summary>
        private double GetRoomLightsPanelHeight()
        {
            int count = this._model.LightStatusList.Cast<object>().Count();
            int rows = Math.Max(1, (count + 2) / 3);
            return Math.Min(80 + rows * 32, GetMaximumBottomPanelHeight());
        }

        /// <summary>
        /// The limit is 48% of the workspace height with a floor of 140. Example: a workspace of
        /// 900 gives 432, and one of 250 gives 140.
        /// </summary>
        private double GetMaximumBottomPanelHeight()
        {
            double availableHeight = this.leftWorkspace.ActualHeight;
            // Before the workspace has been measured, its height is derived from the grid height
            // instead.
            if (availableHeight <= 0)
                availableHeight = this.mainGrid.Height - 110 - 114;
            return Math.Max(140, availableHeight * 0.48);
        }

        /// <summary>
        /// Like the selection host, every call gets a version number and starts from the height
        /// currently displayed.
        /// </summary>
        private void AnimateBottomPanelHeight(double targetHeight, BottomPanelMode requestedMode, bool animate)
        {
            int animationVersion = ++this._bottomPanelAnimationVersion;
            double fromHeight = this.bottomPanelHost.ActualHeight;
            this.bottomPanelHost.BeginAnimation(HeightProperty, null);
            this.bottomPanelHost.Height = fromHeight;

            // Finish applies only if no newer call has started and the mode hasn't changed. It
            // fixes the height and hides the content once the host has fully closed.
            void Finish()
            {
                if (animationVersion != this._bottomPanelAnimationVersion || this._bottomPanelMode != requestedMode)
                    return;

                this.bottomPanelHost.BeginAnimation(HeightProperty, null);
                this.bottomPanelHost.Height = targetHeight;
                if (requestedMode == BottomPanelMode.None)
                    ShowBottomPanelContent(BottomPanelMode.None);
            }

            // Without animation, or when the change is under half a pixel, the state is applied at
            // once and no Completed event is waited for.
            if (!animate || Math.Abs(fromHeight - targetHeight) < 0.5)
            {
                Finish();
                return;
            }

            // Growing eases out and shrinking eases in over 220 ms.
            DoubleAnimation animation = new DoubleAnimation(fromHeight, targetHeight, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new QuadraticEase { EasingMode = targetHeight > fromHeight ? EasingMode.EaseOut : EasingMode.EaseIn }
            };
            animation.Completed += delegate
            {
                Finish();
            };
            this.bottomPanelHost.BeginAnimation(HeightProperty, animation);
        }

        /// <summary>
        /// The operator's wish to see room lights, kept apart from the mode because the QR code can
        /// hide the lights without cancelling that wish.
        /// </summary>
        private bool _roomLightsRequestedOpen = false;

        private void BtnCancelWaiting_Click(object sender, RoutedEventArgs e)
        {
            RoomManager.Instance.Model.AutoStartRequested = false;
        }

        private void BtnCloseQrCode_Click(object sender, RoutedEventArgs e)
        {
            this._model.PrepperQrCodeVisible = false;
        }

        private void BtnOpenQrCode_Click(object sender, RoutedEventArgs e)
        {
            this._model.PrepperQrCodeVisible = !this._model.PrepperQrCodeVisible;
        }

        private void BtnRoomLights_Click(object sender, RoutedEventArgs e)
        {
            // With the QR code showing, the lights are requested and the QR code is hidden. The
            // model's change notification then runs UpdateBottomPanelState, which picks
            // RoomLights.
            if (this._model.PrepperQrCodeVisible)
            {
                this._roomLightsRequestedOpen = true;
                this._model.PrepperQrCodeVisible = false;
                return;
            }

            this._roomLightsRequestedOpen = !this._roomLightsRequestedOpen;
            UpdateBottomPanelState();
        }

        private void BtnCloseRoomLights_Click(object sender, RoutedEventArgs e)
        {
            this._roomLightsRequestedOpen = false;
            UpdateBottomPanelState();
        }

        private void ContentControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Connected, connecting and faulted states get their own colours. Every other state falls
        /// back to WhiteSmoke.
        /// </summary>
        private static SolidColorBrush GetBrush(DeviceConnectionState state)
        {
            return state switch
            {
                DeviceConnectionState.Connected => Brushes.LightGreen,
                DeviceConnectionState.Connecting => Brushes.Gold,
                DeviceConnectionState.Failing => Brushes.IndianRed,
                _ => Brushes.WhiteSmoke
            };
        }

        /// <summary>
        /// Each click on a device indicator builds a new tooltip from the device's current state
        /// lines. Each line is the object name plus its state, coloured by GetBrush.
        /// </summary>
        private void Rectangle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is Rectangle indicator && indicator.DataContext is DeviceModel device)
            {
                // Tooltip im MainWindow anzeigen
                var list = device.GetStateInfo();
                var panel = new StackPanel { Orientation = Orientation.Vertical };

                foreach (var line in list)
                {
                    var textBlock = new TextBlock
                    {
                        TextAlignment = TextAlignment.Left,
                        Margin = new Thickness(2, 0, 2, 0)
                    };
                    textBlock.Inlines.Add(new Run($"{line.ObjectName}:")
                    {
                        Foreground = Brushes.WhiteSmoke
                    });
                    textBlock.Inlines.Add(new Run($" {line.State.ToString()}")
                    {
                        Foreground = GetBrush(line.State)
                    });
                    panel.Children.Add(textBlock);
                }

                // StaysOpen set to false also lets a click elsewhere close the tooltip before the
                // timer does.
                var tooltip = new ToolTip
                {
                    Background = new SolidColorBrush(Color.FromRgb(0x16, 0x16, 0x16)),
                    PlacementTarget = indicator,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
                    Content = panel,
                    StaysOpen = false
                };
                tooltip.IsOpen = true;

                // Timer starten, um die Tooltip nach 2 Sekunden auszublenden
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(2)
                };
                timer.Tick += (s, args) =>
                {
                    tooltip.IsOpen = false;
                    timer.Stop();
                };
                // Each click creates its own timer. After one tick it closes that click's tooltip
                // and stops itself.
                timer.Start();
            }
        }        
    }
}
