/*
 * Sends UDP box messages addressed by hardware id and registers Ethernet boxes as subscribers.
 */
using Calvavio.ExternalUdpInterface;

namespace Calvavio.ErcControl.ErcBoxes
{
    public interface IUdpBoxCommunicator
    {
        void SendMessage(UdpBoxMessage message, string hardwareId);
        void Subscribe(ErcBoxBase ethernetBox);
    }
}
