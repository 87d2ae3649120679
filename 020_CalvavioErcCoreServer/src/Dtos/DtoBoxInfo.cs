namespace Calvavio.ErcCoreServer.Dtos;

/// <summary>
/// An ERC box found on the network. DeviceType holds the name of a DeviceType.
/// </summary>
public class DtoBoxInfo
{
    public string BoxId { get; set; }

    public string DeviceType { get; set; }

    public string Ip { get; set; }

    public byte BoxInterfaceVersion { get; set; }

    public bool IsFixedIpAddress { get; set; }

    public string ApplicationVersion { get; set; }

    public bool IsOutdated { get; set; }

    public bool IsLatestVersion { get; set; }

    public bool IsIndicating { get; set; }

    public DtoNodeInfo[] NodeList { get; set; }
}

/// <summary>
/// A node of a discovered box. NodeType holds the name of a DeviceNodeType.
/// </summary>
public class DtoNodeInfo
{
    public string NodeId { get; set; }

    public string NodeType { get; set; }

    public bool IsIndicating { get; set; }
}
