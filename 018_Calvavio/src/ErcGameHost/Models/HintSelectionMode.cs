/*
 * The two lists of the hint selection panel: the room's own hints, or the hints of the active
 * puzzles.
 */
namespace Calvavio.ErcGameHost.Models;

public enum HintSelectionMode
{
    Room,
    Puzzle
}
