using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Exceptions;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.ErcControl.DmxControl;
using Calvavio.ErcControl.ErcBoxes;
using Calvavio.ErcControl.ExternalServices;
using Calvavio.ErcControl.Lighting;
using Calvavio.ErcControl.PhilipsHue;
using Calvavio.ErcControl.Services;
using Calvavio.ErcCoreServer.Dtos;
using Calvavio.ErcCoreServer.NodeRed;
using Calvavio.ErcCoreServer.Types;
using Calvavio.ErcLogics;
using Calvavio.ErcPrimitives.Types;
using Calvavio.ExternalUdpInterface;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace Calvavio.ErcCoreServer.Services;

/// <summary>
/// The core host behind the controllers and the hub. It keeps the room's resource and logic
/// configuration: the one uploaded for a test (folder "Test") and the released one (folder
/// "Released"), both under &lt;StorageBasePath&gt;/WorkFiles. StartModules creates and starts a
/// control module for every configured device with the data point, variable, game info and DMX
/// group services; StartLogics loads the logics and starts the action dispatcher. The mode it
/// reports goes DesignerOrNone (nothing started) → Configured (modules) → Active (logics).
/// Requests are serialized by one lock; calls into the running logics go through the action
/// dispatcher's thread.
/// </summary>
public class ErcCoreService : IControlEventService
{
    private const string ResourceFileName = "ResourceConfiguration.xml";
    private const string LogicFileName = "LogicConfiguration.xml";

    private readonly IServiceProvider _serviceProvider;
    private Timer? _systemTimer;
    private int _systemTicks;
    private readonly IConfiguration _configuration;
    private readonly IEventNotifier _eventNotifier;
    private readonly IExternalServiceWebHub _externalServiceWebHub;
    private readonly IMqttMessageRouter _mqttMessageRouter;
    private readonly MqttService _mqttService;
    private readonly ControlModuleFactory _controlModuleFactory;
    private readonly UdpBoxManager _udpBoxManager;
    private readonly HueBridgeManager _hueBridgeManager;
    private readonly GameInfoService _gameInfoService;
    private readonly DmxGroupManager _dmxGroupManager;
    private readonly DmxSceneControllerService _dmxSceneControllerService;
    private readonly LightPatternLibrary _lightPatternLibrary;
    private readonly Lock _sync = new();
    private readonly List<ControlModule> _modules = [];
    /// <summary>The lights and Hue bridges that the shown light hint's scenes hold.</summary>
    private string[] _hintLights = [];
    private HueBridgeDevice[] _hintBridges = [];
    private int _hintVersion;
    private ErcConnectorResponder? _discoveryResponder;

    public ErcCoreService(IServiceProvider serviceProvider, IConfiguration configuration, IEventNotifier eventNotifier,
        IExternalServiceWebHub externalServiceWebHub, IMqttMessageRouter mqttMessageRouter, MqttService mqttService,
        ControlModuleFactory controlModuleFactory, UdpBoxManager udpBoxManager, HueBridgeManager hueBridgeManager,
        GameInfoService gameInfoService, DmxGroupManager dmxGroupManager, DmxSceneControllerService dmxSceneControllerService,
        LightPatternLibrary lightPatternLibrary)
    {
        _serviceProvider = serviceProvider;
        _configuration = configuration;
        _eventNotifier = eventNotifier;
        _externalServiceWebHub = externalServiceWebHub;
        _mqttMessageRouter = mqttMessageRouter;
        _mqttService = mqttService;
        _controlModuleFactory = controlModuleFactory;
        _udpBoxManager = udpBoxManager;
        _hueBridgeManager = hueBridgeManager;
        _gameInfoService = gameInfoService;
        _dmxGroupManager = dmxGroupManager;
        _dmxSceneControllerService = dmxSceneControllerService;
        _lightPatternLibrary = lightPatternLibrary;
        _udpBoxManager.BoxDiscovered += HandleDiscoveredDevice;

        LogicLogDirectory = configuration["LogicLog:Directory"] is { Length: > 0 } logDirectory
            ? logDirectory
            : Path.Combine(BasicInfo.StorageBasePath, BasicInfo.LoggingDir, "Logic");

        DataPointManager.Instance.Init(eventNotifier);
        LogicMaster.Instance.Init(eventNotifier, DataPointManager.Instance, mqttMessageRouter,
            applyRoomLightOverride: ApplyRoomLightOverride,
            applyAudioMuteOverride: externalServiceWebHub.SetAudioMuteOverride,
            applyRoomSceneOverride: ApplyRoomSceneOverride);
    }

    #region State

    public ErcMode ErcMode { get; private set; } = ErcMode.DesignerOrNone;

    /// <summary>The configuration the modules run (or will run) with.</summary>
    public ResourceConfiguration ResourceConfiguration { get; private set; }

    public LogicConfiguration LogicConfiguration { get; private set; }

    public bool UsingReleasedConfig { get; private set; }

    public string? ConfigurationLoadError { get; private set; }

    /// <summary>Root of the logic log files (also the root of the LogicLogFileStore).</summary>
    public string LogicLogDirectory { get; }

    public static string Version => typeof(ErcCoreService).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    public static string ConfigDirectory(bool released) =>
        Path.Combine(BasicInfo.StorageBasePath, BasicInfo.WorkFilesDir, released ? "Released" : "Test");

    public DtoErcCoreStatus GetStatus() => new()
    {
        Version = Version,
        ErcMode = ErcMode,
        UsingReleasedConfig = UsingReleasedConfig,
        RoomName = ResourceConfiguration?.RoomName,
        ConfigurationLoadError = ConfigurationLoadError
    };

    public DtoClientCompatibility GetClientCompatibility(string applicationType, string clientVersion)
    {
        Enum.TryParse<ApplicationType>(applicationType, out var type);
        string minimum = _configuration["VersionInfo:MinClientVersion"] ?? "0.0.0.0";
        bool compatible = System.Version.TryParse(clientVersion, out var client) && client >= System.Version.Parse(minimum);
        return new DtoClientCompatibility
        {
            ServerVersion = Version,
            ClientVersion = clientVersion,
            ApplicationType = type,
            IsCompatible = compatible,
            MinimumClientVersion = minimum,
            DmxSchemaVersion = DmxConfigurationMigration.CurrentVersion,
            Message = compatible ? "Compatible." : $"This Calvavio server needs client version {minimum} or newer. Please upgrade the client."
        };
    }

    #endregion

    #region Host start and stop

    /// <summary>
    /// Runs once the web server listens: the box discovery, the Hue bridges, the answer to the
    /// Designer's server discovery, and the released configuration when one is saved.
    /// </summary>
    public void Start(int webPort)
    {
        _eventNotifier.StartAsync();
        _udpBoxManager.Start();
        // The bridges known from the last discovery; InitAsync is not run at start because its
        // fallback browses mDNS on the network.
        _hueBridgeManager.ReadBridgeCacheFile();
        _hueBridgeManager.Start();
        _discoveryResponder = new ErcConnectorResponder(webPort, _configuration.GetValue("Discovery:Port", 50101), _configuration["Discovery:ComputerName"]);
        _discoveryResponder.Start();
        Log.Information("ERC core started. Version {Version}, web port {Port}, discovery port {DiscoveryPort}", Version, webPort, _discoveryResponder.LocalPort);

        if (File.Exists(Path.Combine(ConfigDirectory(true), ResourceFileName)))
        {
            try
            {
                LoadAndStartSavedConfiguration();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "The saved configuration could not be started.");
            }
        }
    }

    public void Shutdown()
    {
        try
        {
            StopModules();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Exception stopping the modules at shutdown.");
        }
        _discoveryResponder?.Dispose();
        _hueBridgeManager.Stop();
        _udpBoxManager.Stop();
        _eventNotifier.StopAsync();
    }

    #endregion

    #region Configuration

    public void SetResourceConfig(string resourceConfiguration)
    {
        var configuration = ParseResourceConfiguration(resourceConfiguration);
        lock (_sync)
        {
            SaveConfiguration(false, resourceConfiguration, null);
            ResourceConfiguration = configuration;
            UsingReleasedConfig = false;
            ConfigurationLoadError = null;
        }
    }

    /// <summary>
    /// Stores the logic configuration. While the logics run, only effect sequence commands may
    /// differ from the loaded one; those are applied live (EffectSequenceUpdate).
    /// </summary>
    public async Task SetLogicConfigAsync(string logicConfiguration)
    {
        var configuration = ParseLogicConfiguration(logicConfiguration);
        EffectSequenceUpdate? update = null;
        lock (_sync)
        {
            if (ErcMode == ErcMode.Active)
            {
                try
                {
                    update = new EffectSequenceUpdate(LogicConfiguration, configuration);
                }
                catch (InvalidOperationException ex)
                {
                    throw new ServiceException(ServiceResult.BadRequest, ex.Message, ex);
                }
            }
        }
        if (update != null)
        {
            await ActionDispatcher.Instance.InvokeAsync(update.Apply);
        }
        lock (_sync)
        {
            SaveConfiguration(false, null, logicConfiguration);
            LogicConfiguration = configuration;
        }
    }

    /// <summary>Saves both configurations as the released project (started by LoadAndStartSavedConfiguration).</summary>
    public void ApplyDefaultConfig(DtoConfiguration configuration)
    {
        if (configuration?.ResourceConfiguration == null || configuration.LogicConfiguration == null)
        {
            throw new ServiceException(ServiceResult.BadRequest, "A resource and a logic configuration are required.");
        }
        ParseResourceConfiguration(configuration.ResourceConfiguration);
        ParseLogicConfiguration(configuration.LogicConfiguration);
        lock (_sync)
        {
            SaveConfiguration(true, configuration.ResourceConfiguration, configuration.LogicConfiguration);
        }
    }

    /// <summary>The logic configuration the logics run (the Game Host loads it), as XML.</summary>
    public string GetLogicConfig()
    {
        RequireLogics();
        using var stream = new MemoryStream();
        LogicConfiguration.Serialize(stream);
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Stops what runs, loads the released project and starts its modules and logics.</summary>
    public void LoadAndStartSavedConfiguration()
    {
        lock (_sync)
        {
            StopModules();
            try
            {
                var directory = ConfigDirectory(true);
                ResourceConfiguration = ParseResourceConfiguration(ReadConfigurationFile(Path.Combine(directory, ResourceFileName)));
                LogicConfiguration = ParseLogicConfiguration(ReadConfigurationFile(Path.Combine(directory, LogicFileName)));
                UsingReleasedConfig = true;
                ConfigurationLoadError = null;
                StartModules();
                StartLogics();
            }
            catch (Exception ex)
            {
                ConfigurationLoadError = ex.Message;
                NotifyStatus();
                if (ex is ServiceException)
                    throw;
                throw new ServiceException(ServiceResult.InternalError, ex.Message, ex);
            }
        }
    }

    private static string ReadConfigurationFile(string path)
    {
        if (!File.Exists(path))
        {
            throw new ServiceException(ServiceResult.NotFound, $"No saved configuration found: {Path.GetFileName(path)}");
        }
        return File.ReadAllText(path);
    }

    private static void SaveConfiguration(bool released, string? resourceConfiguration, string? logicConfiguration)
    {
        var directory = ConfigDirectory(released);
        try
        {
            Directory.CreateDirectory(directory);
            if (resourceConfiguration != null)
                File.WriteAllText(Path.Combine(directory, ResourceFileName), resourceConfiguration);
            if (logicConfiguration != null)
                File.WriteAllText(Path.Combine(directory, LogicFileName), logicConfiguration);
        }
        catch (Exception ex)
        {
            throw new ServiceException(ServiceResult.InternalError, "The configuration could not be saved: " + ex.Message, ex);
        }
    }

    private static ResourceConfiguration ParseResourceConfiguration(string xml)
    {
        try
        {
            using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml ?? ""));
            return ResourceConfiguration.Deserialize(stream)
                ?? throw new XmlDeserializeException("The resource configuration is empty.");
        }
        catch (Exception ex) when (ex is XmlDeserializeException or InvalidDataException)
        {
            throw new ServiceException(ServiceResult.BadRequest, ex.Message, ex);
        }
    }

    private static LogicConfiguration ParseLogicConfiguration(string xml)
    {
        try
        {
            using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml ?? ""));
            return LogicConfiguration.Deserialize(stream)
                ?? throw new XmlDeserializeException("The logic configuration is empty.");
        }
        catch (XmlDeserializeException ex)
        {
            throw new ServiceException(ServiceResult.BadRequest, ex.Message, ex);
        }
    }

    #endregion

    #region Modules

    public void StartModules()
    {
        lock (_sync)
        {
            if (ResourceConfiguration == null)
            {
                throw new ServiceException(ServiceResult.BadRequest, "No resource configuration is loaded.");
            }
            StopModules();

            var rc = ResourceConfiguration;
            try
            {
                DataPointManager.Instance.Start(rc);
                VariableManager.Instance.Start(rc);
                CommandDispatcher.Instance.Start();
                _gameInfoService.Start(UsingReleasedConfig);
                _dmxGroupManager.Start(rc);
                _lightPatternLibrary.PatternDirectory = FileService.CategoryDirectory(FileCategory.LightEffect, UsingReleasedConfig);
                _dmxSceneControllerService.Start(rc);
                foreach (var device in rc.Devices)
                {
                    var module = _controlModuleFactory.Create(device);
                    _modules.Add(module);
                    module.Start(rc);
                }
                if (rc.ProjectType is ProjectType.Mqtt or ProjectType.MqttSbusOnly)
                {
                    _mqttService.Start(rc);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception starting the modules.");
                StopModules();
                throw new ServiceException(ex is ArgumentException ? ServiceResult.BadRequest : ServiceResult.InternalError, ex.Message, ex);
            }
            ErcMode = ErcMode.Configured;
            Log.Information("Modules started. Room: {RoomName}, devices: {Count}", rc.RoomName, _modules.Count);
            NotifyStatus();
            _eventNotifier.NotifyConfigFinished();
        }
    }

    /// <summary>A box found after the modules started gets its driver from the module that names it.</summary>
    public void HandleDiscoveredDevice(string hardwareId)
    {
        lock (_sync)
        {
            foreach (var module in _modules)
            {
                module.HandleDiscoveredDevice(hardwareId);
            }
        }
    }

    /// <summary>Stops the logics (when loaded) and every module; the mode returns to DesignerOrNone.</summary>
    public void StopModules()
    {
        lock (_sync)
        {
            StopLogics();
            if (ErcMode == ErcMode.DesignerOrNone && _modules.Count == 0)
            {
                return;
            }
            foreach (var module in _modules)
            {
                try
                {
                    module.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Exception stopping module {ModuleId}", module.Id);
                }
            }
            _modules.Clear();
            (_hintLights, _hintBridges) = ([], []);
            _mqttService.Stop();
            _dmxSceneControllerService.Stop();
            _dmxGroupManager.Stop();
            _gameInfoService.Stop();
            CommandDispatcher.Instance.Stop();
            VariableManager.Instance.Stop();
            DataPointManager.Instance.Stop();
            ErcMode = ErcMode.DesignerOrNone;
            Log.Information("Modules stopped.");
            NotifyStatus();
        }
    }

    #endregion

    #region Logics

    public void StartLogics()
    {
        lock (_sync)
        {
            if (ErcMode == ErcMode.DesignerOrNone)
            {
                throw new ServiceException(ServiceResult.BadRequest, "The modules are not started.");
            }
            if (LogicConfiguration == null)
            {
                throw new ServiceException(ServiceResult.BadRequest, "No logic configuration is loaded.");
            }
            StopLogics();

            var rc = ResourceConfiguration;
            try
            {
                LogicMaster.Instance.StartLogics(LogicConfiguration, rc.ProjectType, LogicLogDirectory, rc.RoomName, UsingReleasedConfig, rc);
                foreach (var module in _modules)
                {
                    module.LoadLogicSetup(LogicConfiguration);
                }
                _externalServiceWebHub.ConfigureAudioMuteDevices(rc.Devices.Where(d => d.Type == DeviceType.CalvavioAudioBox).Select(d => d.Id));
                _externalServiceWebHub.ConfigureAudioMuteExceptions(rc, LogicConfiguration.EmergencyOutputs);
                ActionDispatcher.Instance.Start();
                _systemTimer = new Timer(_ => SystemTick(), null, 100, 100);
                DataPointManager.Instance.DispatchAll();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception starting the logics.");
                StopLogics();
                throw new ServiceException(ServiceResult.InternalError, ex.Message, ex);
            }
            ErcMode = ErcMode.Active;
            Log.Information("Logics started. Room: {RoomName}, released: {Released}", rc.RoomName, UsingReleasedConfig);
            NotifyStatus();
        }
    }

    public void StopLogics()
    {
        lock (_sync)
        {
            if (ErcMode != ErcMode.Active && !ActionDispatcher.Instance.Running && !LogicMaster.Instance.LogicsStarted)
            {
                return;
            }
            _systemTimer?.Dispose();
            _systemTimer = null;
            ActionDispatcher.Instance.Stop();
            LogicMaster.Instance.StopLogics();
            foreach (var module in _modules)
            {
                module.ClearLogicSetup();
            }
            ErcMode = _modules.Count > 0 || ErcMode == ErcMode.Active ? ErcMode.Configured : ErcMode;
            Log.Information("Logics stopped.");
            NotifyStatus();
        }
    }

    /// <summary>
    /// The logics' clock: "System" sends Timer100ms and Tick every 100 ms and System1Sec every
    /// second while the logics run.
    /// </summary>
    private void SystemTick()
    {
        ActionDispatcher.Instance.EnqueueAction(new DispatchableAction("System", ActionType.Timer100ms));
        ActionDispatcher.Instance.EnqueueAction(new DispatchableAction("System", ActionType.Tick));
        if (Interlocked.Increment(ref _systemTicks) % 10 == 0)
            ActionDispatcher.Instance.EnqueueAction(new DispatchableAction("System", ActionType.System1Sec));
    }

    private void RequireLogics()
    {
        if (ErcMode != ErcMode.Active)
        {
            throw new ServiceException(ServiceResult.BadRequest, "The logics are not loaded.");
        }
    }

    #endregion

    #region Game and tests

    /// <summary>
    /// Starts the game; while an emergency override is on, only with its id confirmed, else the
    /// result lists the active overrides.
    /// </summary>
    public async Task<DtoStartGameResult> StartGameAsync(string[]? confirmedOverrideIds = null)
    {
        RequireLogics();
        DtoStartGameResult result = null!;
        await ActionDispatcher.Instance.InvokeAsync(() => result = GameController.RequestGameStart(confirmedOverrideIds ?? [], false));
        return result;
    }

    public void StopGame()
    {
        RequireLogics();
        EnqueueAction("GameController", ActionType.ResetGame, null);
    }

    /// <summary>Plays an effect sequence by id, repeated repeatCount times every repeatInterval seconds.</summary>
    public void TestCommandSequence(string id, int repeatCount, double repeatInterval)
    {
        RequireLogics();
        if (!LogicMaster.Instance.HasEffectSequence(id))
        {
            throw new ServiceException(ServiceResult.NotFound, $"Effect sequence '{id}' not found.");
        }
        var action = new DispatchableAction(id, ActionType.CmdsEffectSequenceStart) { IsOperatorRequest = true };
        action.AddAttribute("RepeatCount", repeatCount);
        action.AddAttribute("Duration", TimeSpan.FromSeconds(repeatInterval));
        ActionDispatcher.Instance.EnqueueAction(action);
    }

    public async Task StopTestsAsync()
    {
        if (ErcMode == ErcMode.Active)
        {
            await ActionDispatcher.Instance.InvokeAsync(LogicMaster.Instance.StopEffectSequences);
        }
    }

    /// <summary>
    /// Shows a hint on every hint viewer of the room's external service devices and applies its light
    /// scenes until the room's hint duration has passed or the next hint replaces them.
    /// </summary>
    public void ShowHint(DtoHint dtoHint)
    {
        if (dtoHint == null)
        {
            throw new ServiceException(ServiceResult.BadRequest, "A hint is required.");
        }
        var hint = new Hint
        {
            Text = dtoHint.Text,
            AudioFile = dtoHint.AudioFile,
            ImageFile = dtoHint.ImageFile,
            VideoFile = dtoHint.VideoFile,
            VolumePercentage = LogicConfiguration?.HintVolumePercentage ?? 100
        };
        lock (_sync)
        {
            foreach (var device in _modules.OfType<ExternalServiceDevice>())
            {
                device.SendHint(hint);
            }
            ApplyHintScenes(dtoHint.LightScenes ?? []);
            int version = ++_hintVersion;
            _ = Task.Delay(LogicConfiguration?.HintDuration ?? TimeSpan.FromSeconds(10)).ContinueWith(_ =>
            {
                lock (_sync)
                {
                    if (version == _hintVersion)
                        ApplyHintScenes([]);
                }
            });
        }
    }

    /// <summary>
    /// Sets the hint overrides of the scenes: a DMX scene controller's scene on the DMX lights it holds,
    /// a Hue scene on the bridge of its controller. What the previous hint's scenes held and these do
    /// not is released.
    /// </summary>
    private void ApplyHintScenes(CfgHintScene[] scenes)
    {
        var lights = new Dictionary<string, LightingOverrideValue>(StringComparer.OrdinalIgnoreCase);
        var bridges = new Dictionary<HueBridgeDevice, Guid>();
        foreach (var scene in scenes)
        {
            if (_dmxSceneControllerService.TryGetHintScene(scene.ControllerId, scene.SceneId, out var targets, out var error))
            {
                foreach (var (objectId, value) in targets)
                    lights[objectId] = value;
            }
            else if (SceneControllerBridge(scene.ControllerId) is { } bridge)
            {
                bridges[bridge] = scene.SceneId;
            }
            else
            {
                Log.Warning("Hint scene {SceneId} of {ControllerId} not applied: {Error}", scene.SceneId, scene.ControllerId, error);
            }
        }
        var outputs = _modules.OfType<DmxDevice>().ToArray();
        foreach (var objectId in _hintLights.Where(id => !lights.ContainsKey(id)))
        {
            foreach (var output in outputs.Where(o => o.HasOverrideTarget(objectId)))
                output.SetLightingOverride([objectId], LightingOverrideSource.Hint, null!, TimeSpan.Zero);
        }
        foreach (var bridge in _hintBridges.Where(b => !bridges.ContainsKey(b)))
            bridge.SetHintSceneOverride(null);
        foreach (var (objectId, value) in lights)
        {
            foreach (var output in outputs.Where(o => o.HasOverrideTarget(objectId)))
                output.SetLightingOverride([objectId], LightingOverrideSource.Hint, value, TimeSpan.Zero);
        }
        foreach (var (bridge, sceneId) in bridges)
            bridge.SetHintSceneOverride(sceneId);
        (_hintLights, _hintBridges) = ([.. lights.Keys], [.. bridges.Keys]);
    }

    /// <summary>A work or demo light preset's value for a light (null clears it) on the modules that hold it.</summary>
    private void ApplyRoomLightOverride(string objectId, LightingOverrideValue? value)
    {
        foreach (var output in _modules.OfType<ILightingOverrideOutput>().Where(o => o.HasOverrideTarget(objectId)))
            output.SetLightingOverride([objectId], LightingOverrideSource.RoomPreset, value!, TimeSpan.Zero);
    }

    /// <summary>A work or demo light preset's Hue scene (null clears it) on the bridge of its scene controller.</summary>
    private void ApplyRoomSceneOverride(string objectId, Guid? sceneId)
    {
        if (SceneControllerBridge(objectId) is { } bridge)
            bridge.SetRoomSceneOverride(objectId, sceneId);
    }

    /// <summary>The Hue bridge module of a scene controller (the device its external object is on).</summary>
    private HueBridgeDevice? SceneControllerBridge(string controllerId) =>
        ResourceConfiguration?.ExternalObjects.FirstOrDefault(o => o.Id == controllerId)?.DeviceId is { } deviceId
            ? _modules.OfType<HueBridgeDevice>().FirstOrDefault(m => m.Id == deviceId)
            : null;

    #endregion

    #region Hub requests

    public void EnqueueAction(string objectId, ActionType actionType, DtoTypedAttribute[]? attributes, string? connectionId = null)
    {
        if (!ActionDispatcher.Instance.Running)
        {
            Log.Warning("Action {ActionType} for {ObjectId} ignored: the logics are not loaded.", actionType, objectId);
            return;
        }
        var action = new DispatchableAction(objectId, actionType) { IsOperatorRequest = true, Source = "Operator" };
        AddAttributes(action, attributes);
        if (connectionId != null)
        {
            action.AddAttribute(BuiltInAttributeKeys.ConnectionId, connectionId);
        }
        ActionDispatcher.Instance.EnqueueAction(action);
    }

    public void InvokeCommand(string objectId, CommandType commandType, DtoTypedAttribute[]? attributes)
    {
        var command = new DispatchableCommand(objectId, commandType) { IsOperatorRequest = true, Source = "Operator" };
        AddAttributes(command, attributes);
        CommandDispatcher.Instance.DispatchCommand(command);
    }

    public void RequestGameInfo(string connectionId) =>
        EnqueueAction("GameController", ActionType.RequestAllStatus, null, connectionId);

    public void RequestTaskStatus(string connectionId) =>
        EnqueueAction("VisualTaskManager", ActionType.RequestTaskState, null, connectionId);

    public void RequestDataPoints(string connectionId)
    {
        var command = new DispatchableCommand(DataPointManager.Instance.Id, CommandType.cRequestAllValues);
        command.AddAttribute(BuiltInAttributeKeys.ConnectionId, connectionId);
        CommandDispatcher.Instance.DispatchCommand(command);
    }

    public Task SetMicrophoneAsync(string owner, string? pressId, string? destinationId, bool open) =>
        ActionDispatcher.Instance.Running
            ? ActionDispatcher.Instance.InvokeAsync(() => GameController.SetMicrophone(owner, pressId, destinationId, open))
            : Task.CompletedTask;

    public void DisconnectMicrophone(string owner)
    {
        if (ActionDispatcher.Instance.Running)
        {
            _ = ActionDispatcher.Instance.InvokeAsync(() => GameController.DisconnectMicrophone(owner));
        }
    }

    private static void AddAttributes(Dispatchable dispatchable, DtoTypedAttribute[]? attributes)
    {
        foreach (var attribute in attributes ?? [])
        {
            dispatchable.AddAttribute(attribute.Name, attribute.Value.ToObject(attribute.DataType));
        }
    }

    private void NotifyStatus() => _eventNotifier.NotifyErcStatus(GetStatus());

    #endregion

    /// <summary>The running module with the given numeric id (external service web clients).</summary>
    public ControlModule? GetModule(int numericId)
    {
        lock (_sync)
        {
            return _modules.FirstOrDefault(m => m.NumericId == numericId);
        }
    }

    #region DMX diagnostics

    public DmxDiagnosticStatus StartDmxDiagnostic(string deviceId, DmxDiagnosticPattern pattern, int durationSeconds)
    {
        var device = GetDmxDevice(deviceId);
        try
        {
            return device.StartDmxDiagnostic(pattern, durationSeconds);
        }
        catch (ArgumentException ex)
        {
            throw new ServiceException(ServiceResult.BadRequest, ex.Message, ex);
        }
    }

    public DmxDiagnosticStatus StopDmxDiagnostic(string deviceId) => GetDmxDevice(deviceId).StopDmxDiagnostic();

    public DmxDiagnosticStatus GetDmxDiagnosticStatus(string deviceId) => GetDmxDevice(deviceId).GetDmxDiagnosticStatus();

    private DmxDevice GetDmxDevice(string deviceId)
    {
        lock (_sync)
        {
            return _modules.OfType<DmxDevice>().FirstOrDefault(m => m.Id == deviceId)
                ?? throw new ServiceException(ServiceResult.NotFound, $"No running DMX device '{deviceId}'.");
        }
    }

    #endregion
}
