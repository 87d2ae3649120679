/*
 * Publishes the reserved System.* script variables, each with a type name and a description, as
 * JSON for the AI tool and as rule text for its prompt. GetReference turns each Definitions entry
 * into an id/type/description object and adds an access note and AiSkillLevelPolicy's skill-level
 * rule. Every ID comes from SystemVariableIds, so the list names exactly the constants that
 * scripts pass to getState.
 */
using System.Text.Json;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcDesigner.Services.AISupport.Tools;

/// <summary>
/// The reserved read-only System.* variables scripts can read with getState, taken from
/// SystemVariableIds, as answered by the Reference_GetSystemVariables tool.
/// </summary>
internal static class AiSystemVariableReference
{
    /// <summary>
    /// Type is the script-side type name the AI sees ("string", "number" or "boolean"), not a .NET
    /// type.
    /// </summary>
    internal sealed record Definition(string Id, string Type, string Description);

    /// <summary>
    /// GetReference serializes this list in this order, so a new entry here appears in the tool's
    /// answer with no other change.
    /// </summary>
    public static readonly IReadOnlyList<Definition> Definitions =
    [
        new(SystemVariableIds.GameState, "string", "Game state: Running or Stopped."),
        new(SystemVariableIds.IsFinishedSuccess, "boolean", "True when the game finished successfully."),
        new(SystemVariableIds.IsFinishedFailed, "boolean", "True when the game finished failed."),
        new(SystemVariableIds.RemainingSeconds, "number", "Remaining game time in seconds; can become negative after zero."),
        new(SystemVariableIds.GameElapsedSeconds, "number", "Game time elapsed since the start, in seconds."),
        new(SystemVariableIds.WallElapsedSeconds, "number", "Wall-clock time elapsed since the start, in seconds."),
        new(SystemVariableIds.TotalGameSeconds, "number", "RemainingSeconds plus CorrectionSeconds."),
        new(SystemVariableIds.CorrectionSeconds, "number", "Time correction applied by the game master, in seconds."),
        new(SystemVariableIds.TimeRunning, "boolean", "True while the game timer runs."),
        new(SystemVariableIds.IsPaused, "boolean", "True while the timer is paused or not running."),
        new(SystemVariableIds.CompletionPercentage, "number", "Game completion from 0 to 1.0."),
        new(SystemVariableIds.Language, "string", "Current game language."),
        new(SystemVariableIds.SkillLevel, "string", "Selected skill level; \"" + SystemVariableIds.DefaultSkillLevel + "\" when none is chosen."),
        new(SystemVariableIds.TeamCount, "number", "Number of players, 1 to 10."),
        new(SystemVariableIds.TeamInfo, "string", "Team information entered in the Game Host.")
    ];

    /// <summary>
    /// A const in the same "- " bullet form as ScriptPolicyRule, so it can be concatenated with
    /// other rule text at compile time.
    /// </summary>
    public const string DiscoveryPolicy =
        "- System.* IDs are reserved read-only values read with getState(\"System.<Name>\"); take the exact IDs from Reference_GetSystemVariables and never invent others.";

    /// <summary>
    /// Default serializer options keep the anonymous property names as written, giving
    /// {"systemVariables":[{"id":…,"type":…,"description":…}],"access":…,"skillPolicy":…}.
    /// </summary>
    public static string GetReference() => JsonSerializer.Serialize(new
    {
        systemVariables = Definitions.Select(d => new { id = d.Id, type = d.Type, description = d.Description }),
        access = "read-only via getState(id)",
        skillPolicy = AiSkillLevelPolicy.ScriptPolicyRule
    });
}

/// <summary>
/// How scripts may use skill levels.
/// </summary>
internal static class AiSkillLevelPolicy
{
    /// <summary>
    /// Because this is a const built by concatenation, SystemVariableIds.SkillLevel and
    /// DefaultSkillLevel must themselves be compile-time constants.
    /// </summary>
    public const string ScriptPolicyRule =
        "- Read the active skill level with getState(\"" + SystemVariableIds.SkillLevel + "\") and compare only with configured skill level names; when none is chosen it is \"" + SystemVariableIds.DefaultSkillLevel + "\".";
}
