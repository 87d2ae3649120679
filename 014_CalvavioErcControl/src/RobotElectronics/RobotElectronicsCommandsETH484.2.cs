namespace Calvavio.ErcControl.RobotElectronics;

internal enum RobotElectronicsCommandsETH484
{
    DigitalActive = 32, // 0x20
    DigitalInactive = 33, // 0x21
    DigitalGetOutputs = 36, // 0x24
    DigitalGetInputs = 37, // 0x25
    GetAnalogueVoltage = 50, // 0x32
}
