using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.Desktop.Tests.Designer;

[Collection("Designer")]
public class QuickControlModelTests
{
    [Fact]
    public void EachGameHostCategoryTheEditorOffersListsTheGameHostsControls()
    {
        var model = new QuickControlModel("Q1") { GameHostCategory = GameHostControlCategory.Hints };
        Assert.Contains(GameHostControl.ShowSpecificHint, model.AvailableGameHostControls);

        model.GameHostCategory = GameHostControlCategory.General;
        Assert.Equal(GameHostControl.StartGame, model.GameHostControl);
        Assert.Equal(GameHostControlCategory.ActiveTasks, QuickControlModel.GetCategory(GameHostControl.CompleteSelectedActiveTask));
    }
}
