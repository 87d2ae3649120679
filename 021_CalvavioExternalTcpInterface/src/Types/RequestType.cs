/*
 * Request kinds a client can send: configure, heartbeat, status, command, reset.
 */
namespace Calvavio.ExternalTcpInterface.Types
{
    public enum RequestType
    {
        Configure,
        HeartBeatChallenge,
        GetCurrentStatus,
        ExecuteCommand,
        Reset,
    }
}
