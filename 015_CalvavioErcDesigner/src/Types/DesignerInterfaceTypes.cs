/*
 * Declares shared enums for audio loading, command kinds, discovery, scrolling, focus targets,
 * docking tabs, themes and logic views. Each takes implicit values from zero in the declared
 * order, so the first member is the default and reordering renumbers the rest.
 */
namespace Calvavio.ErcDesigner.Types;

/// <summary>
/// Type of Audio loading failures
/// </summary>
public enum AudioLoadState
{
    /// <summary>
    /// Success is the zero default, so an unassigned AudioLoadState reads as success.
    /// </summary>
    Success,
    NoConnection,
    WindowsOs,
    NoAudioCards,
    UnknownError
}

/// <summary>
/// Types of commands
/// </summary>
public enum CommandCategoryType
{
    NotApplicable,
    Light,
    Duration,
    Duration2,
    Value,
    Media,
    Image,
    Text,
    Custom,
    Operation,
    ParameterLess,
    Alert,
    Percentage,
    Lock,
    Switch,
    Scene,
    AudioInput,
    DuckingLevel,
    Pattern
}

/// <summary>
/// Type of Discovery progress
/// </summary>
public enum DiscoveryState
{
    Unassigned,
    NotDiscovered,
    Discovered,
    Indicating,
    AssignedStateUnknown
}

public enum ScrollRequestType
{
    None,
    Left,
    Right
}

public enum LogicPropertiesFocusTarget
{
    None,
    Name,
    SolvedConditions,
    GameHostNote,
    ConditionalEffects
}

public enum LogicDockingTab
{
    None,
    Properties,
    EffectSequence,
    Script,
    TaskControl
}

public enum ThemeType
{
    Dark,
    Light
}

/// <summary>
/// Logic View Type enum
/// </summary>
public enum LogicViewType
{
    LogicView,
    LockView,
    TriggerView,
    SwitchView,
    HintView,
    QuickControlsView,
    MicrophoneView
}
