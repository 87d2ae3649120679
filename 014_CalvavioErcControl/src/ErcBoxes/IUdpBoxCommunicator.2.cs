/*
 * Sends UDP messages to boxes by hardware id and registers boxes for incoming traffic.
 */
using Calvavio.ExternalUdpInterface;

namespace Calvavio.ErcControl.ErcBoxes;

public interface IUdpBoxCommunicator
{
    void SendMessage(UdpBoxMessage message, string hardwareId);
    void Subscribe(ErcBoxBase ethernetBox);
}
