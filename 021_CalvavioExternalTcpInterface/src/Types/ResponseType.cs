/*
 * Response kinds; DtoResponse serializes them by name through a string enum converter.
 */
using System.Text.Json.Serialization;

namespace Calvavio.ExternalTcpInterface.Types
{
    public enum ResponseType
    {
        Configured,
        HeartBeatReply,
        StateChange,
        RequestConfigure,
    }
}
