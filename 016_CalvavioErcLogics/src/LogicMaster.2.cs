/*
 * Singleton facade that keeps the notifier, data point manager and MQTT router given to Init and
 * starts or stops the logic subsystems in a fixed order. StartLogics first stops any running set;
 * the logger starts first and stops second to last, so log calls from the other managers during
 * their Start and Stop reach a pipeline. The project type chooses between the script, defaults and
 * game managers and the MQTT handler. Both StartLogics and StopLogics throw while the action
 * dispatcher is running.
 */
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl;
using Calvavio.ErcControl.Dispatcher;

namespace Calvavio.ErcLogics;

/// <summary>
/// Facade for interacting with the logic in the ErcControl.
/// </summary>
public class LogicMaster
{
    private IEventNotifier? _eventNotifier;
    private IDataPointManager? _dataPointManager;
    private IMqttMessageRouter? _mqttMessageRouter;

    private ProjectType _projectType;
    public bool LogicsStarted => _logicsStarted;
    public IEventNotifier? EventNotifier => _eventNotifier;
    /// <summary>
    /// Before Init these two properties return null despite their non-nullable types.
    /// </summary>
    public IDataPointManager DataPointManager => _dataPointManager!;
    public IMqttMessageRouter MqttMessageRouter => _mqttMessageRouter!;

    private LogicMaster()
    {
    }

    private static LogicMaster? _instance;

    public static LogicMaster Instance => _instance ??= new LogicMaster();

    private bool _logicsStarted;

    public void Init(IEventNotifier notifier, IDataPointManager dataPointManager, IMqttMessageRouter mqttMessageRouter)
    {
        _eventNotifier = notifier;
        _dataPointManager = dataPointManager;
        _mqttMessageRouter = mqttMessageRouter;
    }

    public void StartLogics(LogicConfiguration logicConfiguration, ProjectType projectType,
        string? logDirectory = null, string? roomName = null, bool production = false)
    {
        _projectType = projectType;
        if (ActionDispatcher.Instance.Running)
            throw new LogicException("Cannot start logics when action dispatcher is enabled");
        // Stopping first lets a repeated StartLogics restart everything with the new
        // configuration.
        StopLogics();

        if (!_logicsStarted)
        {
            _logicsStarted = true;
            LogicLogger.Instance.Start(logDirectory, roomName, production);
            
            CommandSequenceManager.Instance.Start(logicConfiguration);
            LogicComponentManager.Instance.Start(logicConfiguration);
            RfidLibrary.Instance.Start(logicConfiguration);
            if (_projectType == ProjectType.PlaceAndTime)
            {
                ScriptAgentManager.Instance.Start();
                DefaultsManager.Instance.Start(logicConfiguration);
                GameController.Instance.Start(logicConfiguration);
            }
            else
            {
                MqttMessageHandler.Instance.Start();
            }

            // The value store and quick control start for both project types.
            ActualValueStore.Instance.Start();
            QuickControlManager.Instance.Start(logicConfiguration);
        }
    }

    public void StopEffectSequences()
    {
        CommandSequenceManager.Instance.Reset();
    }
    
    public bool HasEffectSequence(string id) => CommandSequenceManager.Instance.HasSequence(id);

    /// <summary>
    /// Does nothing when logics are not started.
    /// </summary>
    public void StopLogics()
    {
        if (ActionDispatcher.Instance.Running)
            throw new LogicException("Cannot stop logics when action dispatcher is enabled");
        
        if (_logicsStarted)
        {
            _logicsStarted = false;
            QuickControlManager.Instance.Stop();
            CommandSequenceManager.Instance.Stop();
            LogicComponentManager.Instance.Stop();
            RfidLibrary.Instance.Stop();
            if (_projectType == ProjectType.PlaceAndTime)
            {
                ScriptAgentManager.Instance.Stop();
                GameController.Instance.Stop();
                DefaultsManager.Instance.Stop();
            }
            else
            {
                MqttMessageHandler.Instance.Stop();
            }

            // The logger is stopped after the managers above but before the value store.
            LogicLogger.Instance.Stop();
            ActualValueStore.Instance.Stop();
        }
    }
}
