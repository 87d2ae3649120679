/*
 * Builds a logic configuration with the system components RoomStart and GameStart, a puzzle that
 * depends on GameStart, and an operation with no dependency. Both scripted components run the
 * new-script templates. In LogicsHost the game is started and the operation launched, each
 * followed by a Tick, and both tasks must then be active.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.ViewModels;
using Calvavio.Tests.ErcLogics;

namespace Calvavio.Desktop.Tests.Designer;

[Collection("ErcLogics")]
public class ScriptTemplateTests
{
    /// <summary>
    /// Gives a component a custom script loaded from the named template, with one dependency for
    /// each parent id.
    /// </summary>
    private static CfgLogicComponent Scripted(string id, PresentationType type, string template, params string[] dependsOn) => new()
    {
        Id = id, Title = id, PresentationType = type, UseCustomScript = true,
        Script = ScriptModel.LoadTemplate(template), // as ScriptModel.InitScript starts a new script
        Dependencies = [.. dependsOn.Select(parent => new CfgDependency { ReferenceId = parent })],
    };

    [Fact]
    public void NewPuzzleAndOperationScriptsRunInTheLogics()
    {
        var logic = new LogicConfiguration
        {
            LogicComponents =
            [
                new CfgLogicComponent { Id = "RoomStart", Title = "RoomStart", PresentationType = PresentationType.System },
                new CfgLogicComponent { Id = "GameStart", Title = "GameStart", PresentationType = PresentationType.System,
                    Dependencies = [new CfgDependency { ReferenceId = "RoomStart" }] },
                Scripted("Safe", PresentationType.Puzzle, "PuzzleScript.js", "GameStart"),
                Scripted("Show", PresentationType.Operation, "OperationScript.js"),
            ],
        };
        using var host = new LogicsHost(logic);

        // Starting the game fulfils GameStart, which is what the Safe puzzle waits on. The Tick
        // lets the logics process it.
        host.Action("GameController", ActionType.StartGame);
        host.Tick();
        // Show depends on nothing, so it is launched through VisualTaskManager by its TaskId and
        // then given a Tick.
        host.Action("VisualTaskManager", ActionType.Launch, ("TaskId", "Show"));
        host.Tick();

        // The template's isReady lets the puzzle start and its isSolved/isFinished keep both running
        // (a script without these functions stops its agent: never ready, at once finished).
        Assert.Equal(TaskState.Active, host.Task("Safe").TaskState);
        Assert.Equal(TaskState.Active, host.Task("Show").TaskState);
    }
}
