/*
 * Defines string constants for three fixed task identifiers.
 */
namespace Calvavio.ErcBasics.Types;

public class BuiltInTaskIds
{
    public const string RoomStart = "RoomStart";
    public const string GameStart = "GameStart";
    public const string GameFinish = "GameFinish";    
}
