/*
 * Holds every script agent, initializes the agents on Start, and passes time and events to those
 * whose task is Active. Elapsed time is measured from one shared time base. The manager subscribes
 * to the dispatcher's System object and calls OnTimeTick on each Tick. Agents added before Start
 * are initialized there; Stop unsubscribes, disposes and drops them all.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.Logging;

namespace Calvavio.ErcLogics;

internal class ScriptAgentManager : IActionSubscriber
{
    /// <summary>
    /// Object ids, besides System, that Stop unsubscribes from before clearing the list.
    /// </summary>
    private readonly List<string> _inputObjectIds = [];

    private readonly List<ScriptAgent> _scriptAgents = [];

    private bool _started;

    private DateTime _timeBase;

    public SubscriberPriority Priority => SubscriberPriority.TimedCommands;
    public string Id => "ScriptAgentManager";

    private static ScriptAgentManager? _instance;
    internal static ScriptAgentManager Instance { get { 
            if (_instance == null)
            {
                _instance = new ScriptAgentManager();
            }
            return _instance; 
        } }
    internal void Start()
    {
        // Repeated Start calls do nothing until Stop clears _started.
        if (!_started)
        {
            TraceLog.Info("Start ScriptAgentManager");
            _timeBase = DateTime.UtcNow;
            ActionDispatcher.Instance.Subscribe("System", this);
            foreach (ScriptAgent scriptAgent in _scriptAgents)
            {
                scriptAgent.Init();
            }

            _started = true;
        }
    }

    internal void Stop()
    {
        if (!_started)
        {
            return;
        }

        try
        {
            TraceLog.Info("Stop ScriptAgentManager");
            foreach (string inputObjectId in _inputObjectIds)
            {
                ActionDispatcher.Instance.Unsubscribe(inputObjectId, this);
            }

            ActionDispatcher.Instance.Unsubscribe("System", this);
            _inputObjectIds.Clear();
            foreach (ScriptAgent scriptAgent in _scriptAgents)
            {
                scriptAgent.Dispose();
            }

            _scriptAgents.Clear();
        }
        finally
        {
            // In finally, so a throwing unsubscribe or dispose still allows a later Start.
            _started = false;
        }
    }

    internal void AddAgent(ScriptAgent agent)
    {
        _scriptAgents.Add(agent);
    }

    public void HandleAction(DispatchableAction action)
    {
        if (action.ObjectId == "System" && action.ActionType == ActionType.Tick)
        {
            // Elapsed milliseconds since _timeBase, e.g. 2.5 s after Start or ResetGame gives
            // 2500; the int cast drops fractions.
            int ms = (int)(DateTime.UtcNow - _timeBase).TotalMilliseconds;
            foreach (ScriptAgent item in _scriptAgents.Where(ag => ag.Task.TaskState == TaskState.Active))
            {
                item.OnTimeTick(ms);
            }
        }
    }

    public void OnEvent(string objectId, object value)
    {
        foreach (ScriptAgent item in _scriptAgents.Where(ag => ag.Task.TaskState == TaskState.Active))
        {
            // Computed per agent, so agents later in the loop can receive a slightly larger value.
            var ms = (int)(DateTime.UtcNow - _timeBase).TotalMilliseconds;
            item.OnEvent(objectId, value, ms);
        }
    }

    internal void ResetGame()
    {
        // Restarts from zero the ms values that scripts receive in ticks and events.
        _timeBase = DateTime.UtcNow;
    }
}
