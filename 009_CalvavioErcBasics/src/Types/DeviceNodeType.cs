namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Kind of node on a box bus. The number is written into the box's node configuration packet;
    /// keep the values.
    /// </summary>
    public enum DeviceNodeType
    {
        Unknown = 0,
        Controller3Ch = 1,
        Controller12Ch = 2,
        EightInputByte = 3,
        OneByteChase = 4,
        RFID4Reader = 5,
        ResourceController = 6,
        InducedNode1 = 7,
        InducedNode2 = 8,
        InducedNode3 = 9,
        Channel = 10,
        Multi_Pod = 11,
        NonStandard = 12
    }
}
