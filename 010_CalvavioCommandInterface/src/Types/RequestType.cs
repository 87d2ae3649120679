/*
 * Lists five request kinds, whose values run from 0 to 4 in declared order.
 */
namespace Calvavio.CommandInterface.Types;


public enum RequestType
{
    Configure,
    HeartBeatChallenge,
    GetCurrentStatus,
    ExecuteCommand,
    Reset
}
