/*
 * Coordinates the whole designer: it builds configuration and every editor view model, mirrors the
 * per-type object collections into one object list, and runs the project lifecycle of listing,
 * opening, creating, saving, renaming, restoring, copying, relocating and deleting. Each lifecycle
 * command first takes a one-slot gate through EnterProjectOperationAsync, which stops autosave and
 * disables editing until its lease is disposed. Opening runs SelectConfiguration and then
 * SetRoomAsync, which takes a writer lease, loads every editor and primes SaveStatus;
 * CloseRoomAsync undoes this. Saves serialize a snapshot from CaptureSnapshot and commit it with
 * _expectedFileHash, the fingerprint of the last file read or written.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasics.Exceptions;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.ErcBasicsUi.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Calvavio.ErcDesigner
{
    /// <summary>
    /// Reached through the Instance singleton. A second, internal constructor lets storage,
    /// snapshotting, the failure choice, copying and closing be supplied from outside, and
    /// UseIsolatedInstance swaps which object Instance returns.
    /// </summary>
    public class RoomDirector : INotifyPropertyChanged
    {
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Drives AutoSaveTimer_Tick. It is stopped whenever a project operation starts, and it is
        /// restarted only when that operation's lease is released while a room is open.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _autoSaveTimer;

        private readonly ObservableCollection<RoomModel> _roomCollection = [];
        /// <summary>
        /// Flat list of every object of every resource type, plus the built-in objects.
        /// RegisterCollection keeps it in step with the per-type collections, and it backs
        /// ObjectIdExists, so ids are unique across all types.
        /// </summary>
        private readonly ObservableCollection<Calvavio.ErcDesigner.DataModels.ObjectModel> _objectCollection = [];
        private readonly ObservableCollection<string> _templateCollection = [];
        private readonly ProgressModel _progress = new();
        private RoomModel _currentRoom;
        private readonly RoomSettingsViewModel _roomSettingsViewModel;
        /// <summary>
        /// Resource editors that are handled as a group for Init, SetRoom, SaveRoom, CloseRoom,
        /// filter refresh and selection clearing. The DMX group editor is kept outside this list
        /// and is called separately for SetRoom, SaveRoom and CloseRoom.
        /// </summary>
        private readonly List<ResourceViewModelBase> _resourceViewModels = [];
        private readonly DeviceViewModel _deviceViewModel;
        private readonly InputViewModel _inputViewModel;
        private readonly TextInputViewModel _textInputViewModel;
        private readonly OutputViewModel _outputViewModel;
        private readonly ExternalObjectViewModel _externalObjectViewModel;
        private readonly InternalObjectViewModel _internalObjectViewModel;
        private readonly ControlObjectViewModel _controlObjectViewModel;
        private readonly LightViewModel _lightViewModel;
        private readonly DmxGroupViewModel _dmxGroupViewModel;
        private readonly RfidViewModel _rfidViewModel;
        private readonly SensorViewModel _sensorViewModel;
        private readonly LogicComponentViewModel _logicComponentViewModel;
        private readonly HintViewModel _hintViewModel;
        private readonly QuickControlViewModel _quickControlViewModel;
        private readonly LogicsConsoleViewModel _logicsConsoleViewModel;
        private AISupportViewModel _aiSupportViewModel;
        private readonly PreferencesViewModel _preferencesModel;
        private readonly PreferencesService _preferencesService;
        private readonly DmxPersonalityViewModel _dmxPersonalityViewModel;
        private readonly ModbusProfileViewModel _modbusProfileViewModel;
        /// <summary>
        /// Fixed names that are always present in ObjectCollection; filled by
        /// InitializeObjectCollections.
        /// </summary>
        private BuiltInObjectModel[] _builtInObjects;
        /// <summary>
        /// Backing field of Instance; UseIsolatedInstance replaces it for a while.
        /// </summary>
        private static RoomDirector instance = null;
        /// <summary>
        /// Nesting count of open DeferChannelFilterRefresh scopes. While it is above zero,
        /// UpdateChannelFilters only sets _channelFiltersDirty, and the last scope to close
        /// performs a single refresh.
        /// </summary>
        private int _channelFilterUpdateDepth;
        private bool _channelFiltersDirty;
        private bool _resourceEditEnabled = true;
        private bool _assetEditEnabled = true;
        private bool _logicEditEnabled = true;

        private bool _deviceEditEnabled = true;
        /// <summary>
        /// Lease on the open project folder, taken through ProjectStorageService.AcquireWriter.
        /// Null means the project is read-only, and every non-recovery save first tries to take the
        /// lease again.
        /// </summary>
        private System.IO.FileStream _writerLease;
        /// <summary>
        /// Last reason the lease could not be taken; it is attached as the inner exception of the
        /// read-only failure messages.
        /// </summary>
        private Exception _writerError;
        /// <summary>
        /// Fingerprint of the configuration file as last read or written. It is passed to every
        /// Commit for the open project and is replaced by the new content hash after each
        /// successful save.
        /// </summary>
        private string _expectedFileHash;
        /// <summary>
        /// True only while CaptureSnapshot rewrites the room configuration, so that
        /// MarkProjectEdited does not count those writes as user edits.
        /// </summary>
        private bool _capturing;
        private bool _isProjectReadOnly;
        private Services.ProjectEditObserver _editObserver;
        /// <summary>
        /// Optional replacements for the built-in snapshot and the save-failure dialog; both stay
        /// null when the singleton constructor is used.
        /// </summary>
        private readonly System.Func<bool, byte[]> _snapshotProvider;
        private readonly System.Func<ProjectSaveIntent, Exception, Calvavio.ErcDesigner.EditorDialogs.SaveFailureChoice> _failureChoice;

        private sealed class ChannelFilterUpdateScope(RoomDirector owner) : IDisposable
        {
            private RoomDirector _owner = owner;
            public void Dispose()
            {
                // The exchange makes a second Dispose do nothing, so the depth counter is
                // decremented exactly once per scope.
                var owner = System.Threading.Interlocked.Exchange(ref _owner, null);
                // Only the outermost scope refreshes, and only if a refresh was requested while
                // deferred. For example, two nested scopes with one collection change inside give
                // one refresh when the outer scope closes.
                if (owner != null && --owner._channelFilterUpdateDepth == 0 && owner._channelFiltersDirty)
                    owner.UpdateChannelFilters();
            }
        }
        public DmxSceneLibraryViewModel DmxSceneLibrary { get; } = new();
        public RoomOverviewViewModel RoomOverviewViewModel { get; } = new();
        /// <summary>
        /// Per-session memory of the names suggested for new objects, keyed by a kind string;
        /// SetRoomAsync clears it whenever a room is opened.
        /// </summary>
        internal Helpers.CreationNameSession CreationNames { get; } = new();
        /// <summary>
        /// Optional replacements for the Save As copy and for the connection close step; when they
        /// are null, SaveCopyCoreAsync and ConnectionService are used instead.
        /// </summary>
        private readonly System.Func<System.Threading.Tasks.Task<bool>> _copyProvider;
        private readonly System.Func<System.Threading.Tasks.Task> _closeProvider;

        public static string ApplicationTitle
        {
            get { return "Calvavio Designer"; }
        }

        public string WindowTitle
        {
            get
            {
                // For example, a room named Vault with status text T gives "Calvavio Designer -
                // Vault - Last saved: T". The title is re-raised when SaveStatus, the current room
                // or that room's name changes.
                if (CurrentRoom != null)
                    return $"{ApplicationTitle} - {CurrentRoom.RoomName} - Last saved: {SaveStatus.LastSuccessfulSaveText}";
                return ApplicationTitle;
            }
        }

        /// <summary>
        /// Default view over RoomCollection, sorted by LastModified with the newest first, and
        /// re-sorted live when the view supports it.
        /// </summary>
        public ICollectionView RoomCollectionView { get; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Used for recovery points, history cleanup, commits, moves and deletes. The injecting
        /// constructor replaces it.
        /// </summary>
        private readonly ProjectStorageService _projectStorage = new();
        /// <summary>
        /// Holds the edit revision, the captured and saved hashes, recovery points and failures;
        /// any change to it refreshes WindowTitle.
        /// </summary>
        public ProjectSaveStatus SaveStatus { get; } = new();
        /// <summary>
        /// One-slot gate that lets only one project operation run at a time;
        /// IsProjectOperationActive reports true while it is taken.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _projectGate = new(1, 1);
        private bool _projectEditingEnabled = true;

        /// <summary>
        /// Builds configuration from appsettings plus four profile files, all of them required, so
        /// a missing file throws here. storageBasePath goes to PreferencesService and is null for
        /// the singleton.
        /// </summary>
        private RoomDirector(string storageBasePath = null)
        {
            var builder = new ConfigurationBuilder()
                        .SetBasePath(AppContext.BaseDirectory)
                        .AddJsonFile("appsettings.json", optional: false)
                        .AddJsonFile("profiles_devices.json", optional: false)
                        .AddJsonFile("profiles_nodes.json", optional: false)
                        .AddJsonFile("profiles_dmx.json", optional: false)
                        .AddJsonFile("profiles_modbus.json", optional: false);
            // DOTNET_ENVIRONMENT takes precedence over ASPNETCORE_ENVIRONMENT. Only an exact,
            // case-sensitive match of ProductionCloud adds the extra settings file, which is then
            // required.
            if (string.Equals(Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ?? Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"),
                    "ProductionCloud", StringComparison.Ordinal))
                builder.AddJsonFile("appsettings.ProductionCloud.json", optional: false);
            _configuration = builder.Build();
            SaveStatus.PropertyChanged += (_, _) => NotifyPropertyChanged(nameof(WindowTitle));

            _preferencesModel = new PreferencesViewModel();
            _preferencesModel.PropertyChanged += PreferencesModel_PropertyChanged;
            // Preferences must exist before the device editor, which receives them, and before
            // Init loads stored values into them.
            _preferencesService = new PreferencesService(_preferencesModel, storageBasePath);

            _roomSettingsViewModel = new RoomSettingsViewModel();
            _dmxPersonalityViewModel = new DmxPersonalityViewModel();
            _modbusProfileViewModel = new ModbusProfileViewModel(_configuration);

            // The order of registration here fixes the order in which Init, SetRoom, SaveRoom,
            // CloseRoom and the filter refreshes visit the resource editors.
            _resourceViewModels.Add(_deviceViewModel = new DeviceViewModel(_preferencesModel));
            _resourceViewModels.Add(_inputViewModel = new InputViewModel());
            _resourceViewModels.Add(_textInputViewModel = new TextInputViewModel());
            _resourceViewModels.Add(_outputViewModel = new OutputViewModel());
            _resourceViewModels.Add(_lightViewModel = new LightViewModel());
            // Built from the device and light editors, so it must come after both.
            _dmxGroupViewModel = new(_deviceViewModel, _lightViewModel);
            _resourceViewModels.Add(_rfidViewModel = new RfidViewModel());
            _resourceViewModels.Add(_sensorViewModel = new SensorViewModel());
            _resourceViewModels.Add(_internalObjectViewModel = new InternalObjectViewModel());
            _resourceViewModels.Add(_externalObjectViewModel = new ExternalObjectViewModel());
            _resourceViewModels.Add(_controlObjectViewModel = new ControlObjectViewModel());
            MicrophoneViewModel = new MicrophoneViewModel(_externalObjectViewModel, _deviceViewModel, RoomOverviewViewModel);
            _logicComponentViewModel = new LogicComponentViewModel();
            // When a lock leaves LockCollection and no remaining entry has the same Id, the
            // emergency lock setting is cleared. A change that still leaves an item with an equal
            // Id does not touch it.
            _logicComponentViewModel.LockCollection.CollectionChanged += (_, e) =>
            {
                if (e.OldItems == null) return;
                foreach (var removed in e.OldItems.OfType<LogicComponentModel>())
                {
                    if (!_logicComponentViewModel.LockCollection.Any(item => item.Id == removed.Id))
                        _roomSettingsViewModel.UpdateEmergencyLockReference(removed.Id, null);
                }
            };
            // The hint and quick control editors receive the logic editor's collections, so they
            // must be created after it.
            _hintViewModel = new HintViewModel(_logicComponentViewModel.ItemCollection);
            _quickControlViewModel = new QuickControlViewModel(_logicComponentViewModel.LockCollection,
                                        _logicComponentViewModel.SwitchCollection, _logicComponentViewModel.OperationCollection, _hintViewModel.ItemCollection);
            _logicsConsoleViewModel = new LogicsConsoleViewModel();

            // set default template
            _templateCollection.Add("New Blank Project");

            // create default view and sorting
            RoomCollectionView = CollectionViewSource.GetDefaultView(_roomCollection);
            // Sorts by LastModified, newest first. Rooms without a configuration file get
            // DateTime.MinValue in LoadRooms and so sort last.
            RoomCollectionView.SortDescriptions.Add(new SortDescription("LastModified", ListSortDirection.Descending));
            // Live sorting lets a save that updates LastModified move the room to the top without
            // rebuilding the view.
            if (RoomCollectionView is System.ComponentModel.ICollectionViewLiveShaping live && live.CanChangeLiveSorting)
            {
                live.LiveSortingProperties.Add("LastModified");
                live.IsLiveSorting = true;
            }

            // Initially create first timer
            TimeSpan timerInterval = _configuration.GetValue("AutoSaveInterval", TimeSpan.FromSeconds(60));
            // The interval comes from AutoSaveInterval in configuration, or 60 seconds when that
            // key is missing. Only the lease release in EnterProjectOperationAsync starts the
            // timer.
            _autoSaveTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = timerInterval
            };
            _autoSaveTimer.Tick += AutoSaveTimer_Tick;

            // Created last because it receives this director.
            OrganizationTracker = new Services.RoomOrganizationTracker(this);
        }

        public static RoomDirector Instance
        {
            get
            {
                // Created on first access with the default storage path; UseIsolatedInstance can
                // put another object here for a while.
                if (instance == null)
                    instance = new RoomDirector(null);
                return instance;
            }
        }

        public RoomSettingsViewModel RoomSettingsViewModel
        {
            get { return _roomSettingsViewModel; }
        }

        /// <summary>
        /// Must run once before projects are used. Preferences load first so the theme and the
        /// device editor see stored values; profiles and the connection service initialize before
        /// this class subscribes to connection changes.
        /// </summary>
        public void Init()
        {
            _preferencesService.LoadPreferences();
            ThemeManager.SetTheme(_preferencesModel.Theme);

            ProfileManager.Instance.Init();
            ConnectionService.Instance.Init();
            ConnectionModel.PropertyChanged += ConnectionModel_PropertyChanged;

            foreach (var resource in _resourceViewModels)
            {
                resource.Init();
            }

            // load built-in objects
            InitializeObjectCollections();

            // initialize templates asynchronously
            _ = Task.Run(async () =>
            {
                try
                {
                    // Runs off the UI thread. Template names are appended through the dispatcher
                    // because TemplateCollection is bound to the UI. A failure is only logged,
                    // which leaves the blank template as the only choice.
                    await ProjectDownloadService.Instance.RefreshFileListAsync();
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (ProjectDownloadService.Instance.FileList?.Files != null)
                        {
                            foreach (var file in ProjectDownloadService.Instance.FileList.Files)
                                _templateCollection.Add(file.DisplayTitle);
                        }
                    });
                }
                catch (Exception e)
                {
                    Log.Warning("Could not load templates: Exeception: {Exception}", e.Message);
                }
            });

            // The version lookup also runs in the background and does not hold up Init.
            InitializeVersionChecker();
        }

        /// <summary>
        /// Seeds ObjectCollection with the built-in objects and subscribes to each per-type
        /// collection. Only later changes are mirrored, so items already in a collection at this
        /// point are not copied.
        /// </summary>
        internal void InitializeObjectCollections()
        {
            _builtInObjects =
            [
                new("System", ResourceType.System),
                new("DataPointManager", ResourceType.System),
                new("GameController", ResourceType.System),
                new("VisualTaskManager", ResourceType.System),
                new("GameHostAlert", ResourceType.GameHost),
            ];
            // make built-in objects available everywhere
            _objectCollection.AddRange(_builtInObjects);

            // add all object collections to object collection
            // - device
            this.RegisterCollection(_deviceViewModel.ItemCollection);
            // - input
            this.RegisterCollection(_inputViewModel.ItemCollection);
            // - text input
            this.RegisterCollection(_textInputViewModel.ItemCollection);
            // - output
            this.RegisterCollection(_outputViewModel.ItemCollection);
            // - light
            this.RegisterCollection(_lightViewModel.ItemCollection);
            // - rfid
            this.RegisterCollection(_rfidViewModel.ItemCollection);
            // - sensor
            this.RegisterCollection(_sensorViewModel.ItemCollection);
            // - internal object
            this.RegisterCollection(_internalObjectViewModel.ItemCollection);
            // - external object
            this.RegisterCollection(_externalObjectViewModel.ItemCollection);
            // - control object
            this.RegisterCollection(_controlObjectViewModel.ItemCollection);
        }

        /// <summary>
        /// Initializes the checker synchronously, then loads version info in the background. The
        /// update notice is shown on the UI thread only when notifications are enabled and a newer
        /// version is known; any failure is logged as a warning.
        /// </summary>
        private void InitializeVersionChecker()
        {
            VersionChecker.Instance.Init(Configuration, ApplicationType.Designer);

            // load version info in the background
            _ = Task.Run(async () =>
            {
                try
                {
                    await VersionChecker.Instance.LoadVersionInfoAsync();
                    if (_preferencesModel.ShowNewVersionNotifications)
                    {
                        // An unknown availability (null) counts as no update.
                        if (VersionModel.IsNewerAppVersionAvailable.GetValueOrDefault())
                        {
                            await System.Windows.Application.Current.Dispatcher.InvokeAsync(
                                () => ReleaseHistoryLinks.ShowUpdate(VersionModel.AppUpdateNotification,
                                       ApplicationType.Designer));
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Warning("Could not load version info: Exeception: {Exception}", e.Message);
                }
            });
        }
        public IConfiguration Configuration
        {
            get { return _configuration; }
        }

        public ObservableCollection<RoomModel> RoomCollection
        {
            get { return _roomCollection; }
        }

        public ObservableCollection<string> TemplateCollection
        {
            get { return _templateCollection; }
        }

        public DeviceViewModel DeviceViewModel
        {
            get { return _deviceViewModel; }
        }

        public InputViewModel InputViewModel
        {
            get { return _inputViewModel; }
        }

        public TextInputViewModel TextInputViewModel
        {
            get { return _textInputViewModel; }
        }

        public OutputViewModel OutputViewModel
        {
            get { return _outputViewModel; }
        }

        public ExternalObjectViewModel ExternalObjectViewModel
        {
            get { return _externalObjectViewModel; }
        }
        /// <summary>
        /// A second name for the same internal object editor that InternalObjectViewModel returns.
        /// </summary>
        public InternalObjectViewModel VariableViewModel
        {
            get { return _internalObjectViewModel; }
        }
        public InternalObjectViewModel InternalObjectViewModel
        {
            get { return _internalObjectViewModel; }
        }
        public ControlObjectViewModel ControlObjectViewModel
        {
            get { return _controlObjectViewModel; }
        }
        public LightViewModel LightViewModel
        {
            get { return _lightViewModel; }
        }
        public DmxGroupViewModel DmxGroupViewModel
        {
            get { return _dmxGroupViewModel; }
        }
        public RfidViewModel RfidViewModel
        {
            get { return _rfidViewModel; }
        }
        public SensorViewModel SensorViewModel
        {
            get { return _sensorViewModel; }
        }

        public LogicComponentViewModel LogicComponentViewModel
        {
            get { return _logicComponentViewModel; }
        }

        public HintViewModel HintViewModel
        { get { return _hintViewModel; } }

        public MicrophoneViewModel MicrophoneViewModel { get; }

        public QuickControlViewModel QuickControlViewModel
        { get { return _quickControlViewModel; } }

        public LogicsConsoleViewModel LogicsConsoleViewModel
        { get { return _logicsConsoleViewModel; } }
        /// <summary>
        /// Created lazily on first access; CloseRoomAsync touches it only if it has been created.
        /// </summary>
        public AISupportViewModel AISupportViewModel =>
            _aiSupportViewModel ??= new();

        public ProgressModel Progress
        {
            get { return _progress; }
        }

        public ObservableCollection<Calvavio.ErcDesigner.DataModels.ObjectModel> ObjectCollection
        {
            get { return _objectCollection; }
        }

        public IEnumerable<BuiltInObjectModel> BuiltInObjects
        {
            get { return _builtInObjects; }
        }

        public List<ResourceViewModelBase> ResourceViewModels
        {
            get { return _resourceViewModels; }
        }

        public PreferencesViewModel Preferences
        { get { return _preferencesModel; } }

        public DmxPersonalityViewModel DmxPersonalityViewModel
        { get { return _dmxPersonalityViewModel; } }

        public ModbusProfileViewModel ModbusProfileViewModel
        { get { return _modbusProfileViewModel; } }

        public Services.RoomOrganizationTracker OrganizationTracker { get; }

        /// <summary>
        /// Static pass-throughs to the models held by the service singletons.
        /// </summary>
        public static ConnectionModel ConnectionModel
        {
            get { return ConnectionService.Instance.ConnectionModel; }
        }
        public static LicenseModel LicenseModel
        {
            get { return LicenseService.Instance.LicenseModel; }
        }

        public static VersionModel VersionModel
        {
            get { return VersionChecker.Instance.VersionModel; }
        }

        /// <summary>
        /// Makes director the object that Instance returns until the returned lease is disposed,
        /// which puts back whatever was there before. A null director throws.
        /// </summary>
        internal static IDisposable UseIsolatedInstance(RoomDirector director)
        {
            var previous = instance;
            instance = director ?? throw new ArgumentNullException(nameof(director));
            return new OperationLease(() => instance = previous);
        }

        /// <summary>
        /// Mirrors each Add and Remove on one per-type collection into ObjectCollection and
        /// refreshes the channel filters after every change. Items must be ObjectModel instances,
        /// or the cast throws.
        /// </summary>
        private void RegisterCollection<T>(ObservableCollection<T> collection)
        {
            collection.CollectionChanged += (o, e) =>
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        _objectCollection.AddRange(e.NewItems.Cast<Calvavio.ErcDesigner.DataModels.ObjectModel>());
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        // A removed object first loses its device channel assignment and any
                        // editor selection that points at it, then it leaves ObjectCollection.
                        foreach (var item in e.OldItems.Cast<Calvavio.ErcDesigner.DataModels.ObjectModel>())
                        {
                            _deviceViewModel.DeleteObject(item.Id);
                            item.DeviceChannel = null;
                            // remove selection(s) of deleted item
                            foreach (var viewModel in _resourceViewModels)
                            {
                                if (viewModel.SelectedItem == item)
                                    viewModel.SelectedItem = null;
                            }
                        }
                        _objectCollection.RemoveRange(e.OldItems.Cast<Calvavio.ErcDesigner.DataModels.ObjectModel>());
                        break;
                    case NotifyCollectionChangedAction.Reset:
                        // Reset carries no list of removed items, so ObjectCollection could not be
                        // updated. Collections must be emptied one item at a time.
                        throw new ErcException("RegisterCollection should not call 'reset'. Elements to be deleted one by one");
                }
                UpdateChannelFilters();
            };
        }

        /// <summary>
        /// Recomputes the edit flags only when Started or TestMode changes. Example: Started true
        /// with LiveOperational disables resources, assets, logic, effect sequences and devices.
        /// Started false with TestOperational keeps resources, devices and effect sequences
        /// editable but blocks assets and logic.
        /// </summary>
        private void ConnectionModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ConnectionModel.Started)
                && e.PropertyName != nameof(ConnectionModel.TestMode))
                return;
            ResourceEditEnabled = !ConnectionModel.Started;
            AssetEditEnabled = ConnectionModel.TestMode is not (TestMode.TestOperational or TestMode.LiveOperational);
            LogicEditEnabled = ConnectionModel.TestMode is not (TestMode.TestOperational or TestMode.LiveOperational);
            NotifyPropertyChanged(nameof(EffectSequenceEditEnabled));
            // Reads the backing field rather than the property, so the read-only state is not
            // stored into the device flag; the getter adds it on read.
            DeviceEditEnabled = _resourceEditEnabled && ConnectionModel.TestMode != TestMode.LiveOperational;
        }

        // autosave timer
        private async void AutoSaveTimer_Tick(object sender, EventArgs e)
        {
            // With its defaults, SaveRoomAsync is an autosave, which skips silently when another
            // project operation holds the gate.
            SaveStatus.Refresh();
            await SaveRoomAsync();
        }

        /// <summary>
        /// Creates the rooms folder under the data path if needed, so a fresh data path returns an
        /// empty array instead of throwing.
        /// </summary>
        public string[] GetRoomFolders()
        {
            var roomDirectory = Path.Combine(_preferencesModel.DataPath, BasicInfo.RoomsConfigDir);
            Directory.CreateDirectory(roomDirectory);
            return Directory.GetDirectories(roomDirectory);
        }

        /// <summary>
        /// Rebuilds RoomCollection from the rooms folder plus recovery-only projects located under
        /// it. Paths are merged ignoring case, and names starting with ".calvavio-" are left out. A
        /// folder without a configuration file is listed only when it still has recovery points or
        /// history files, so opening it can offer recovery.
        /// </summary>
        public void LoadRooms()
        {
            _roomCollection.Clear();
            var root = Path.Combine(Preferences.DataPath, BasicInfo.RoomsConfigDir);
            foreach (string roomFolder in GetRoomFolders()
                .Concat(_projectStorage.KnownRecoveryProjects().Where(p => ProjectPathPolicy.IsWithin(root, p)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(p => !Path.GetFileName(p).StartsWith(".calvavio-", StringComparison.OrdinalIgnoreCase))
                .ToArray())
            {
                try
                {
                    string configFile = Path.Combine(roomFolder, BasicInfo.RoomConfigurationFileName);
                    if (!File.Exists(configFile))
                    {
                        Log.Warning("Room configuration file not found: " + configFile);
                        if (!_projectStorage.RecoveryCandidates(roomFolder).Any() &&
                            (!Directory.Exists(Path.Combine(roomFolder, BasicInfo.HistoryDir)) ||
                             !Directory.GetFiles(Path.Combine(roomFolder, BasicInfo.HistoryDir), "RoomConfiguration*.erc").Any()))
                            continue;
                    }
                    // A missing configuration gives DateTime.MinValue, which sorts the room last.
                    var lastModified = File.Exists(configFile) ? File.GetLastWriteTime(configFile) : DateTime.MinValue;
                    var metadata = MetadataModel.ReadFromJson(roomFolder);

                    // metadata hash must match exactly the configuration hash
                    if (metadata != null &&
                        metadata.ConfigurationHash == Calvavio.ErcBasics.Helpers.AtomicFile.Fingerprint(configFile))
                    {
                        var model = new RoomModel(roomFolder, metadata.RoomName) { LastModified = lastModified };
                        _roomCollection.Add(model);
                    }
                    else
                    {
                        var name = Path.GetFileName(roomFolder);
                        try { name = RoomConfiguration.ReadConfiguration(configFile, considerInvariants: true).ResourceConfiguration.RoomName; }
                        catch (Exception error) { Log.Warning(error, "Project will require recovery: {Path}", configFile); }
                        _roomCollection.Add(new RoomModel(roomFolder, name)
                        { LastModified = lastModified });
                    }
                }
                catch (Exception e)
                {
                    // One unreadable folder reports an error and the loop goes on with the rest.
                    Log.Error(e, "Exception in LoadRooms. RoomFolder: " + roomFolder + ".");
                    RadMessageBox.Show("Error loading room configuration. Configuration: " + roomFolder + ", Error: " + e.Message);
                }
            }
        }

        // Save window data into room configuration
        internal void SaveRoomIntoConfig()
        {
            // clear default commands
            _currentRoom.LogicConfiguration.ResetDefaults.Commands.Clear();
            // Both default command lists are emptied before the editors write, so whatever they
            // hold after this method comes only from the calls below. _currentRoom must not be
            // null; CaptureSnapshot calls this with _capturing set.
            _currentRoom.LogicConfiguration.StartDefaults.Commands.Clear();

            // save each resource configuration
            foreach (var resource in _resourceViewModels)
            {
                resource.SaveRoom(_currentRoom);
            }
            _dmxGroupViewModel.SaveRoom(_currentRoom);
            // Scenes are converted back to configuration form on every save, replacing the
            // previous array.
            _currentRoom.ResourceConfiguration.DmxScenes = DmxSceneLibrary.Scenes
                .Select(scene => scene.ToConfig()).ToArray();

            // save logics
            _currentRoom.ResourceConfiguration.RoomName = _currentRoom.RoomName;
            _roomSettingsViewModel.SaveRoom(_currentRoom);
            _logicComponentViewModel.SaveRoom(_currentRoom);
            _hintViewModel.SaveRoom(_currentRoom);
            MicrophoneViewModel.SaveRoom(_currentRoom);
            _quickControlViewModel.SaveRoom(_currentRoom);
            _dmxPersonalityViewModel.SaveRoom(_currentRoom);
            _modbusProfileViewModel.SaveRoom(_currentRoom);
            RoomOverviewViewModel.SaveRoom(_currentRoom);
            // The connection service writes into the room last.
            ConnectionService.Instance.SaveRoom(_currentRoom);
        }

        /// <summary>
        /// Exact, case-sensitive match over all types and built-ins, so "Door" and "door" count as
        /// different ids.
        /// </summary>
        public bool ObjectIdExists(string objectId)
        {
            return ObjectCollection.Any(x => x.Id == objectId);
        }

        /// <summary>
        /// Names are tracked per resource type under the key "Object:" plus the type, and
        /// ObjectIdExists rejects any id already taken.
        /// </summary>
        internal string SuggestObjectName(ResourceType type, string defaultName, bool useDefaultName = false) =>
            CreationNames.Suggest("Object:" + type, defaultName, ObjectIdExists, useDefaultName);

        internal void RememberObjectName(ResourceType type, string name) =>
            CreationNames.Remember("Object:" + type, name);

        /// <summary>
        /// Appends the smallest counter that makes the id unused. With "Door" and "Door1" taken,
        /// "Door" becomes "Door2"; an unused id is returned unchanged.
        /// </summary>
        internal string CreateNewObjectId(string newId)
        {
            var uniqueId = newId;
            if (ObjectIdExists(uniqueId))
            {
                var counter = 1;
                do
                {
                    uniqueId = $"{newId}{counter}";
                    counter++;
                } while (ObjectIdExists(uniqueId));
            }
            return uniqueId;
        }

        /// <summary>
        /// Does nothing for null. Only a confirmed dialog renames, and the dialog model starts with
        /// both fields set to the current id.
        /// </summary>
        public void RenameObject(Calvavio.ErcDesigner.DataModels.ObjectModel objectModel)
        {
            if (objectModel == null)
                return;
            var model = new ObjectIdViewModel()
            {
                ObjectId = objectModel.Id,
                OriginalObjectId = objectModel.Id
            };
            var dialog = new Calvavio.ErcDesigner.EditorDialogs.RenameObjectDialog(model) { Owner = Application.Current.MainWindow };
            if (dialog.ShowDialog() ?? false)
                RenameObjectAndReferences(objectModel, model.ObjectId);
        }

        /// <summary>
        /// Changes the id first, then rewrites every place that stores it: device channels, logic,
        /// quick controls, microphone and DMX scenes, plus hint scene controllers for scene
        /// controller or shortcut objects. Only one emergency or audio-mute setting is updated,
        /// chosen by the object's type in the order lock, output, input, player.
        /// </summary>
        internal void RenameObjectAndReferences(Calvavio.ErcDesigner.DataModels.ObjectModel objectModel, string newId)
        {
            var oldId = objectModel.Id;
            objectModel.Id = newId;

            _deviceViewModel.RenameObject(oldId, newId);
            _logicComponentViewModel.RenameObject(oldId, newId);
            _quickControlViewModel.RenameObject(oldId, newId);
            MicrophoneViewModel.RenameObject(oldId, newId);
            DmxSceneLibrary.RenameObject(oldId, newId);
            if (objectModel is ExternalObjectModel external &&
                (external.ObjectType is SmartObjectType.DmxSceneController or SmartObjectType.HueSceneController))
            {
                _hintViewModel.RenameSceneController(oldId, newId);
            }
            // check for lock
            if (objectModel is LogicComponentModel comp && comp.IsLock)
            {
                _roomSettingsViewModel.UpdateEmergencyLockReference(oldId, newId);
            }
            else if (objectModel is OutputModel)
            {
                _roomSettingsViewModel.UpdateEmergencyOutputReferences(oldId, newId);
            }
            else if (objectModel is InputModel)
            {
                _roomSettingsViewModel.UpdateEmergencyInputReferences(oldId, newId);
            }
            else if (objectModel is ExternalObjectModel { ObjectType: SmartObjectType.AudioPlayer })
            {
                _roomSettingsViewModel.UpdateAudioMuteExcludedPlayerReference(oldId, newId);
            }
            // Runs once all references carry the new id.
            UpdateChannelFilters();
        }

        /// <summary>
        /// Collects every known reference into a list, shows the list in the confirmation, and
        /// returns true only on OK. It changes nothing itself.
        /// </summary>
        internal bool IsObjectAllowedToDelete(string objectId)
        {
            MessageBoxResult deleteConfirmation;
            var references = new List<string>();
            var foundReference = false;
            if (_deviceViewModel.ContainsObject(objectId, references))
                foundReference = true;
            if (_logicComponentViewModel.ContainsObject(objectId, references))
                foundReference = true;
            if (_quickControlViewModel.ContainsObject(objectId, references))
                foundReference = true;
            foreach (var scene in DmxSceneLibrary.Scenes.Where(scene => scene.Lights.Any(light => light.ObjectId == objectId)))
            {
                references.Add("DMX scene: " + scene.Name);
                foundReference = true;
            }
            // check for emergency output settings
            if (_roomSettingsViewModel.ContainsEmergencyOutput(objectId, references))
                foundReference = true;
            // check for emergency input settings
            if (_roomSettingsViewModel.ContainsEmergencyInput(objectId, references))
                foundReference = true;
            // Compared ignoring case, unlike ObjectIdExists.
            if (_roomSettingsViewModel.AudioMuteExcludedPlayers.Contains(objectId, StringComparer.OrdinalIgnoreCase))
            {
                references.Add("Audio Mute Override Switch");
                foundReference = true;
            }
            // The hint and microphone lookups only append to the list, so growth past this count
            // marks a reference. For example, 2 entries before and 3 after sets foundReference.
            var hintReferenceCount = references.Count;
            _hintViewModel.FindSceneControllerReferences(objectId, references);
            MicrophoneViewModel.FindObjectReferences(objectId, references);
            foundReference |= references.Count > hintReferenceCount;

            if (foundReference)
            {
                deleteConfirmation = RadMessageBox.Show(
                    $"{objectId} is still in use by:\n\n{string.Join('\n', references)}\n\nDeleting the object will also delete the references. Are you sure to delete {objectId}?",
                    MessageBoxButton.OKCancel, false);
            }
            else
            {
                deleteConfirmation = RadMessageBox.Show("Are you sure to delete " + objectId + "?", MessageBoxButton.OKCancel, false);
            }
            return deleteConfirmation == MessageBoxResult.OK;
        }

        /// <summary>
        /// Removes the id from every holder; passing null to the settings updates drops those
        /// entries. The emergency lock setting is not handled here; the LockCollection handler
        /// clears it when a lock leaves that collection.
        /// </summary>
        internal void DeleteObjectReferences(string objectId)
        {
            _deviceViewModel.DeleteObject(objectId);
            _logicComponentViewModel.DeleteObject(objectId);
            _quickControlViewModel.DeleteObject(objectId);
            MicrophoneViewModel.DeleteObject(objectId);
            DmxSceneLibrary.DeleteObject(objectId);
            _hintViewModel.DeleteSceneControllerReferences(objectId);
            _roomSettingsViewModel.UpdateEmergencyOutputReferences(objectId, null);
            _roomSettingsViewModel.UpdateEmergencyInputReferences(objectId, null);
            _roomSettingsViewModel.UpdateAudioMuteExcludedPlayerReference(objectId, null);
        }

        /// <summary>
        /// Assigns objectId to the channel only when the channel exists on that device, is
        /// unassigned and matches resourceType, and also subType when one is given. Otherwise it
        /// returns null and changes nothing; an empty deviceId or channel 0 returns null at once.
        /// </summary>
        public DeviceChannelModel LinkDeviceChannel(string deviceId, int channelId, string objectId, ResourceType resourceType, System.Enum subType = null)
        {
            if (!string.IsNullOrEmpty(deviceId) && channelId != 0)
            {
                var device = _deviceViewModel.ItemCollection.Where(dev => dev.Id == deviceId).FirstOrDefault();
                var ch = _deviceViewModel.ChannelCollection.Where(ch => ch.Device == device && ch.Id == channelId).FirstOrDefault();
                if (ch != null && string.IsNullOrEmpty(ch.AssignedObjectId) && ch.ResourceType == resourceType)
                {
                    // if subType is provided, then check that too
                    if (subType == null || object.Equals(ch.SubType, subType))
                    {
                        ch.AssignedObjectId = objectId;
                        return ch;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Only the two unassigned-only filters trigger a refresh; other preference changes are
        /// ignored here.
        /// </summary>
        private void PreferencesModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(PreferencesViewModel.ShowUnassignedChannelsOnly):
                case nameof(PreferencesViewModel.ShowUnassignedObjectsOnly):
                    UpdateChannelFilters();
                    break;
                default:
                    return;
            }
        }
        /// <summary>
        /// Every call must be paired with disposing the returned scope, or the depth never returns
        /// to zero and the filters stop refreshing.
        /// </summary>
        internal IDisposable DeferChannelFilterRefresh()
        {
            _channelFilterUpdateDepth++;
            return new ChannelFilterUpdateScope(this);
        }
        /// <summary>
        /// Refreshes every resource editor's channel filter and the device object filter; while a
        /// scope is open, it only records that a refresh is due.
        /// </summary>
        public void UpdateChannelFilters()
        {
            if (_channelFilterUpdateDepth > 0)
            {
                _channelFiltersDirty = true;
                return;
            }
            _channelFiltersDirty = false;
            foreach (var resource in _resourceViewModels)
                resource.RefreshChannelFilter();
            _deviceViewModel.RefreshObjectFilters();
        }

        #region Commands
        /// <summary>
        /// Moves the title handler from the old room to the new one so the replaced room is no
        /// longer observed, then informs the logics console and raises CurrentRoom and WindowTitle.
        /// </summary>
        public RoomModel CurrentRoom
        {
            get => _currentRoom;
            set
            {
                if (!ReferenceEquals(_currentRoom, value))
                {
                    if (_currentRoom != null)
                        _currentRoom.PropertyChanged -= CurrentRoom_TitleChanged;
                    _currentRoom = value;
                    if (_currentRoom != null)
                        _currentRoom.PropertyChanged += CurrentRoom_TitleChanged;
                    _logicsConsoleViewModel?.NotifyArchiveRoomChanged();
                    NotifyPropertyChanged();
                    NotifyPropertyChanged(nameof(WindowTitle));
                }
            }
        }

        /// <summary>
        /// An empty property name means all properties changed, so it counts as a name change.
        /// </summary>
        private void CurrentRoom_TitleChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(RoomModel.RoomName))
            {
                _logicsConsoleViewModel?.NotifyArchiveRoomChanged();
                NotifyPropertyChanged(nameof(WindowTitle));
            }
        }
        /// <summary>
        /// Each edit flag stores the state set from connection changes and reports false while the
        /// project is read-only. The setters do not raise on read-only changes, so
        /// NotifyWriterState re-raises these flags.
        /// </summary>
        public bool DeviceEditEnabled
        {
            get => _deviceEditEnabled && !IsProjectReadOnly;
            set
            {
                if (_deviceEditEnabled != value)
                {
                    _deviceEditEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool ResourceEditEnabled
        {
            get => _resourceEditEnabled && !IsProjectReadOnly;
            set
            {
                if (_resourceEditEnabled != value)
                {
                    _resourceEditEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool AssetEditEnabled
        {
            get => _assetEditEnabled && !IsProjectReadOnly;
            set
            {
                if (_assetEditEnabled != value)
                {
                    _assetEditEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool LogicEditEnabled
        {
            get => _logicEditEnabled && !IsProjectReadOnly;
            set
            {
                if (_logicEditEnabled != value)
                {
                    _logicEditEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Computed only: live operation or a read-only project blocks it. It is raised from the
        /// connection handler and from NotifyWriterState.
        /// </summary>
        public bool EffectSequenceEditEnabled
        {
            get => !IsProjectReadOnly && ConnectionModel.TestMode != TestMode.LiveOperational;
        }

        internal void SetDiagram(Telerik.Windows.Controls.RadDiagram radDiagram)
        {
            _logicComponentViewModel.SetDiagram(radDiagram);
        }

        /// <summary>
        /// Changes the data path under the project gate. The open project is saved and closed
        /// first. Copy mode copies all projects in one transaction while holding a writer lease on
        /// each source project. The other mode only prepares the destination and leaves existing
        /// projects where they are. The new path is committed only after the destination is ready,
        /// so an earlier failure keeps the old path.
        /// </summary>
        internal async Task<bool> ChangeDataLocationAsync(string destination, bool copy)
        {
            using var operation = await EnterProjectOperationAsync();
            var source = Preferences.DataPath;
            var writers = new List<System.IO.FileStream>();
            try
            {
                // Checked before the open project is saved or closed, so a rejected destination
                // leaves everything as it was.
                ProjectPathPolicy.RequireDisjoint(source, destination);
                if (CurrentRoom != null)
                {
                    // A save that is declined or fails at the failure dialog aborts with false,
                    // and the project stays open.
                    if (!await SaveProjectCoreAsync(ProjectSaveIntent.Close)) return false;
                    await CloseRoomAsync();
                }
                if (copy)
                {
                    var sourceProjects = Path.Combine(source, BasicInfo.RoomsConfigDir);
                    if (Directory.Exists(sourceProjects))
                        foreach (var project in Directory.GetDirectories(sourceProjects).Where(p => !Path.GetFileName(p).StartsWith(".calvavio-", StringComparison.OrdinalIgnoreCase)))
                            writers.Add(ProjectStorageService.AcquireWriter(project));
                    await RoomDuplicationService.CopyTransactionalAsync(source, destination);
                }
                else
                {
                    ProjectPathPolicy.RejectLinks(destination);
                    Directory.CreateDirectory(destination);
                }
                Directory.CreateDirectory(Path.Combine(destination, BasicInfo.RoomsConfigDir));
                // Listing the folder makes an unreadable destination throw here, before the new
                // path is committed.
                Directory.GetDirectories(Path.Combine(destination, BasicInfo.RoomsConfigDir));
                _preferencesService.CommitDataPath(ProjectPathPolicy.Normalize(destination));
                // Recovery points of projects under the old rooms folder are moved along with the
                // copy. A failure here is only logged, because the data is already copied and the
                // path committed.
                if (copy)
                    foreach (var recoveryProject in _projectStorage.KnownRecoveryProjects()
                        .Where(p => ProjectPathPolicy.IsWithin(Path.Combine(source, BasicInfo.RoomsConfigDir), p)))
                        try { _projectStorage.RebaseRecovery(recoveryProject, Path.Combine(destination, Path.GetRelativePath(source, recoveryProject))); }
                        catch (Exception error) { Log.Warning(error, "Data copied; recovery points retained at old location: {Path}", recoveryProject); }
                LoadRooms();
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Data location change failed. Source: {Source}, Destination: {Destination}", source, destination);
                RadMessageBox.Show("The project folder could not be changed. Your original projects were kept.\n\n" + EditorDialogs.ProjectSaveFailureDialog.Describe(e));
                return false;
            }
            finally { foreach (var writer in writers) writer.Dispose(); }
        }

        /// <summary>
        /// Asking for the room that is already open returns true at once. The configuration is
        /// chosen before the current project is saved and closed, so a cancelled recovery or an
        /// unreadable project leaves the current one open.
        /// </summary>
        public async Task<bool> LoadRoomAsync(RoomModel room)
        {
            using var operation = await EnterProjectOperationAsync();
            if (room == CurrentRoom) return true;
            try
            {
                ProjectPathPolicy.RejectLinks(room.RoomPath);
                var configuration = SelectConfiguration(room, out var loadedFingerprint);
                if (configuration == null) return false;
                if (CurrentRoom != null)
                {
                    if (!await SaveProjectCoreAsync(ProjectSaveIntent.Close)) return false;
                    await CloseRoomAsync();
                }
                // The configuration is attached only after the old room is closed. SetRoomAsync
                // then receives the fingerprint of the bytes actually read.
                room.SetConfiguration(configuration.ResourceConfiguration, configuration.LogicConfiguration, configuration.RoomOrganization);
                await SetRoomAsync(room, loadedFingerprint);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Project open failed: {Path}", room.RoomPath);
                RadMessageBox.Show($"Project “{room.RoomName}” could not be opened.\n\n{EditorDialogs.ProjectSaveFailureDialog.Describe(e)}");
                return false;
            }
        }

        /// <summary>
        /// Reads the main file once and keeps the hash of those exact bytes; a parse failure or a
        /// missing resource or logic part counts as no main file. Recovery candidates are always
        /// checked, history files only when main is unusable, newest first. The first valid
        /// candidate that qualifies prompts the user: Cancel gives null, Restore gives that
        /// candidate, and any other choice falls back to main, or throws if there is none.
        /// </summary>
        private RoomConfiguration SelectConfiguration(RoomModel room, out string loadedFingerprint)
        {
            loadedFingerprint = string.Empty;
            RoomConfiguration main = null;
            Exception mainError = null;
            try
            {
                var bytes = File.ReadAllBytes(room.ConfigFilePath);
                loadedFingerprint = ProjectStorageService.ContentHash(bytes);
                main = RoomConfiguration.FromFileBytes(bytes, true);
                if (main.ResourceConfiguration is null || main.LogicConfiguration is null)
                {
                    main = null;
                    throw new InvalidDataException("The main project is incomplete.");
                }
            }
            catch (Exception exc) { mainError = exc; }
            var candidates = _projectStorage.RecoveryCandidates(room.RoomPath).ToList();
            if (main == null && Directory.Exists(room.HistoryDir))
                candidates.AddRange(Directory.GetFiles(room.HistoryDir, "RoomConfiguration*.erc").OrderByDescending(File.GetLastWriteTimeUtc));
            foreach (var path in candidates)
            {
                RoomConfiguration configuration;
                try
                {
                    ProjectStorageService.Validate(path);
                    configuration = RoomConfiguration.ReadConfiguration(path, true);
                }
                catch (Exception error)
                {
                    Log.Warning(error, "Skipping invalid recovery candidate: {Path}", path);
                    continue;
                }
                // && binds tighter than ||, so a candidate prompts when there is no main, or when
                // its normalized bytes differ from main and it is newer than the main file.
                // Identical content never prompts, and different but older content is skipped.
                if (main == null || !main.ToFileBytes(true).SequenceEqual(configuration.ToFileBytes(true)) &&
                    File.GetLastWriteTimeUtc(path) > File.GetLastWriteTimeUtc(room.ConfigFilePath))
                {
                    var dialog = new EditorDialogs.RecoverProjectDialog(room.RoomName, File.GetLastWriteTime(path), main != null) { Owner = Application.Current.MainWindow };
                    dialog.ShowDialog();
                    if (dialog.Choice == EditorDialogs.RecoveryChoice.Cancel) return null;
                    if (dialog.Choice == EditorDialogs.RecoveryChoice.Restore) return configuration;
                    break;
                }
            }
            if (main != null) return main;
            // Reached with no main and either no valid candidate or a declined one; the original
            // read error is kept as the inner exception.
            throw new IOException("No project configuration could be opened. Recovery points and History have been retained.", mainError);
        }

        /// <summary>
        /// Makes room the open project. It clears name memory, stops autosave, replaces any old
        /// writer lease, and records the loaded fingerprint or computes one. When taking the lease
        /// fails with an IO or access error, the project opens read-only instead of failing.
        /// </summary>
        private async Task SetRoomAsync(RoomModel room, string loadedFingerprint = null)
        {
            CreationNames.Clear();
            _autoSaveTimer.Stop();
            _writerLease?.Dispose();
            _writerLease = null;
            _writerError = null;
            ProjectPathPolicy.RejectLinks(room.RoomPath);
            _expectedFileHash = loadedFingerprint ?? AtomicFile.Fingerprint(room.ConfigFilePath);
            try { _writerLease = ProjectStorageService.AcquireWriter(room.RoomPath); }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException) { _writerError = exc; }
            _isProjectReadOnly = _writerLease == null;
            CurrentRoom = room;
            NotifyWriterState();
            try
            {
                // Filter and organization refreshes are deferred across all SetRoom calls and run
                // once when both scopes close. The DMX scene controller check reads ids from
                // ObjectCollection, so it comes after the resource editors have loaded.
                using (DeferChannelFilterRefresh())
                using (OrganizationTracker.DeferRefresh())
                {
                    // load data files, e.g. media
                    MediaManager.Instance.LoadFiles(room.RoomPath);
                    // set current room to all view models
                    _dmxPersonalityViewModel.SetRoom(room);
                    _modbusProfileViewModel.SetRoom(room);
                    foreach (var resource in _resourceViewModels)
                    {
                        resource.SetRoom(room);
                    }
                    _dmxGroupViewModel.SetRoom(room);
                    _externalObjectViewModel.EnsureDmxSceneController(ObjectCollection.Select(item => item.Id));
                    DmxSceneLibrary.Load(room.ResourceConfiguration.DmxScenes);
                    _roomSettingsViewModel.SetRoom(room);
                    _logicComponentViewModel.SetRoom(room);
                    _hintViewModel.SetRoom(room);
                    MicrophoneViewModel.SetRoom(room);
                    _quickControlViewModel.SetRoom(room);
                    RoomOverviewViewModel.SetRoom(room);
                }
                // The edit observer is created only after loading, so changes made while loading
                // do not mark the project as edited.
                _editObserver?.Dispose();
                _editObserver = new ProjectEditObserver(MarkProjectEdited, _resourceViewModels.Cast<object>()
                    .Concat([_roomSettingsViewModel, _logicComponentViewModel, _hintViewModel, MicrophoneViewModel, _quickControlViewModel,
                             _dmxGroupViewModel, _dmxPersonalityViewModel, _modbusProfileViewModel, RoomOverviewViewModel.Root, DmxSceneLibrary.Scenes]).ToArray());
                String currentHash = null;
                // The baseline is the main file re-serialized in normalized form, so it can be
                // compared with the captured in-memory hash that follows. An unreadable main file
                // leaves it null, and no last-save time is recorded.
                try { currentHash = ProjectStorageService.ContentHash(RoomConfiguration.ReadConfiguration(room.ConfigFilePath, true).ToFileBytes(true)); }
                catch (Exception exc) { Log.Warning(exc, "Main configuration requires recovery: {Path}", room.ConfigFilePath); }
                SaveStatus.Reset(currentHash, currentHash == null || !File.Exists(room.ConfigFilePath) ? null : File.GetLastWriteTimeUtc(room.ConfigFilePath));
                SaveStatus.Capture(ProjectStorageService.ContentHash(room.CreateConfiguration().ToFileBytes(true)));
                // Only the first recovery candidate that validates is reported to SaveStatus;
                // invalid ones are logged and the next one is tried.
                foreach (var recovery in _projectStorage.RecoveryCandidates(room.RoomPath))
                    try
                    {
                        ProjectStorageService.Validate(recovery);
                        var recoveryHash = ProjectStorageService.ContentHash(RoomConfiguration.ReadConfiguration(recovery, true).ToFileBytes(true));
                        SaveStatus.Recovered(recoveryHash, SaveStatus.EditRevision, recovery, File.GetLastWriteTimeUtc(recovery));
                        break;
                    }
                    catch (Exception exc) { Log.Warning(exc, "Ignoring invalid recovery status candidate: {Path}", recovery); }
                // A project without a lease still opens, and SaveStatus shows why it is read-only.
                if (_writerError != null)
                    SaveStatus.Failed(new IOException("Project opened for recovery/copy only. Its location is not writable or another Designer owns it.", _writerError), room.RoomPath, false);
                // Failed history cleanup is only logged and is tried again on the next save.
                try { _projectStorage.CleanupHistory(room.RoomPath, Preferences.DaysToKeepHistory); }
                catch (Exception exc) { Log.Warning(exc, "History cleanup deferred: {Path}", room.RoomPath); }
                if (room.ResourceConfiguration.DmxMigrationMessages.Count > 0)
                    RadMessageBox.Show("DMX conversion:\n\n" + string.Join("\n", room.ResourceConfiguration.DmxMigrationMessages));
                await ConnectionService.Instance.SetRoomAsync(room);
            }
            catch
            {
                // On any failure, the in-memory state is first written as a recovery point. Then
                // the views, observer, current room and lease are cleared before the error reaches
                // the caller.
                try { _projectStorage.SaveRecovery(room.RoomPath, room.CreateConfiguration().ToFileBytes(true), IsProjectReadOnly); }
                catch (Exception exc) { Log.Error(exc, "Could not preserve failed project initialization: {Path}", room.RoomPath); }
                ClearRoomViews();
                _editObserver?.Dispose();
                _editObserver = null;
                CurrentRoom = null;
                _writerLease?.Dispose();
                _writerLease = null;
                throw;
            }
        }

        /// <summary>
        /// A title that matches a downloadable template uses that template and its project type.
        /// Any other title, such as the blank entry, builds from logics_template.erc with a fresh
        /// resource configuration, and first asks for a project type when MQTT projects are
        /// enabled. Cancelling either dialog returns without any change.
        /// </summary>
        public async Task CreateRoomAsync(string title)
        {
            using var operation = await EnterProjectOperationAsync();

            ProjectDownloadDescription file = ProjectDownloadService.Instance.FileList?.Files?.FirstOrDefault(x => x.DisplayTitle == title);
            var type = file?.ProjectType ?? ProjectType.Full;
            if (file == null && Preferences.EnableMqttProjects)
            {
                var typeModel = new ChooseProjectTypeViewModel();
                var typeDialog = new EditorDialogs.ChooseProjectTypeDialog(typeModel) { Owner = Application.Current.MainWindow };
                if (!(typeDialog.ShowDialog() ?? false))
                    return;
                type = typeModel.SelectedProjectType;
            }
            var model = new EditRoomViewModel(file?.Title ?? "", file?.Title ?? "", false);
            var dialog = new EditorDialogs.EditRoomDialog(model) { Owner = Application.Current.MainWindow };
            if (!(dialog.ShowDialog() ?? false))
                return;
            string incompletePath = null;
            try
            {
                var rooms = Path.Combine(Preferences.DataPath, BasicInfo.RoomsConfigDir);
                var path = ProjectPathPolicy.GetProjectPath(rooms, model.RoomFolder);
                // The callback fills a temporary folder; a downloaded template is validated before
                // it is read.
                var configuration = await ProjectCreationService.CreateAsync(rooms, model.RoomFolder, model.RoomName, async temporary =>
                {
                    if (file != null)
                    {
                        await ProjectDownloadService.Instance.DownloadAndExtractFileAsync(file, temporary);
                        ProjectStorageService.Validate(Path.Combine(temporary, BasicInfo.RoomConfigurationFileName));
                        return RoomConfiguration.ReadConfiguration(Path.Combine(temporary, BasicInfo.RoomConfigurationFileName), true);
                    }
                    var blank = RoomConfiguration.ReadConfiguration(Path.Combine(AppContext.BaseDirectory, "logics_template.erc"), true);
                    blank.ResourceConfiguration = new ResourceConfiguration
                    {
                        RoomName = model.RoomName,
                        ProjectType = type,
                    };
                    return blank;
                });
                // From here until the room is listed, the new folder counts as incomplete. If
                // saving the current project is declined or anything throws, the finally block
                // removes it.
                incompletePath = path;
                if (CurrentRoom != null)
                {
                    if (!await SaveProjectCoreAsync(ProjectSaveIntent.Close))
                        return;
                    await CloseRoomAsync();
                }

                var room = new RoomModel(path, model.RoomName)
                { LastModified = File.GetLastWriteTime(Path.Combine(path, BasicInfo.RoomConfigurationFileName)) };
                _roomCollection.Add(room);
                // Once the room is listed, its folder is kept even if opening it fails.
                incompletePath = null;
                room.SetConfiguration(configuration.ResourceConfiguration, configuration.LogicConfiguration, configuration.RoomOrganization);
                await SetRoomAsync(room);
            }
            catch (Exception e)
            {
                Log.Error(e, "Project creation failed");
                RadMessageBox.Show($"The project could not be created or opened.\n\n{EditorDialogs.ProjectSaveFailureDialog.Describe(e)}");
            }
            finally
            {
                if (incompletePath != null) ProjectCreationService.CleanupIncomplete(incompletePath);
            }
        }

        /// <summary>
        /// Works only on the open project. The dialog starts from its folder and name, and a
        /// failure is reported while the saved project is kept.
        /// </summary>
        internal async Task RenameRoomAsync()
        {
            using var operation = await EnterProjectOperationAsync();
            if (CurrentRoom == null) return;
            var room = CurrentRoom;
            var model = new EditRoomViewModel(room.RoomDir, room.RoomName, true);
            if (!(new EditorDialogs.EditRoomDialog(model) { Owner = Application.Current.MainWindow }.ShowDialog() ?? false)) return;
            try { await RenameRoomCoreAsync(room, model); }
            catch (Exception e)
            {
                Log.Error(e, "Project rename failed: {Path}", room.RoomPath);
                RadMessageBox.Show($"The project could not be renamed. Your saved project was kept.\n\n{EditorDialogs.ProjectSaveFailureDialog.Describe(e)}");
            }
        }

        /// <summary>
        /// Sets and saves the new name first; if that save does not complete, the old name is put
        /// back. When the folder also changes, the project is closed, moved and reopened from disk.
        /// If the move fails, the old path and old name are restored and the project is reopened
        /// before the move error is rethrown.
        /// </summary>
        internal async Task RenameRoomCoreAsync(RoomModel room, EditRoomViewModel model)
        {
            var previousName = room.RoomName; var previousPath = room.RoomPath;
            var root = Path.Combine(Preferences.DataPath, BasicInfo.RoomsConfigDir);
            var target = ProjectPathPolicy.GetProjectPath(root, model.RoomFolder);
            // The room's folder name must map back to its current path under the managed root;
            // otherwise the rename is refused.
            if (!ProjectPathPolicy.GetProjectPath(root, room.RoomDir).Equals(ProjectPathPolicy.Normalize(previousPath), StringComparison.OrdinalIgnoreCase))
                throw new IOException("Project path is outside the managed location.");
            // Compared ignoring case: a different folder that already exists is rejected, but the
            // project's own folder with other casing is allowed.
            if (!target.Equals(previousPath, StringComparison.OrdinalIgnoreCase) && Directory.Exists(target))
                throw new IOException("Destination already exists.");
            room.RoomName = _roomSettingsViewModel.RoomName = model.RoomName;
            if (!await SaveProjectCoreAsync(ProjectSaveIntent.Manual))
            {
                room.RoomName = _roomSettingsViewModel.RoomName = previousName;
                return;
            }
            // Compared with case, so renaming "Vault" to "vault" still closes and moves the folder
            // even though the check above let it pass.
            if (!target.Equals(previousPath, StringComparison.Ordinal))
            {
                await CloseRoomAsync();
                try
                {
                    await ProjectStorageService.MoveProjectAsync(root, previousPath, target);
                    room.RoomPath = target;
                    try { _projectStorage.RebaseRecovery(previousPath, target); }
                    catch (Exception exc) { Log.Warning(exc, "Renamed project; recovery points retained at original location: {Path}", previousPath); }
                }
                catch (Exception moveError)
                {
                    room.RoomPath = previousPath;
                    // The file at the old path already carries the new name from the save above,
                    // so it is rewritten with the previous name under a fresh lease. If that
                    // fails, the new name is kept in memory as well, so model and file agree.
                    var restored = RoomConfiguration.ReadConfiguration(room.ConfigFilePath, true);
                    var renamedName = restored.ResourceConfiguration.RoomName;
                    try
                    {
                        restored.ResourceConfiguration.RoomName = previousName;
                        using (ProjectStorageService.AcquireWriter(previousPath))
                            _projectStorage.Commit(previousPath, restored.ToFileBytes(true), _expectedFileHash, true);
                        try { MetadataModel.CreateFromConfiguration(restored.ResourceConfiguration).WriteToJson(previousPath); }
                        catch (Exception exc) { Log.Warning(exc, "Project name restored; metadata refresh deferred: {Path}", previousPath); }
                    }
                    catch (Exception restoreError)
                    {
                        Log.Warning(restoreError, "Could not restore previous project name: {Path}", previousPath);
                        restored.ResourceConfiguration.RoomName = renamedName;
                    }
                    room.SetConfiguration(restored.ResourceConfiguration, restored.LogicConfiguration, restored.RoomOrganization);
                    // If reopening also fails, both errors are thrown together; otherwise the
                    // original move error is rethrown.
                    try { await SetRoomAsync(room); }
                    catch (Exception reopenError) { throw new AggregateException("The folder rename failed and the saved project could not be reopened.", moveError, reopenError); }
                    throw;
                }
                // After a successful move, the project is reloaded from its new path so the
                // editors match the file.
                var restoredRoom = RoomConfiguration.ReadConfiguration(room.ConfigFilePath, true);
                room.SetConfiguration(restoredRoom.ResourceConfiguration, restoredRoom.LogicConfiguration, restoredRoom.RoomOrganization);
                await SetRoomAsync(room);
            }
        }

        /// <summary>
        /// Validates and parses the chosen file, saves the current editor state as a recovery
        /// point, then commits the chosen content over the main file with a history backup and
        /// reopens the project. The recovery point is written even without a lease, so the current
        /// state is kept when the commit is refused.
        /// </summary>
        internal async Task RestoreRoomVersionAsync(string filePath)
        {
            using var operation = await EnterProjectOperationAsync();
            if (CurrentRoom == null) return;
            var room = CurrentRoom;
            try
            {
                // check if selected file is valid
                ProjectStorageService.Validate(filePath);
                // restore file
                var chosen = RoomConfiguration.ReadConfiguration(filePath, true);
                // save current as recovery
                var current = CaptureSnapshot(true);
                await Task.Run(() => _projectStorage.SaveRecovery(room.RoomPath, current, IsProjectReadOnly));
                if (_writerLease == null) throw new IOException("The project cannot be replaced here. Use Save As first.");
                _projectStorage.Commit(room.RoomPath, chosen.ToFileBytes(true), _expectedFileHash, true);

                await CloseRoomAsync();
                room.SetConfiguration(chosen.ResourceConfiguration, chosen.LogicConfiguration, chosen.RoomOrganization);
                await SetRoomAsync(room);
            }
            catch (Exception e)
            {
                Log.Error(e, "Restore failed: {Path}", filePath);
                RadMessageBox.Show($"The older version could not be opened. Your project and its saved copies were kept.\n\n{EditorDialogs.ProjectSaveFailureDialog.Describe(e)}");
                return;
            }
        }

        internal async Task DeleteRoomAsync()
        {
            using var operation = await EnterProjectOperationAsync();
            if (CurrentRoom == null) return;
            var room = CurrentRoom;
            // The configuration parts are kept before closing, so the project can be reopened if
            // deletion stops partway.
            var savedResources = room.ResourceConfiguration;
            var savedLogics = room.LogicConfiguration;
            var savedOrganization = room.RoomOrganization;
            try
            {
                var root = Path.Combine(Preferences.DataPath, BasicInfo.RoomsConfigDir);
                // Same managed-location check as in rename: the folder name must map back to the
                // room's own path.
                var checkedPath = ProjectPathPolicy.GetProjectPath(root, room.RoomDir);
                if (!checkedPath.Equals(ProjectPathPolicy.Normalize(room.RoomPath), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Project path is outside the managed location.");
                var model = new ConfirmDeleteViewModel(room.RoomName);
                var dialog = new Calvavio.ErcDesigner.EditorDialogs.ConformDeleteDialog(model) { Owner = Application.Current.MainWindow };
                // Deletion goes ahead only when the dialog is confirmed and its model enables
                // deleting.
                if (!(dialog.ShowDialog() ?? false) || !model.DeleteEnabled)
                    return;
                // A read-only project is refused before it is closed.
                if (_writerLease == null) throw new IOException("The project cannot be deleted while another Designer owns it or its location is not writable.");
                await CloseRoomAsync();
                Progress.Title = "Deleting project";
                Progress.Subject = room.RoomName;
                Progress.Value = 0;
                Progress.Active = true;
                try
                {
                    await _projectStorage.DeleteProjectAsync(root, checkedPath);
                    Progress.Value = 100;
                    _roomCollection.Remove(room);
                }
                catch
                {
                    // If the folder still exists, the project is reopened from the kept
                    // configuration; if it is gone, the room is only removed from the list. In
                    // both cases the error goes on to the message below.
                    var intactReference = Directory.Exists(checkedPath);
                    if (intactReference)
                    {
                        room.SetConfiguration(savedResources, savedLogics, savedOrganization);
                        await SetRoomAsync(room);
                    }
                    else
                        _roomCollection.Remove(room);
                    throw;
                }
                return;
            }
            catch (Exception e)
            {
                Log.Error(e, "Project deletion failed: {Path}", room.RoomPath);
                RadMessageBox.Show($"The project could not be completely deleted. Some files may already have been removed.\n\n{EditorDialogs.ProjectSaveFailureDialog.Describe(e)}");
            }
            finally
            {
                Progress.Active = false;
            }
        }

        /// <summary>
        /// Runs the normal constructor with the storage's recovery root as the preferences base
        /// path, then replaces project storage and installs the given snapshot, failure-choice,
        /// copy and close callbacks.
        /// </summary>
        internal RoomDirector(ProjectStorageService storage, System.Func<bool, byte[]> capture,
            System.Func<ProjectSaveIntent, Exception, EditorDialogs.SaveFailureChoice> failureChoice,
            System.Func<System.Threading.Tasks.Task<bool>> copy, System.Func<System.Threading.Tasks.Task> close) : this(storage.RecoveryRoot)
        { _projectStorage = storage; _snapshotProvider = capture; _failureChoice = failureChoice; _copyProvider = copy; _closeProvider = close; }

        /// <summary>
        /// False while a non-recovery project operation holds the gate. The setter always raises
        /// both this property and ProjectContentEditingEnabled.
        /// </summary>
        public bool ProjectEditingEnabled
        {
            get => _projectEditingEnabled;
            private set
            {
                _projectEditingEnabled = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(ProjectContentEditingEnabled));
            }
        }

        public bool IsProjectReadOnly => _isProjectReadOnly;

        public bool ProjectContentEditingEnabled => ProjectEditingEnabled && !IsProjectReadOnly;

        /// <summary>
        /// Raises every property that depends on the read-only state; it must be called whenever
        /// _isProjectReadOnly changes.
        /// </summary>
        private void NotifyWriterState()
        {
            foreach (var property in new[] { nameof(IsProjectReadOnly), nameof(ProjectContentEditingEnabled), nameof(ResourceEditEnabled), nameof(AssetEditEnabled), nameof(LogicEditEnabled), nameof(DeviceEditEnabled), nameof(EffectSequenceEditEnabled) })
                NotifyPropertyChanged(property);
        }

        public bool IsProjectOperationActive => _projectGate.CurrentCount == 0;

        /// <summary>
        /// Normal callers wait for the gate and disable editing. With recovery true, the gate is
        /// only tried: null is returned if it is busy, and editing stays enabled. The returned
        /// lease re-enables editing, frees the gate and restarts autosave if a room is open, so
        /// callers must dispose it, usually with using.
        /// </summary>
        private async Task<IDisposable> EnterProjectOperationAsync(bool recovery = false)
        {
            if (recovery && !await _projectGate.WaitAsync(0)) return null;
            if (!recovery) await _projectGate.WaitAsync();
            _autoSaveTimer.Stop();
            if (!recovery) ProjectEditingEnabled = false;
            return new OperationLease(() =>
            {
                ProjectEditingEnabled = true;
                _projectGate.Release();
                if (CurrentRoom != null) _autoSaveTimer.Start();
            });
        }

        /// <summary>
        /// Runs its action at most once, however often it is disposed.
        /// </summary>
        private sealed class OperationLease(Action release) : IDisposable
        {
            private Action _release = release;
            public void Dispose() => System.Threading.Interlocked.Exchange(ref _release, null)?.Invoke();
        }

        /// <summary>
        /// Counts a user edit only outside snapshot capture, with a room open and editing enabled,
        /// so changes made during project operations are not counted.
        /// </summary>
        public void MarkProjectEdited()
        {
            if (!_capturing && CurrentRoom != null && ProjectEditingEnabled)
                SaveStatus.MarkEdited();
        }

        /// <summary>
        /// Serializes the current editor state; CurrentRoom must be set. With commitEditors, the
        /// focused TextBox pushes its pending text, since TextBox.Text updates on lost focus by
        /// default, and any validation error aborts. The room's configuration is swapped for a
        /// clone, every editor writes into it, and its normalized bytes are hashed and returned. On
        /// success the room keeps the written clone; on failure the loaded configuration is put
        /// back.
        /// </summary>
        private byte[] CaptureSnapshot(bool commitEditors)
        {
            if (_snapshotProvider != null)
            {
                // Supplied snapshots skip editor checks but still update the captured hash.
                var injected = _snapshotProvider(commitEditors);
                SaveStatus.Capture(ProjectStorageService.ContentHash(injected));
                return injected;
            }
            if (commitEditors && Keyboard.FocusedElement is TextBox focused)
            {
                focused.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                if (Validation.GetHasError(focused)) throw new InvalidOperationException("Correct the invalid field before saving.");
            }
            if (commitEditors && Application.Current?.MainWindow is { } editorRoot && HasInvalidEditor(editorRoot))
                throw new InvalidOperationException("Correct the invalid editor values before saving.");
            var room = CurrentRoom;
            var loaded = room.CreateConfiguration();
            var snapshot = loaded.Clone();
            _capturing = true;
            try
            {
                room.SetConfiguration(snapshot.ResourceConfiguration, snapshot.LogicConfiguration, snapshot.RoomOrganization);
                SaveRoomIntoConfig();
                var saveConfiguration = room.CreateConfiguration();
                saveConfiguration.NormalizeOrganization(true);
                var bytes = saveConfiguration.ToFileBytes(true);
                SaveStatus.Capture(ProjectStorageService.ContentHash(bytes));
                return bytes;
            }
            catch
            {
                room.SetConfiguration(loaded.ResourceConfiguration, loaded.LogicConfiguration, loaded.RoomOrganization);
                throw;
            }
            finally { _capturing = false; }
        }

        /// <summary>
        /// Depth-first walk of the visual tree that stops at the first element with a validation
        /// error.
        /// </summary>
        private static bool HasInvalidEditor(DependencyObject root)
        {
            if (Validation.GetHasError(root)) return true;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                if (HasInvalidEditor(VisualTreeHelper.GetChild(root, i))) return true;
            }
            return false;
        }

        /// <summary>
        /// Autosave passes true as the recovery flag, so it returns false at once when another
        /// operation runs and does not disable editing; manual saves wait for the gate.
        /// </summary>
        internal async Task<bool> SaveRoomAsync(bool isAutoSave = true, bool makeBackup = true)
        {
            using var operation = await EnterProjectOperationAsync(isAutoSave);
            return operation != null && await SaveProjectCoreAsync(isAutoSave ? ProjectSaveIntent.Recovery : ProjectSaveIntent.Manual, makeBackup);
        }

        /// <summary>
        /// Saves the open project according to intent and returns whether the caller may go on;
        /// with no room open it returns true. Recovery writes only a recovery point and never
        /// prompts. Other intents commit to the main file and, after a failure, retry, copy or give
        /// up as the user chooses.
        /// </summary>
        private async Task<bool> SaveProjectCoreAsync(ProjectSaveIntent intent, bool backup = true)
        {
            if (CurrentRoom == null) return true;
            var room = CurrentRoom;
            while (true)
            {
                try
                {
                    // Recovery does not commit editors, so an invalid field cannot stop it.
                    var bytes = CaptureSnapshot(intent != ProjectSaveIntent.Recovery);
                    var revision = SaveStatus.EditRevision;
                    var hash = ProjectStorageService.ContentHash(bytes);
                    // Closing a read-only project with nothing unsaved needs no write.
                    if (intent == ProjectSaveIntent.Close && IsProjectReadOnly && !SaveStatus.HasUnsavedChanges)
                        return true;
                    if (intent == ProjectSaveIntent.Recovery)
                    {
                        var recovery = await Task.Run(() => _projectStorage.SaveRecovery(room.RoomPath, bytes, IsProjectReadOnly));
                        SaveStatus.Recovered(hash, revision, recovery);
                    }
                    else
                    {
                        // A missing lease is requested again on every save, so a project whose
                        // location has become writable leaves read-only mode.
                        if (_writerLease == null)
                        {
                            try
                            {
                                ProjectPathPolicy.RejectLinks(room.RoomPath);
                                System.IO.Directory.CreateDirectory(room.RoomPath);
                                _writerLease = ProjectStorageService.AcquireWriter(room.RoomPath);
                                _writerError = null;
                                _isProjectReadOnly = false;
                                NotifyWriterState();
                            }
                            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException) { _writerError = exc; }
                        }
                        if (_writerLease == null)
                            throw new IOException("This project cannot be written here. Another Designer may have it open, or the location is not writable. Save the project as a copy.", _writerError);
                        // Commit receives the previous expected hash. Afterwards the new content
                        // hash becomes the expected hash for the next save.
                        await Task.Run(() => _projectStorage.Commit(room.RoomPath, bytes, _expectedFileHash, backup));
                        _expectedFileHash = hash;
                        room.LastModified = File.GetLastWriteTime(room.ConfigFilePath);
                        SaveStatus.Saved(hash, revision, File.GetLastWriteTimeUtc(room.ConfigFilePath));
                        // Metadata and history problems after a successful commit are reported to
                        // SaveStatus, but the save still counts as done.
                        try { MetadataModel.CreateFromConfiguration(room.ResourceConfiguration).WriteToJson(room.RoomPath); }
                        catch (Exception exc) { Log.Warning(exc, "Project saved; metadata cache could not be updated: {Path}", room.RoomPath);
                            SaveStatus.Failed(new IOException("The project was saved, but its list metadata could not be updated. Reopening the project list reads the configuration itself.", exc), room.RoomPath, false); }
                        try { _projectStorage.CleanupHistory(room.RoomPath, Preferences.DaysToKeepHistory); }
                        catch (Exception exc) { Log.Warning(exc, "Project saved; history cleanup failed: {Path}", room.RoomPath);
                            SaveStatus.Failed(new IOException("The project was saved, but old history entries could not be cleaned up.", exc), room.HistoryDir, false); }
                    }
                    return true;
                }
                catch (Exception exc)
                {
                    Log.Error(exc, "Project save failed. Intent: {Intent}, Path: {Path}, Revision: {Revision}",
                        intent, room.ConfigFilePath, SaveStatus.EditRevision);
                    SaveStatus.Failed(exc, room.ConfigFilePath, intent == ProjectSaveIntent.Recovery);
                    if (intent == ProjectSaveIntent.Recovery) return false;
                    // Retry loops and captures again. A Save As that succeeds leaves the loop, and
                    // one that fails loops again. Discard returns true only after a second
                    // confirmation; any other answer returns false.
                    var choice = _failureChoice != null ? _failureChoice(intent, exc) : ShowSaveFailure(room, exc, intent);
                    if (choice == EditorDialogs.SaveFailureChoice.Retry) continue;
                    if (choice == EditorDialogs.SaveFailureChoice.SaveAs)
                    {
                        if (await (_copyProvider?.Invoke() ?? SaveCopyCoreAsync(null, true))) break;
                        continue;
                    }
                    if (choice == EditorDialogs.SaveFailureChoice.Discard &&
                        RadMessageBox.Show("Close without saving your latest changes? Any automatically saved copies will be kept.", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        return true;
                    return false;
                }
            }
            // Reached only after a successful Save As. Closing may then go ahead, but other
            // intents return false because the original project was not written.
            return intent == ProjectSaveIntent.Close;
        }

        private EditorDialogs.SaveFailureChoice ShowSaveFailure(RoomModel room, Exception error, ProjectSaveIntent intent)
        {
            // The last save time is shown in local short format, or "not saved yet"; the final
            // flag tells the dialog that the save is for closing.
            var dialog = new EditorDialogs.ProjectSaveFailureDialog(room.RoomName, error, SaveStatus.LastSaved?.ToLocalTime().ToString("g") ?? "not saved yet", intent == ProjectSaveIntent.Close);
            dialog.ShowDialog();
            return dialog.Choice;
        }

        /// <summary>
        /// Skips saving only when the project is read-only and has no unsaved changes. A declined
        /// save keeps the project open and returns false.
        /// </summary>
        internal async Task<bool> SaveAndCloseRoomAsync()
        {
            using var operation = await EnterProjectOperationAsync();
            if ((!IsProjectReadOnly || SaveStatus.HasUnsavedChanges) && !await SaveProjectCoreAsync(ProjectSaveIntent.Close)) return false;
            if (CurrentRoom != null) await CloseRoomAsync();
            return true;
        }

        /// <summary>
        /// A room must be open, since CurrentRoom is dereferenced. The connection and the AI
        /// context close before the editors are cleared; an IOException while flushing AI history
        /// is only logged. With a supplied close callback the editors are not cleared. Afterwards
        /// the lease is released and the read-only and save states are reset.
        /// </summary>
        private async Task CloseRoomAsync()
        {
            _autoSaveTimer.Stop();
            _aiSupportViewModel?.CancelCurrentContext();
            if (_closeProvider != null) await _closeProvider();
            else await ConnectionService.Instance.CloseRoomAsync();
            if (_aiSupportViewModel != null)
            {
                try { await _aiSupportViewModel.FlushChatHistoryAsync(); }
                catch (IOException error) { Log.Warning(error, "AI history save failed while closing; project storage is independent"); }
            }
            _editObserver?.Dispose();
            _editObserver = null;
            if (_closeProvider == null) ClearRoomViews();
            CurrentRoom.ClearConfiguration();
            CurrentRoom = null;
            _writerLease?.Dispose();
            _writerLease = null;
            _writerError = null;
            _isProjectReadOnly = false;
            NotifyWriterState();
            SaveStatus.Reset(null, null);
        }

        /// <summary>
        /// Closes every editor and clears scenes and media under one deferred filter and
        /// organization refresh.
        /// </summary>
        private void ClearRoomViews()
        {
            using (DeferChannelFilterRefresh())
            using (OrganizationTracker.DeferRefresh())
            {
                foreach (var resource in _resourceViewModels) resource.CloseRoom();
                _dmxGroupViewModel.CloseRoom(); DmxSceneLibrary.Scenes.Clear(); _roomSettingsViewModel.CloseRoom(); _logicComponentViewModel.CloseRoom(); _hintViewModel.CloseRoom();
                MicrophoneViewModel.CloseRoom(); _quickControlViewModel.CloseRoom(); _dmxPersonalityViewModel.CloseRoom(); _modbusProfileViewModel.CloseRoom(); RoomOverviewViewModel.CloseRoom(); MediaManager.Instance.CleanFiles();
            }
        }

        /// <summary>
        /// Save As: copies the project to a folder the user picks and keeps the room name.
        /// </summary>
        internal async Task<bool> SaveRoomAsAsync()
        {
            using var operation = await EnterProjectOperationAsync();
            return await SaveCopyCoreAsync(null, true);
        }

        /// <summary>
        /// Proposes a folder and name with " Copy" appended, so "Vault" becomes "Vault Copy", and
        /// copies into the managed rooms folder.
        /// </summary>
        internal async Task DuplicateRoomAsync()
        {
            using var operation = await EnterProjectOperationAsync();
            if (CurrentRoom == null) return;
            var model = new EditRoomViewModel(CurrentRoom.RoomDir + " Copy", CurrentRoom.RoomName + " Copy", false);
            if (!(new EditorDialogs.EditRoomDialog(model) { Owner = Application.Current.MainWindow }.ShowDialog() ?? false)) return;
            await SaveCopyCoreAsync(model, false);
        }

        /// <summary>
        /// Writes the current editor state into a new project folder without writing the open
        /// project's files, which stays open. The snapshot is captured first so the room
        /// configuration holds the latest edits; a clone then gets the target name and goes to the
        /// copy service with progress reporting. Only copies inside the managed rooms folder are
        /// added to the list. Partial copy failures are logged and shown but still count as
        /// success.
        /// </summary>
        private async Task<bool> SaveCopyCoreAsync(EditRoomViewModel model, bool saveAs)
        {
            if (CurrentRoom == null) return false;
            var room = CurrentRoom;
            try
            {
                string target, name;
                if (saveAs)
                {
                    var dialog = new OpenFolderDialog { Title = "Save complete project in an empty folder", InitialDirectory = Preferences.DataPath };
                    if (!(dialog.ShowDialog(Application.Current.MainWindow) ?? false)) return false;
                    target = dialog.FolderName; name = room.RoomName;
                }
                else
                {
                    target = ProjectPathPolicy.GetProjectPath(Path.Combine(Preferences.DataPath, BasicInfo.RoomsConfigDir), model.RoomFolder);
                    name = model.RoomName;
                }
                var bytes = CaptureSnapshot(true);
                var revision = SaveStatus.EditRevision;

                var copiedConfiguration = room.CreateConfiguration().Clone();
                copiedConfiguration.ResourceConfiguration.RoomName = name;
                var copiedContent = copiedConfiguration.ToFileBytes(true);
                Progress.Title = "Saving project copy";
                Progress.Active = true;
                Progress.Value = 0;
                var report = new Progress<(string Item, int Percent)>(p => { Progress.Subject = p.Item; Progress.Value = p.Percent; });
                var copyResult = await RoomDuplicationService.CopyProjectAsync(room.RoomPath, target, copiedContent, report);
                // Records the copy with the hash and revision of the captured snapshot.
                SaveStatus.Copied(target, ProjectStorageService.ContentHash(bytes), revision);

                if (ProjectPathPolicy.IsWithin(Path.Combine(Preferences.DataPath, BasicInfo.RoomsConfigDir), target))
                    _roomCollection.Add(new RoomModel(target, name) { LastModified = File.GetLastWriteTime(Path.Combine(target, BasicInfo.RoomConfigurationFileName)) });
                foreach (var failure in copyResult.Failures)
                    Log.Warning(failure, "Project copy retained with missing files: {Path}", failure.AffectedPath);
                RadMessageBox.Show(DescribeProjectCopy(target, copyResult), MessageBoxButton.OK, copyResult.Failures.Count > 0);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Project copy failed: {Path}", room.RoomPath);
                RadMessageBox.Show($"The project copy could not be saved. Your original remains open.\n\n{EditorDialogs.ProjectSaveFailureDialog.Describe(e)}");
                return false;
            }
            finally { Progress.Active = false; }
        }

        /// <summary>
        /// For example, 12 files copied with no failures gives only the first paragraph. When there
        /// are failures, each one is described in its own paragraph after it.
        /// </summary>
        internal static string DescribeProjectCopy(string target, ProjectCopyResult result)
        {
            var text = $"A new project with your latest changes was saved to:\n{target}\n\n{result.CopiedFiles} files copied. Your original project has not been changed.";
            return result.Failures.Count == 0 ? text : text + "\n\nThe project and successfully copied files have been kept. The following files or folders could not be copied completely:\n\n" + string.Join("\n\n", result.Failures.Select(EditorDialogs.ProjectSaveFailureDialog.Describe));
        }
        #endregion
    }
}
