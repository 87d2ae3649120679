/*
 * Resource kinds numbered implicitly from Undefined at 0 to UnitSetup at 33, so each member's
 * value depends on its position.
 */
namespace Calvavio.ErcBasics.Types
{
    public enum ResourceType
    {
        Undefined,
        Device,
        DeviceNode,
        Input,
        TextInput,
        RfidReader,
        Sensor,
        Output,
        Light,
        Actuator,
        SmartObject,
        InternalObject,
        Hint,
        GameHost,
        System,
        LogicComponentOperation,
        LogicComponentLock,
        LogicComponentSwitch,
        DigitalIO,
        Process,
        Flag,
        AudioInput,
        AudioOutput,
        Volume,
        Stream,
        HueColorNative,
        MultiSync,
        /// <summary>
        /// LogicComponent is 27, apart from the three specific LogicComponent kinds at 15 to 17.
        /// Adding a member anywhere but the end renumbers everything after it.
        /// </summary>
        LogicComponent,
        DmxChannel,
        DmxFixture,
        DmxScene,
        Group,
        RoomObjectEffect,
        UnitSetup
    }
}
