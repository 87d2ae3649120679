/*
 * Keeps internal variables in step with SetValue commands. Start subscribes the single shared
 * instance to the dispatcher under each internal object's id, HandleCommand writes the command's
 * Param into the matching data point as a string, and Stop unsubscribes the same ids; the started
 * flag makes both idempotent.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using TraceLog = Calvavio.Logging.TraceLog;

namespace Calvavio.ErcControl;

public class VariableManager : ICommandSubscriber
{
    private bool _started;
    private static VariableManager? _instance;
    private string[] _variableIds = [];

    private VariableManager()
    {
    }

    public static VariableManager Instance => _instance ??= new VariableManager();

    public string Id => "VariableManager";

    public void Start(ResourceConfiguration resourceConfiguration)
    {
        if (_started)
        {
            return;
        }

        TraceLog.Info("Start VariableManager");
        // The ids are kept so Stop unsubscribes exactly these, even if the configuration changes
        // after Start.
        _variableIds = resourceConfiguration.InternalObjects.Select(o => o.Id).ToArray();

        foreach (var id in _variableIds)
        {
            CommandDispatcher.Instance.Subscribe(id, this);
        }

        _started = true;
    }

    public void Stop()
    {
        if (!_started)
        {
            return;
        }

        try
        {
            TraceLog.Info("Stop VariableManager");

            foreach (var id in _variableIds)
            {
                CommandDispatcher.Instance.Unsubscribe(id, this);
            }

            _variableIds = [];
        }
        finally
        {
            // Reset in finally so a failing Unsubscribe still leaves the manager able to start
            // again.
            _started = false;
        }
    }

    public void HandleCommand(DispatchableCommand command)
    {
        if (command.CommandType != CommandType.SetValue)
        {
            return;
        }

        var dp = DataPointManager.Instance.GetDataPoint(command.ObjectId);
        // GetDataPoint may yield null for an unknown id; the null-conditional then compares null
        // with InternalObject and returns, so only internal objects are written.
        if (dp?.ResourceType != ResourceType.InternalObject)
        {
            return;
        }

        // The Designer's variable test and the logics send Param; its effects and the script's
        // setValue send the value as Value.
        var name = command.ContainsAttribute("Param") ? "Param" : "Value";
        if (command.ContainsAttribute(name))
        {
            var val = command.GetAttribute<object>(name)?.ToString() ?? string.Empty;
            DataPointManager.Instance.SetDataPointValue(command.ObjectId, val);
        }
    }
}
