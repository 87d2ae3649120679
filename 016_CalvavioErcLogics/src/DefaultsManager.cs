/*
 * Builds two command lists, one for a game reset and one for a game start, from the logic
 * configuration's reset and start defaults, from the defaults of switch, lock and lamp components,
 * and, for reset only, from internal-object data points. Start fills the lists once; ResetGame and
 * StartGame each run a copy of their list as one CommandSequence. Stop empties both lists and lets
 * a later Start rebuild them, so ResetGame and StartGame do nothing until Start has run. One
 * shared instance is created on first access of Instance.
 */
namespace Calvavio.ErcLogics;
//
// DefaultsManager.cs
//
using System.Collections.Generic;
using System.Linq;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl;

/// <summary>
/// Manages default reset and start commands.
/// Collects them from the logic configuration, switches, locks, lamps and variables.
/// </summary>
internal class DefaultsManager
{
    #region Variables
    /// <summary>
    /// Commands are run in the order they are added: configured defaults first, then switches and
    /// locks, then lamps, then variable resets. Duplicate object IDs are not filtered.
    /// </summary>
    private readonly List<CommandDefinition> _defaultResetCommands = [];
    private readonly List<CommandDefinition> _defaultStartCommands = [];
    /// <summary>
    /// Keeps repeated Start calls from appending the same commands a second time; Stop clears it.
    /// </summary>
    private bool _started;

    private static DefaultsManager _instance;
    #endregion

    #region Constructor
    private DefaultsManager()
    { }
    #endregion

    #region Properties
    /// <summary>
    /// Singleton instance.
    /// </summary>
    public static DefaultsManager Instance
    {
        get
        {
            // The instance is created lazily on first access, so nothing is built until a caller
            // asks for it.
            if (_instance == null)
            {
                _instance = new DefaultsManager();
            }
            return _instance;
        }
    }
    #endregion

    #region Methods

    /// <summary>
    /// Initialize the default values.
    /// This method is called after the configurations has been loaded...
    /// </summary>
    /// <param name="logicConfiguration">The loaded logic configuration.</param>
    internal void Start(LogicConfiguration logicConfiguration)
    {
        // Start only
        // - at the first time
        if (!_started)
        {
            Calvavio.Logging.TraceLog.Info($"Start DefaultsManager");

            //
            // Configure the default commands
            //
            foreach (CfgCommand cfgCommand in logicConfiguration.ResetDefaults.Commands)
            {
                // Configured commands keep their configuration order and come before any
                // component-derived commands.
                _defaultResetCommands.Add(CommandDefinition.CreateFromConfig(cfgCommand));
            }
            foreach (CfgCommand cfgCommand in logicConfiguration.StartDefaults.Commands)
            {
                _defaultStartCommands.Add(CommandDefinition.CreateFromConfig(cfgCommand));
            }

            // Setting Switches and Locks (on for a lock is locked)
            foreach (CfgLogicComponent lc in logicConfiguration.LogicComponents.Where(lc => lc.PresentationType is PresentationType.Switch or PresentationType.Lock))
            {
                // IsUnchanged adds no command; any other value is mapped by DefaultCommand, e.g. a
                // lock with IsOff becomes UnlockOperation.
                if (lc.ResetDefault != SwitchDefaultType.IsUnchanged)
                {
                    _defaultResetCommands.Add (new CommandDefinition()
                    {
                        CommandType= DefaultCommand(lc.PresentationType, lc.ResetDefault),
                        ObjectId = lc.Id
                    });
                }
                // The start default is checked on its own, so a component can have a start
                // command, a reset command, both or neither.
                if (lc.StartDefault != SwitchDefaultType.IsUnchanged)
                {
                    _defaultStartCommands.Add(new CommandDefinition()
                    {
                        CommandType = DefaultCommand(lc.PresentationType, lc.StartDefault),
                        ObjectId = lc.Id
                    });
                }
            }

            // Setting Lamps
            foreach (CfgLogicComponent lc in logicConfiguration.LogicComponents.Where(lc => lc.PresentationType == PresentationType.Light))
            {
                // For lamps, IsOff gives SwitchOffOperation and any other value that is not
                // IsUnchanged gives SwitchOnOperation.
                if (lc.ResetDefault != SwitchDefaultType.IsUnchanged)
                {
                    _defaultResetCommands.Add(new CommandDefinition()
                    {
                        CommandType = ((lc.ResetDefault == SwitchDefaultType.IsOff) ? CommandType.SwitchOffOperation : CommandType.SwitchOnOperation),
                        ObjectId = lc.Id
                    });
                }
                if (lc.StartDefault != SwitchDefaultType.IsUnchanged)
                {
                    _defaultStartCommands.Add(new CommandDefinition()
                    {
                        CommandType = ((lc.StartDefault == SwitchDefaultType.IsOff) ? CommandType.SwitchOffOperation : CommandType.SwitchOnOperation),
                        ObjectId = lc.Id
                    });
                }
            }

            //
            // Set variables to their initial values 
            //
            foreach (string dataPointId in LogicMaster.Instance.DataPointManager.GetWatchableDataPointIds())
            {
                // Null when the ID does not resolve to a data point; such IDs are skipped.
                DataPoint? dataPoint = LogicMaster.Instance.DataPointManager.GetDataPoint(dataPointId);
                // Only internal objects get a reset command, and only in the reset list; each is
                // set to an empty string through the "Param" attribute.
                if (dataPoint is not null && dataPoint?.ResourceType == ResourceType.InternalObject)
                {
                    _defaultResetCommands.Add(new CommandDefinition()
                    {
                        CommandType = CommandType.SetValue,
                        ObjectId = dataPoint.Value.Id,
                        Attributes = new Dictionary<string, object>() { { "Param", string.Empty } }
                    });
                }
            }

            // Set only after every list has been filled.
            _started = true;
        }
    }

    /// <summary>
    /// Stops the default manager.
    /// </summary>
    internal void Stop()
    {
        if (_started)
        {
            // The finally block clears _started even if logging or clearing throws, so the next
            // Start rebuilds the lists.
            try
            {
                Calvavio.Logging.TraceLog.Info($"Stop DefaultsManager");
                _defaultResetCommands.Clear();
                _defaultStartCommands.Clear();
            }
            finally
            {
                _started = false;
            }
        }
    }

    /// <summary>
    /// Execute reset commands, when a reset command has been received.
    /// </summary>
    public void ResetGame()
    {
        // With an empty list no sequence is created or started.
        if (_defaultResetCommands.Any())
        {
            // The spread copies the list into a new array, so a later Stop clearing the list does
            // not empty the running sequence.
            CommandSequence commandSequence = new([.. _defaultResetCommands], "Defaults: Reset");
            commandSequence.Start();
        }
    }

    /// <summary>
    /// Execute start commands, when the game has been started.
    /// </summary>
    public void StartGame()
    {
        if (_defaultStartCommands.Any())
        {
            // Same pattern as ResetGame, run under the name "Defaults: Start".
            CommandSequence commandSequence = new([.. _defaultStartCommands], "Defaults: Start");
            commandSequence.Start();
        }
    }

    /// <summary>
    /// The command CommandSequence routes to a switch (SwitchOn/SwitchOff) or a lock (Lock/Unlock).
    /// </summary>
    private static CommandType DefaultCommand(PresentationType presentationType, SwitchDefaultType value) => presentationType == PresentationType.Lock
        ? (value == SwitchDefaultType.IsOff ? CommandType.UnlockOperation : CommandType.LockOperation)
        : (value == SwitchDefaultType.IsOff ? CommandType.SwitchOffOperation : CommandType.SwitchOnOperation);
    #endregion
}
