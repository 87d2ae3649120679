/*
 * Lists five response kinds, which DtoResponse writes to JSON by name rather than by number.
 */
namespace Calvavio.CommandInterface.Types;


public enum ResponseType
{
    Configured,
    HeartBeatReply,
	StateChange,
    RequestConfigure,
    HintIntroCompleted
}
