/*
 * Defines string constants for fixed object identifiers: system-level objects, game-host alert
 * entries, hint entries and a command sequence.
 */
namespace Calvavio.ErcBasics.Types;

public class BuiltInObjectIds
{
    public const string System = "System";
    public const string GameController = "GameController";
    public const string DataPointManager = "DataPointManager";
    public const string OutputActivity = "OutputActivity";
    public const string VisualTaskManager = "VisualTaskManager";
    public const string QuickControlManager = "QuickControlManager";
    public const string MqttMessageHandler = "MqttMessageHandler";

    /// <summary>
    /// Each constant's value is exactly its field name, so the stored string and the identifier
    /// always match.
    /// </summary>
    public const string GameHostAlert = "GameHostAlert";
    public const string GameHostAlertText = "GameHostAlertText";
    public const string GameHostAlertLevel = "GameHostAlertLevel";

    public const string Hint = "Hint";
    public const string HintText = "HintText";
    
    public const string CommandSequence = "CommandSequence";
}
