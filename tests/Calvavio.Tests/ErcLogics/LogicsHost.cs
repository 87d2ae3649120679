/*
 * Runs the real rule engine inside a test. The constructor wires the process-wide
 * DataPointManager, LogicMaster and both dispatchers to this host, which stands in for the core's
 * notifier and for the subscriber of every configured output. Tests drive it with Action, Tick and
 * Input, and each of these waits for the dispatcher thread before returning. Tests then read the
 * outcome from the newest game info, the last status reported for each task and the recorded
 * Commands. Tests in the ErcLogics collection run one at a time, and each one disposes its host,
 * because all of these objects are shared singletons.
 */
using System.Collections.Concurrent;
using Calvavio.CommandInterface.Dtos;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.ErcLogics;
using Calvavio.Tests.ErcControl;
using DtoGameInfo = Calvavio.ErcBasics.Dtos.DtoGameInfo;

namespace Calvavio.Tests.ErcLogics;

/// <summary>LogicMaster, the dispatchers and DataPointManager are process-wide singletons.</summary>
[CollectionDefinition("ErcLogics", DisableParallelization = true)]
public class ErcLogicsCollection;

/// <summary>
/// Joins the logics as the core does: DataPointManager on the resources, LogicMaster.Init and
/// StartLogics while the dispatcher is stopped, then the dispatchers. Records what reaches the
/// notifier and the commands sent to the resources' outputs and the microphone input "Mic".
/// </summary>
internal sealed class LogicsHost : IDisposable, ICommandSubscriber, IEventNotifier
{
    /// <summary>
    /// Holds the output ids plus "Mic". They are kept so that Dispose unsubscribes exactly the ids
    /// subscribed here.
    /// </summary>
    private readonly string[] _commandIds;
    /// <summary>
    /// Keeps every game info in arrival order. Only the newest is read, through Game.
    /// </summary>
    private readonly ConcurrentQueue<DtoGameInfo> _gameInfos = new();
    /// <summary>
    /// Holds the latest status for each task id. A later notification for the same id overwrites
    /// the earlier one.
    /// </summary>
    private readonly ConcurrentDictionary<string, DtoTaskStatus> _tasks = new();
    /// <summary>
    /// Filled from the command dispatcher's thread, so it is a concurrent queue. It is never
    /// cleared, so Sent looks at every command since construction.
    /// </summary>
    public ConcurrentQueue<DispatchableCommand> Commands { get; } = new();

    public LogicsHost(LogicConfiguration logic, ResourceConfiguration? resources = null,
        ProjectType projectType = ProjectType.Full, string? logDirectory = null)
    {
        // With no resources there are no outputs, so only "Mic" is subscribed.
        resources ??= new ResourceConfiguration();
        _commandIds = [.. resources.Outputs.Select(output => output.Id), "Mic"];
        // All subscriptions are in place before any logic or dispatcher is started.
        foreach (var id in _commandIds) CommandDispatcher.Instance.Subscribe(id, this);
        DataPointManager.Instance.Init(this);
        DataPointManager.Instance.Start(resources);
        LogicMaster.Instance.Init(this, DataPointManager.Instance, NullService<IMqttMessageRouter>.Create());
        LogicMaster.Instance.StartLogics(logic, projectType, logDirectory, "Room", false, resources);
        ActionDispatcher.Instance.Start();
        CommandDispatcher.Instance.Start();
    }

    /// <summary>
    /// Throws if no game info has arrived yet, because Last has no element to return from an empty
    /// queue.
    /// </summary>
    public DtoGameInfo Game => _gameInfos.Last();
    /// <summary>
    /// Throws KeyNotFoundException for a task that has not reported any status yet.
    /// </summary>
    public DtoTaskStatus Task(string id) => _tasks[id];

    public bool Sent(string objectId, CommandType type) =>
        Commands.Any(command => command.ObjectId == objectId && command.CommandType == type);

    /// <summary>Enqueues an action and returns once the dispatcher thread has handled it.</summary>
    public void Action(string objectId, ActionType type, params (string Name, object Value)[] attributes)
    {
        var action = new DispatchableAction(objectId, type);
        foreach (var (name, value) in attributes) action.AddAttribute(name, value);
        ActionDispatcher.Instance.EnqueueAction(action);
        // Queues an empty callback behind the action and blocks until the dispatcher has run it.
        Run(() => { });
    }

    /// <summary>The once-per-second system tick the core sends to the game controller.</summary>
    public void Tick() => Action("System", ActionType.System1Sec);

    /// <summary>An input value as a device reports it.</summary>
    public void Input(string id, int value)
    {
        // Sets the value directly on the data point manager, then waits for the dispatcher as
        // Action does, so the reaction can be asserted straight after.
        DataPointManager.Instance.SetDataPointValue(id, value);
        Run(() => { });
    }

    /// <summary>
    /// Fails the test with the given message if the dispatcher has not run the callback within 5000
    /// ms, instead of blocking forever.
    /// </summary>
    public static void Run(Action callback) =>
        Assert.True(ActionDispatcher.Instance.InvokeAsync(callback).Wait(5000), "dispatcher did not answer");

    public void Dispose()
    {
        // Stops in roughly the reverse order of the constructor: actions first, then the logics,
        // commands and data points. The subscriptions are dropped only after that.
        ActionDispatcher.Instance.Stop();
        LogicMaster.Instance.StopLogics();
        CommandDispatcher.Instance.Stop();
        DataPointManager.Instance.Stop();
        foreach (var id in _commandIds) CommandDispatcher.Instance.Unsubscribe(id, this);
    }

    string ICommandSubscriber.Id => "LogicsHost";
    /// <summary>
    /// Called on the dispatcher's thread. The command is only recorded and never carried out.
    /// </summary>
    void ICommandSubscriber.HandleCommand(DispatchableCommand command) => Commands.Enqueue(command);

    void IEventNotifier.NotifyGameInfo(DtoGameInfo gameInfo, string? connectionId) => _gameInfos.Enqueue(gameInfo);
    void IEventNotifier.NotifyTaskState(DtoTaskStatus taskStatus, string? connectionId) => _tasks[taskStatus.Id] = taskStatus;
    /// <summary>
    /// The remaining notifier members do nothing, because these tests read only game infos, task
    /// states and commands.
    /// </summary>
    void IEventNotifier.AquireExternalServices() { }
    void IEventNotifier.NotifyDataPoint(DtoDataPointStatus dataPointStatus, string? connectionId) { }
    void IEventNotifier.NotifyBoxDiscoveryChange(string? connectionId) { }
    void IEventNotifier.NotifyErcStatus(DtoErcCoreStatus coreStatus, string? connectionId) { }
    void IEventNotifier.NotifyUnreadyConditions(DtoUnreadyCondition[] unreadyConditions, string? connectionId) { }
    void IEventNotifier.NotifyConfigFinished() { }
    void IEventNotifier.NotifyGameHostQuickControl(string quickControlId) { }
    void IEventNotifier.SendExternalServiceRequest(DtoRequest dtoRequest, string connectionId) { }
    void IEventNotifier.SendLogicLogMessage(DtoLogicLogMessage dtoLogMessage) { }
    System.Threading.Tasks.Task IEventNotifier.StartAsync() => System.Threading.Tasks.Task.CompletedTask;
    System.Threading.Tasks.Task IEventNotifier.StopAsync() => System.Threading.Tasks.Task.CompletedTask;
}
