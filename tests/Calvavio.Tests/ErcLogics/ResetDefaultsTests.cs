/*
 * Checks that a light component whose reset default is on sends On to its output when the game
 * controller resets the game.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.Tests.ErcControl;

namespace Calvavio.Tests.ErcLogics;

[Collection("ErcLogics")]
public class ResetDefaultsTests
{
    [Fact]
    public void ResetGameSetsTheLightsOutputToItsResetDefault()
    {
        var light = new CfgLogicComponent
        {
            Id = "Light", Title = "Light", PresentationType = PresentationType.Light, OutputId = "Lamp", ResetDefault = SwitchDefaultType.IsOn
        };
        using var host = new LogicsHost(new LogicConfiguration { LogicComponents = [light] },
            new ResourceConfiguration { Outputs = [new CfgInputOutput { Id = "Lamp" }] });

        host.Action("GameController", ActionType.ResetGame);
        // The command travels through the separate command dispatcher, so the test polls for it
        // instead of asserting at once.
        ErcControlHost.WaitUntil(() => host.Sent("Lamp", CommandType.On), "the light's reset default at its output");
    }
}
