/*
 * Kinds of box output command: set levels or proportions, single pulses, pulse trains, or
 * executing a command.
 */
namespace Calvavio.ErcControl.ErcBoxes
{
    public enum BoxCommandType
    {
        SetLow = 0,
        SetHigh = 1,
        SetOutput = 2,
        SetProportion = 3,
        PulseLow = 4,
        PulseHigh = 5,
        PulseTrain = 6,
        ExecuteCommand = 7,
    }
}
