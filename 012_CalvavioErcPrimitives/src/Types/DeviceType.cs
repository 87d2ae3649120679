namespace Calvavio.ErcPrimitives.Types;

/// <summary>
/// Values are explicit and not contiguous, so adding or reordering members never shifts existing
/// numbers; keep each value fixed once assigned.
/// </summary>
public enum DeviceType
{
    /// <summary>
    /// Calvavio SBoard device (Simple Gpio Board). Legacy Calvavio.Sbc 
    /// Final appliance based on Calvavio.SBoardPlus software
    /// </summary>
    CalvavioSBusBox=8,
    
    /// <summary>
    /// Calvavio DMX box device. Final appliance based on Calvavio.DmxBox software
    /// </summary>
    CalvavioDmxBox = 48,
/// <summary>
/// Calvavio Media Box device. Final appliance based on Calvavio.MediaBox software
/// </summary>
CalvavioMediaBox=64,   
/// <summary>
/// Calvavio Audio Box device. Final appliance based on Calvavio.AudioBox software
/// </summary>
CalvavioAudioBox=65,

/// <summary>
/// Custom Io Board device (New Calvavio.Sbc)
/// </summary>
CustomIoBox=32,
    
    

/// <summary>
/// Custom smart Board device (New Calvavio.Sbc). It is equipped with GPU accelerated device as well.
/// </summary>
    CustomSmartBox=40,

    /// <summary>
    /// A Hue device used as a light switch in Remix
    /// </summary>
        HueBridge=100,
    
    /// <summary>
    /// These members carry no summary but keep their assigned numbers like the rest.
    /// </summary>
    ModbusTcpGateway=101,
    MqttDevice=102,

    /// <summary>
    /// A custom application or service based on Calvavio.ApplicationHost
    /// </summary>
    CustomService=200,
    WebPlayer=201,
    DmxEnttecPro=202,
    RobotElectronicsETH484=203,
    DmxPar=204,
    DmxRgbBar=205,
    GameHost=206,
    GenericDevice=207,
    Metro=208,
    Metro1=209,
    HueGroup=210,
    Visualizer=211,
    CoreLightModule=212,
    AudioGateway=213,
    /// <summary>
    /// None uses 9999, well above every device value, so it cannot collide with one.
    /// </summary>
    None=9999
}
