namespace Calvavio.ErcCoreServer.Dtos;

public class DtoHueBridgeInfo
{
    public string BridgeId { get; set; }

    public string Ip { get; set; }

    public DtoHueLightInfo[] Lights { get; set; }

    public DtoHueLightInfo[] Rooms { get; set; }

    public DtoHueLightInfo[] Zones { get; set; }

    public DtoHueSceneInfo[] Scenes { get; set; }
}

/// <summary>
/// A Hue light, room or zone. LightType holds the name of an ErcBasics LightType.
/// </summary>
public class DtoHueLightInfo
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string HueType { get; set; }

    public string LightType { get; set; }
}

public class DtoHueSceneInfo
{
    public Guid Id { get; set; }

    public string Name { get; set; }
}
