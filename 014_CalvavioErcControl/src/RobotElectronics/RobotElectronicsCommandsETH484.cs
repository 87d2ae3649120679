/*
 * Command codes for an ETH484 board, each fitting in one byte, for setting and reading digital
 * lines and reading analogue voltage.
 */
namespace Calvavio.ErcControl.RobotElectronics
{
    internal enum RobotElectronicsCommandsETH484
    {
        DigitalActive = 0x20,
        DigitalInactive = 0x21,
        DigitalGetOutputs = 0x24,
        DigitalGetInputs = 0x25,
        GetAnalogueVoltage = 0x32
    }
}
