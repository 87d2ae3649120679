/*
 * Holds the bindable state of the designer's connection to a server: the selected server,
 * auto-connect, test mode, game state, the applied configuration signature and a cross-reference
 * list of box infos. Each property setter except EffectSequenceSyncStatus raises PropertyChanged
 * only when the stored value actually changes. Assigning TestMode or GameState runs
 * SetModeDependingStates. That method derives Connected, Started, the enabled and checked flags of
 * the step controls, PublishEnabled and TestModeText from the current mode. The derived flags are
 * therefore only current after one of those two setters or a direct call to that method.
 */
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.ExternalUdpInterface;
using Calvavio.ErcDesigner.DataModels;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcDesigner.CoreConnection
{
	public class ConnectionModel : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler? PropertyChanged;

		public ErcConnectorModel? ErcConnectorModel { get; set; }

		/// <summary>
		/// CallerMemberName fills in the calling property's name, so setters call this without
		/// arguments; computed properties such as CommandSequenceTestPanelVisible have no setter
		/// and must be notified by passing their name explicitly.
		/// </summary>
		protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

        /// <summary>
        /// Get-only and always the same instance for the model's lifetime, so bindings stay
        /// attached; content changes are reported by the ObservableCollection itself, not by this
        /// class.
        /// </summary>
        public ObservableCollection<BoxInfoModel> BoxInfoList
        {
            get { return _boxInfoList; }
        }

        // our private test state variables
        private DiscoveredServer? _selectedServer;
        private bool _autoConnect;
        private TestMode _testMode;
        /// <summary>
        /// Not given an initial value here; the constructor fills it through
        /// SetModeDependingStates.
        /// </summary>
        private string _testModeText;
        private bool _connected;
        private bool _started;
        private bool _activateResourcesChecked;
        private bool _loadGameChecked;
        private bool _startGameChecked;
        private bool _activateLiveChecked;
        private bool _activateResourcesEnabled;
        private bool _loadGameEnabled;
        private bool _startGameEnabled;
        private bool _activateLiveEnabled;
        private bool _publishEnabled;
        private GameState _gameState;
        private string? _currentConfigurationSignature;
        private string? _effectSequenceSyncStatus;

        // keeps the cross-reference data from the ErcCore (Only used in Designer)
        private readonly ObservableCollection<BoxInfoModel> _boxInfoList = new ObservableCollection<BoxInfoModel>();

        /// <summary>
        /// The TestMode setter only recomputes when the new value differs from the field's current
        /// value, so the explicit call afterwards guarantees the derived flags and TestModeText are
        /// set even if Disconnected equals the enum's default value.
        /// </summary>
        public ConnectionModel()
        {
            this.TestMode = TestMode.Disconnected;
            SetModeDependingStates();
        }

        public TestMode TestMode
        {
            get { return _testMode; }
            set
            {
                // The new mode is stored and announced before the derived states are recomputed,
                // so handlers reacting to the derived properties already see the new TestMode.
                if (_testMode != value)
                {
                    _testMode = value;
                    NotifyPropertyChanged();
                    SetModeDependingStates();
                }
            }
        }

        public string TestModeText
        {
            get { return _testModeText; }
            set
            {
                if (_testModeText != value)
                {
                    _testModeText = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Signature of the exact config that was last applied to the connected server.
        /// </summary>
        public string? CurrentConfigurationSignature
        {
            get { return _currentConfigurationSignature; }
            set
            {
                if (_currentConfigurationSignature != value)
                {
                    _currentConfigurationSignature = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool Connected
        {
            get { return _connected; }
            // Private setter: only SetModeDependingStates writes this, from the numeric position
            // of the current TestMode.
            private set
            {
                if (_connected != value)
                {
                    _connected = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool Started
        {
            get { return _started; }
            private set
            {
                if (_started != value)
                {
                    _started = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The Command-Sequence Test panel is shown only in TestOperational mode.
        /// </summary>
        public bool CommandSequenceTestPanelVisible
        {
            // Has no backing field and raises no notification of its own; SetModeDependingStates
            // raises it at its end, so a mode change that bypasses that method leaves bindings to
            // this property stale.
            get { return this.TestMode == TestMode.TestOperational; }
        }

        public string? EffectSequenceSyncStatus
        {
            get { return _effectSequenceSyncStatus; }
            // Unlike the other setters, this raises PropertyChanged on every assignment, even when
            // the same text is assigned again.
            internal set
            {
                _effectSequenceSyncStatus = value;
                NotifyPropertyChanged();
            }
        }

        public GameState GameState
        {
            get { return _gameState; }
            // Recomputes the mode-dependent states because StartGameChecked in TestOperational
            // mode depends on the game state.
            set
            {
                if (value != _gameState)
                {
                    _gameState = value;
                    NotifyPropertyChanged();
                    SetModeDependingStates();
                }
            }
        }

        public bool ActivateResourcesChecked
        {
            get { return _activateResourcesChecked; }
            set
            {
                if (_activateResourcesChecked != value)
                {
                    _activateResourcesChecked = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool LoadGameChecked
        {
            get { return _loadGameChecked; }
            set
            {
                if (_loadGameChecked != value)
                {
                    _loadGameChecked = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool StartGameChecked
        {
            get { return _startGameChecked; }
            set
            {
                if (_startGameChecked != value)
                {
                    _startGameChecked = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool ActivateLiveChecked
        {
            get { return _activateLiveChecked; }
            set
            {
                if (_activateLiveChecked != value)
                {
                    _activateLiveChecked = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool ActivateResourcesEnabled
        {
            get { return _activateResourcesEnabled; }
            set
            {
                if (_activateResourcesEnabled != value)
                {
                    _activateResourcesEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool LoadGameEnabled
        {
            get { return _loadGameEnabled; }
            set
            {
                if (_loadGameEnabled != value)
                {
                    _loadGameEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool StartGameEnabled
        {
            get { return _startGameEnabled; }
            set
            {
                if (_startGameEnabled != value)
                {
                    _startGameEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool ActivateLiveEnabled
        {
            get { return _activateLiveEnabled; }
            set
            {
                if (_activateLiveEnabled != value)
                {
                    _activateLiveEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool PublishEnabled
        {
            get { return _publishEnabled; }
            set
            {
                if (_publishEnabled != value)
                {
                    _publishEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public DiscoveredServer? SelectedServer
        {
            get { return _selectedServer; }
            set
            {
                // Compares references, not contents, so assigning a different but equal server
                // object still counts as a change and raises the notification.
                if (!ReferenceEquals(_selectedServer, value))
                {
                    _selectedServer = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool AutoConnect
        {
            get { return _autoConnect; }
            set
            {
                if (_autoConnect != value)
                {
                    _autoConnect = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public void SetModeDependingStates()
        {
            // Relies on the numeric order of TestMode: every mode whose value is at least that of
            // Connected counts as connected, all lower values as not connected.
            this.Connected = ((int)_testMode >= (int)TestMode.Connected);
            // True for modes numerically at or above Configured, with LiveOperational explicitly
            // excluded; so in LiveOperational Connected is true while Started is false.
            this.Started = (((int)_testMode >= (int)TestMode.Configured) && (_testMode != TestMode.LiveOperational));
            // Each listed case assigns all nine enabled and checked flags, so no value from the
            // previous mode survives; a mode not listed here leaves the flags as they were.
            switch (this.TestMode)
            {
                // While disconnected or still connecting, every step control and publishing is
                // disabled and unchecked.
                case TestMode.Disconnected:
                case TestMode.Connecting:
                    this.ActivateResourcesEnabled = false;
                    this.ActivateResourcesChecked = false;
                    this.LoadGameEnabled = false;
                    this.LoadGameChecked = false;
                    this.StartGameEnabled = false;
                    this.StartGameChecked = false;
                    this.ActivateLiveEnabled = false;
                    this.ActivateLiveChecked = false;
                    this.PublishEnabled = false;
                    break;

                // Once connected, the user can either activate resources or go live, and can
                // publish; nothing is checked yet.
                case TestMode.Connected:
                    this.ActivateResourcesEnabled = true;
                    this.ActivateResourcesChecked = false;
                    this.LoadGameEnabled = false;
                    this.LoadGameChecked = false;
                    this.StartGameEnabled = false;
                    this.StartGameChecked = false;
                    this.ActivateLiveEnabled = true;
                    this.ActivateLiveChecked = false;
                    this.PublishEnabled = true;
                    break;

                // Resources are shown as done, loading the game is the next available step, and
                // going live and publishing are blocked.
                case TestMode.Configured:
                    this.ActivateResourcesEnabled = true;
                    this.ActivateResourcesChecked = true;
                    this.LoadGameEnabled = true;
                    this.LoadGameChecked = false;
                    this.StartGameEnabled = false;
                    this.StartGameChecked = false;
                    this.ActivateLiveEnabled = false;
                    this.ActivateLiveChecked = false;
                    this.PublishEnabled = false;
                    break;

                case TestMode.TestOperational:
                    this.ActivateResourcesEnabled = true;
                    this.ActivateResourcesChecked = true;
                    this.LoadGameEnabled = true;
                    this.LoadGameChecked = true;
                    // Reads the project type from the RoomDirector singleton at the time this
                    // method runs; a later project type change is not reflected until the next
                    // TestMode or GameState change or a direct call.
                    this.StartGameEnabled = (RoomDirector.Instance.RoomSettingsViewModel.ProjectType == ProjectType.Eventroom);
                    // Checked only for the four listed game states; for example PlayGame gives
                    // true, while any other GameState gives false.
                    this.StartGameChecked = (_gameState == GameState.AttractGame || _gameState == GameState.StartGame || _gameState == GameState.StopGame || _gameState == GameState.PlayGame);
                    this.ActivateLiveEnabled = false;
                    this.ActivateLiveChecked = false;
                    this.PublishEnabled = false;
                    break;

                // Live mode marks ActivateLive as checked but keeps ActivateResources and
                // ActivateLive enabled and unchecks resources, loading and starting.
                case TestMode.LiveOperational:
                    this.ActivateResourcesEnabled = true;
                    this.ActivateResourcesChecked = false;
                    this.LoadGameEnabled = false;
                    this.LoadGameChecked = false;
                    this.StartGameEnabled = false;
                    this.StartGameChecked = false;
                    this.ActivateLiveEnabled = true;
                    this.ActivateLiveChecked = true;
                    this.PublishEnabled = false;
                    break;
            }
            // Refreshed after the switch so the displayed text always matches the mode the flags
            // were derived from; the setter only raises a notification if the name differs.
            this.TestModeText = NameHelper.GetEnumName(this.TestMode);

            // Notify dependent visibility
            NotifyPropertyChanged(nameof(CommandSequenceTestPanelVisible));
        }
    }
}
