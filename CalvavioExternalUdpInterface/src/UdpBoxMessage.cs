/*
 * The in-house UDP box library (Calvavio.ExternalUdpInterface, absent from the shipped parts): one
 * message between the server and an ERC box, and its datagram layout. The boxes' own byte layout is
 * not known, so this one is defined here:
 *
 *   offset 0  1 byte   MessageType (UdpPacketMessageType)
 *   offset 1  2 bytes  MessageId, little-endian (0 for messages that are not acknowledged)
 *   offset 3  2 bytes  length of Data, little-endian
 *   offset 5  n bytes  Data
 *
 * The box is told apart by the datagram's sender address, not by a field in the message.
 */
using System.Buffers.Binary;

namespace Calvavio.ExternalUdpInterface;

public enum UdpPacketMessageType : byte
{
  Configuration = 1,
  Command = 2,
  ResultOk = 3,
  ResultCommand = 4,
  NotAllowed = 5,
  ErcLink = 6,
  Status = 7,
  GoodBye = 8,
  ErcDmxOwl = 9,
  CompactMessageForNode = 10,
  MultiNodeConfiguration = 11,
  MediaServerDescription = 12,
}

public class UdpBoxMessage
{
  public const int HeaderLength = 5;

  public UdpPacketMessageType MessageType { get; set; }
  public ushort MessageId { get; set; }
  public byte[] Data { get; set; } = [];

  public byte[] ToBytes()
  {
    var bytes = new byte[HeaderLength + Data.Length];
    bytes[0] = (byte)MessageType;
    BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(1), MessageId);
    BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(3), (ushort)Data.Length);
    Data.CopyTo(bytes, HeaderLength);
    return bytes;
  }

  /// <summary>Reads one datagram; false when it is shorter than its header says.</summary>
  public static bool TryParse(ReadOnlySpan<byte> datagram, out UdpBoxMessage message)
  {
    message = null!;
    if (datagram.Length < HeaderLength)
    {
      return false;
    }
    int length = BinaryPrimitives.ReadUInt16LittleEndian(datagram[3..]);
    if (datagram.Length < HeaderLength + length)
    {
      return false;
    }
    message = new UdpBoxMessage
    {
      MessageType = (UdpPacketMessageType)datagram[0],
      MessageId = BinaryPrimitives.ReadUInt16LittleEndian(datagram[1..]),
      Data = datagram.Slice(HeaderLength, length).ToArray(),
    };
    return true;
  }
}
