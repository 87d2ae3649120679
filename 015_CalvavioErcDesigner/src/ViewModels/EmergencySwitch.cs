/*
 * Lists internal emergency switch kinds; Lock is zero and is the default.
 */
namespace Calvavio.ErcDesigner.ViewModels;

/// <summary>
/// Identifies emergency switches.
/// </summary>
internal enum EmergencySwitch
{
    Lock,
    AudioMute,
    EmergencyLights,
    WorkLight
}
