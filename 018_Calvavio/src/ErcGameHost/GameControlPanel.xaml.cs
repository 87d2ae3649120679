/*
 * Drives the game control tiles from a GameInfoModel taken from the DataContext and from shared
 * service singletons. Start, reset and time buttons forward to GameService, and their enabled
 * states are recomputed whenever the model reports a change to game state, clock or pause. The
 * microphone toggle mirrors MicrophoneService. The hint and microphone buttons only raise events;
 * the owner opens the panels and reports back through the internal setters, which flip the arrow
 * glyphs and lock the microphone button.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcGameHost.Dialogs;
using Calvavio.ErcGameHost.Models;
using Calvavio.ErcGameHost.Services;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcGameHost
{
    public partial class GameControlPanel : UserControl
    {
        /// <summary>
        /// Set by the owner while a microphone command is in flight; keeps the microphone button
        /// disabled until it is cleared.
        /// </summary>
        private bool _microphoneCommandPending;

        public GameControlPanel()
        {
            InitializeComponent();

            // Model subscriptions are released on unload and moved over when the DataContext changes.
            Unloaded += (_, _) =>
            {
                if (Model != null) Model.PropertyChanged -= Model_PropertyChanged;
            };
            DataContextChanged += (_, args) =>
            {
                if (args.OldValue is GameInfoModel oldModel) oldModel.PropertyChanged -= Model_PropertyChanged;
                if (IsLoaded) UserControl_Loaded(this, new RoutedEventArgs());
            };

            // Skipped in the designer so the service singletons are not touched there.
            if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
            {
                this.btnOverride.DataContext = VisualTasksService.Instance.Model;

                // Subscribing on Loaded and removing on Unloaded keeps the handlers paired, so
                // reloading the control does not stack microphone subscriptions; the immediate
                // call syncs the button with the current service state.
                Loaded += (_, _) =>
                {
                    MicrophoneService.Instance.Changed += UpdateMicrophone;
                    UpdateMicrophone();
                };
                Unloaded += (_, _) => MicrophoneService.Instance.Changed -= UpdateMicrophone;
            }
        }

/// <summary>
/// Null whenever the DataContext is not a GameInfoModel, which turns the handlers below into
/// no-ops.
/// </summary>
private GameInfoModel? Model => DataContext as GameInfoModel;

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (Model != null)
            {
                UpdateButtonState();

                // Listen for game state changes on the model
                Model.PropertyChanged -= Model_PropertyChanged;
                Model.PropertyChanged += Model_PropertyChanged;
            }
        }

        /// <summary>
        /// Only these three properties decide which buttons are enabled, so other property changes
        /// are ignored.
        /// </summary>
        private void Model_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GameInfoModel.GameState) ||
                e.PropertyName == nameof(GameInfoModel.TimeRunning) ||
                e.PropertyName == nameof(GameInfoModel.IsPaused))
            {
                UpdateButtonState();
            }
        }

        private async void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            await GameService.Instance.StartGameAsync();
        }

        private async void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            await GameService.Instance.ResetGameAsync();
        }

        /// <summary>
        /// Updates button states based on current game state
        /// </summary>
        public void UpdateButtonState()
        {
            if (Model == null) return;

            switch (Model.GameState)
            {
                case GameState.Stopped:
                    // Game initializing - can start game
                    btnStart.IsEnabled = true;
                    btnPauseTime.IsEnabled = false;
                    btnAddTime.IsEnabled = false;
                    btnSubtractTime.IsEnabled = false;
                    btnReset.IsEnabled = false;
                    break;
                case GameState.Ready:
                    // Ready state - can start game
                    btnStart.IsEnabled = true;
                    btnPauseTime.IsEnabled = false;
                    btnAddTime.IsEnabled = false;
                    btnSubtractTime.IsEnabled = false;
                    btnReset.IsEnabled = false;
                    break;
                case GameState.Running:
                case GameState.RunningFailed:
                    // Game active - Start disabled, time controls and Reset enabled
                    btnStart.IsEnabled = false;
                    // A game can be Running with the clock neither running nor paused; then Pause
                    // stays disabled, e.g. TimeRunning false and IsPaused false gives false.
                    btnPauseTime.IsEnabled = Model.TimeRunning || Model.IsPaused;
                    btnAddTime.IsEnabled = true;
                    btnSubtractTime.IsEnabled = true;
                    btnReset.IsEnabled = true;
                    break;
                case GameState.FinishedSuccess:
                case GameState.FinishedFailed:
                    // Game complete - only Reset enabled
                    btnStart.IsEnabled = false;
                    btnPauseTime.IsEnabled = false;
                    btnAddTime.IsEnabled = false;
                    btnSubtractTime.IsEnabled = false;
                    btnReset.IsEnabled = true;
                    break;
                default:
                    // Menu and other states - all control buttons disabled
                    btnStart.IsEnabled = false;
                    btnPauseTime.IsEnabled = false;
                    btnAddTime.IsEnabled = false;
                    btnSubtractTime.IsEnabled = false;
                    btnReset.IsEnabled = false;
                    break;
            }
        }

        private async void BtnAddTime_Click(object sender, RoutedEventArgs e)
        {
            await GameService.AddTimeAsync();
        }

        private async void BtnSubtractTime_Click(object sender, RoutedEventArgs e)
        {
            await GameService.SubtractTimeAsync();
        }

        private async void BtnPauseTime_Click(object sender, RoutedEventArgs e)
        {
            // The command is chosen from the model's IsPaused, not from the toggle's own checked
            // state, so each press sends the opposite of what the model reports.
            if (Model == null) return;

            if (Model.IsPaused)
            {
                await GameService.ResumeGameTimeAsync();
            }
            else
            {
                await GameService.PauseGameTimeAsync();
            }
        }

        private void BtnGameSettings_Click(object sender, RoutedEventArgs e)
        {
            // Covers both a missing model and a model that has no settings.
            if (Model?.HasGameSettings != true) return;

            var dialog = new GameSettingsDialog(Model)
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();
        }

        private void BtnOverride_Click(object sender, RoutedEventArgs e)
        {
            VisualTasksService.Instance.ToggleProgressOverride();
        }

        private void UpdateMicrophone()
        {
            var microphone = MicrophoneService.Instance;
            // Hidden entirely when no microphone is configured; IsChecked follows the service's
            // active destination, not the user's click.
            btnMicrophone.Visibility = microphone.IsConfigured ? Visibility.Visible : Visibility.Collapsed;
            btnMicrophone.IsChecked = microphone.ActiveDestinationId != null;
            btnMicrophone.IsEnabled = !_microphoneCommandPending && microphone.IsConfigured;
            // The arrow shows only while no destination is active.
            microphoneTriangle.Visibility = microphone.ActiveDestinationId == null ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnMicrophone_Click(object sender, RoutedEventArgs e)
        {
            // A click flips the toggle's IsChecked by itself; refreshing first puts it back to the
            // service state before the owner reacts.
            UpdateMicrophone();
            MicrophoneRequested?.Invoke(this, e);
        }

        internal void SetMicrophonePanelOpen(bool open)
        {
            // ScaleY -1 mirrors the downward triangle about its centre, because
            // RenderTransformOrigin is 0.5,0.5, so it points up while the panel is open.
            microphoneTriangleTransform.ScaleY = open ? -1 : 1;
            UpdateMicrophone();
        }

        internal void SetMicrophoneCommandPending(bool pending)
        {
            _microphoneCommandPending = pending;
            // Refreshes at once so the enabled state picks up the new flag.
            UpdateMicrophone();
        }

        private void BtnRoomHints_Click(object sender, RoutedEventArgs e) =>
            RoomHintsRequested?.Invoke(this, e);

        private void BtnPuzzleHints_Click(object sender, RoutedEventArgs e) =>
            PuzzleHintsRequested?.Invoke(this, e);

        internal void SetActiveHintMode(HintSelectionMode? mode)
        {
            // A null mode points both arrows down; at most one arrow is flipped, since mode holds
            // a single value.
            roomHintTriangleTransform.ScaleY = mode == HintSelectionMode.Room ? -1 : 1;
            puzzleHintTriangleTransform.ScaleY = mode == HintSelectionMode.Puzzle ? -1 : 1;
        }

        /// <summary>
        /// Raised with this control as sender and the original click arguments; the control itself
        /// opens no panel.
        /// </summary>
        public event RoutedEventHandler? RoomHintsRequested;
        public event RoutedEventHandler? PuzzleHintsRequested;
        public event RoutedEventHandler? MicrophoneRequested;
    }
}
