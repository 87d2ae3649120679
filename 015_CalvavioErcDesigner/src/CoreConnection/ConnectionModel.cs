/*
 * Holds the state that the designer's connection controls bind to, and works out the enabled and
 * checked flags of each control step from the current TestMode and GameState. Setting either
 * TestMode or GameState runs SetModeDependingStates. That method recomputes Connected, Started,
 * every step flag, the mode text and the panel visibility, raising PropertyChanged for each value
 * that changes. A separate test-setup cycle runs BeginTestSetup and then CompleteTestSetup. While
 * it is loading, LoadGameEnabled and TestSetupReadyForPreview read false. Dropping back to
 * Disconnected or Connecting closes any pending setup as succeeded.
 */
using System.ComponentModel;
using Calvavio.ExternalUdpInterface;

using System.Collections.ObjectModel;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcBasicsUi.Helpers;

namespace Calvavio.ErcDesigner.CoreConnection
{
	public class ConnectionModel : INotifyPropertyChanged
	{
		private readonly ObservableCollection<BoxInfoModel> _boxInfoList = [];
		private DiscoveredServer? _selectedServer;
		private bool _autoConnect;

		private TestMode _testMode;
		private string _testModeText = null!;
		private bool _connected;
		private bool _started;
		private bool _testSetupLoading;
		/// <summary>
		/// Starts true so that reaching Configured without ever running a setup still counts as
		/// ready for preview.
		/// </summary>
		private bool _testSetupSucceeded = true;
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
		private string _currentConfigurationSignature = null!;
		private string _effectSequenceSyncStatus = null!;


		public ObservableCollection<BoxInfoModel> BoxInfoList => _boxInfoList;

		public event PropertyChangedEventHandler? PropertyChanged;
		public ErcConnectorModel ErcConnectorModel { get; set; } = null!;

		public ConnectionModel()
		{
			// If Disconnected is the enum's default, this assignment changes nothing and the
			// setter does no work, so the explicit SetModeDependingStates call below is what sets
			// the first flags and TestModeText.
			TestMode = TestMode.Disconnected;
			SetModeDependingStates();
		}

		public TestMode TestMode
		{
			get => _testMode;
			set
			{
				if (_testMode != value)
				{
					_testMode = value;
					// Closes any setup still loading before subscribers are notified, so a setup
					// that never reports back cannot keep LoadGameEnabled false after a
					// disconnect.
					if (value is TestMode.Disconnected or TestMode.Connecting)
					{
						CompleteTestSetup(true);
					}

					NotifyPropertyChanged();
					SetModeDependingStates();
					// Raised here by hand because this computed property depends on TestMode and
					// has no setter of its own to notify.
					NotifyPropertyChanged(nameof(TestSetupReadyForPreview));
				}
			}
		}

		public bool TestSetupLoading => _testSetupLoading;

		/// <summary>
		/// Only ever increases, by one per BeginTestSetup call.
		/// </summary>
		internal int TestSetupGeneration { get; private set; }

		public bool TestSetupReadyForPreview =>
			TestMode == TestMode.Configured && !TestSetupLoading && _testSetupSucceeded;

		internal void BeginTestSetup()
		{
			TestSetupGeneration++;
			_testSetupLoading = true;
			// LoadGameEnabled is announced as well because its getter reads _testSetupLoading,
			// even though its stored field is unchanged.
			NotifyPropertyChanged(nameof(TestSetupLoading));
			NotifyPropertyChanged(nameof(LoadGameEnabled));
			NotifyPropertyChanged(nameof(TestSetupReadyForPreview));
		}

		internal void CompleteTestSetup(bool succeeded)
		{
			// Skips the call when no setup is loading and the result is unchanged. For example,
			// CompleteTestSetup(true) while idle and already succeeded raises nothing.
			// CompleteTestSetup(false) in the same state still records the failure and notifies.
			if (!_testSetupLoading && _testSetupSucceeded == succeeded)
			{
				return;
			}

			_testSetupLoading = false;
			_testSetupSucceeded = succeeded;
			NotifyPropertyChanged(nameof(TestSetupLoading));
			NotifyPropertyChanged(nameof(LoadGameEnabled));
			NotifyPropertyChanged(nameof(TestSetupReadyForPreview));
		}

		public string TestModeText
		{
			get => _testModeText;
			set
			{
				if (_testModeText != value)
				{
					_testModeText = value;
					NotifyPropertyChanged();
				}
			}
		}

		public string CurrentConfigurationSignature
		{
			get => _currentConfigurationSignature;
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
			get => _connected;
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
			get => _started;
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
		/// Has no field and no setter, so SetModeDependingStates raises it after every recompute.
		/// </summary>
		public bool CommandSequenceTestPanelVisible => TestMode == TestMode.TestOperational;

		public string EffectSequenceSyncStatus
		{
			get => _effectSequenceSyncStatus;
			// Unlike the other setters, this one notifies even when the new value equals the old.
			internal set
			{
				_effectSequenceSyncStatus = value;
				NotifyPropertyChanged();
			}
		}

		public GameState GameState
		{
			get => _gameState;
			set
			{
				if (value != _gameState)
				{
					_gameState = value;
					NotifyPropertyChanged();
					// Recomputes because StartGameChecked in TestOperational depends on the game
					// state.
					SetModeDependingStates();
				}
			}
		}

		public bool ActivateResourcesChecked
		{
			get => _activateResourcesChecked;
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
			get => _loadGameChecked;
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
			get => _startGameChecked;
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
			get => _activateLiveChecked;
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
			get => _activateResourcesEnabled;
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
			// The stored flag is combined with the loading state. The setter writes only the
			// stored part, so setting it to true during a setup still reads false until
			// CompleteTestSetup runs.
			get => _loadGameEnabled && !TestSetupLoading;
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
			get => _startGameEnabled;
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
			get => _activateLiveEnabled;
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
			get => _publishEnabled;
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
			get => _selectedServer;
			set
			{
				// Compares references, so a distinct but equal server instance still counts as a
				// change and raises the event.
				if (!ReferenceEquals(_selectedServer, value))
				{
					_selectedServer = value;
					NotifyPropertyChanged();
				}
			}
		}

		public bool AutoConnect
		{
			get => _autoConnect;
			set
			{
				if (_autoConnect != value)
				{
					_autoConnect = value;
					NotifyPropertyChanged();
				}
			}
		}

		protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public void SetModeDependingStates()
		{
			// Relies on the numeric order of TestMode. Connected and every later mode count as
			// connected. Started is true from Configured onward except in LiveOperational, so
			// TestOperational gives true/true and LiveOperational gives true/false.
			Connected = _testMode >= TestMode.Connected;
			Started = _testMode >= TestMode.Configured && _testMode != TestMode.LiveOperational;

			// Each mode sets every step flag, and each setter raises only on a real change. A mode
			// without a case leaves all flags as they were.
			switch (TestMode)
			{
				case TestMode.Disconnected:
				case TestMode.Connecting:
					ActivateResourcesEnabled = false;
					ActivateResourcesChecked = false;
					LoadGameEnabled = false;
					LoadGameChecked = false;
					StartGameEnabled = false;
					StartGameChecked = false;
					ActivateLiveEnabled = false;
					ActivateLiveChecked = false;
					PublishEnabled = false;
					break;

				case TestMode.Connected:
					ActivateResourcesEnabled = true;
					ActivateResourcesChecked = false;
					LoadGameEnabled = false;
					LoadGameChecked = false;
					StartGameEnabled = false;
					StartGameChecked = false;
					ActivateLiveEnabled = true;
					ActivateLiveChecked = false;
					PublishEnabled = true;
					break;

				case TestMode.Configured:
					ActivateResourcesEnabled = true;
					ActivateResourcesChecked = true;
					LoadGameEnabled = true;
					LoadGameChecked = false;
					StartGameEnabled = false;
					StartGameChecked = false;
					ActivateLiveEnabled = false;
					ActivateLiveChecked = false;
					PublishEnabled = false;
					break;

				case TestMode.TestOperational:
					ActivateResourcesEnabled = true;
					ActivateResourcesChecked = true;
					LoadGameEnabled = true;
					LoadGameChecked = true;
					// Reads the project type from RoomDirector at the moment of the call, so a
					// later change of that setting takes effect only on the next recompute.
					StartGameEnabled = RoomDirector.Instance.RoomSettingsViewModel.ProjectType == ProjectType.AdCampaign;
					// In test operation the start step shows as checked for any game state in
					// which a game is under way.
					StartGameChecked = _gameState is GameState.Running or GameState.RunningFailed;
					ActivateLiveEnabled = false;
					ActivateLiveChecked = false;
					PublishEnabled = false;
					break;

				case TestMode.LiveOperational:
					ActivateResourcesEnabled = true;
					ActivateResourcesChecked = false;
					LoadGameEnabled = false;
					LoadGameChecked = false;
					StartGameEnabled = false;
					StartGameChecked = false;
					ActivateLiveEnabled = true;
					ActivateLiveChecked = true;
					PublishEnabled = false;
					break;
			}

			// The mode text is always derived from the enum here, so any value written to
			// TestModeText directly is replaced on the next recompute.
			TestModeText = NameHelper.GetEnumName(TestMode);
			NotifyPropertyChanged(nameof(CommandSequenceTestPanelVisible));
		}
	}
}
