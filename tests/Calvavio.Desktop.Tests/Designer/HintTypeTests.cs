using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;

namespace Calvavio.Desktop.Tests.Designer;

[Collection("Designer")]
public class HintTypeTests
{
    [Fact]
    public void ANewHintIsSavedAsATextHintWithItsText()
    {
        // The type and text list as HintViewModel.SaveRoom writes them (its view needs WPF); the
        // Game Host keeps a hint's text only for the effective types Text and Media.
        var hint = new Calvavio.ErcDesigner.DataModels.HintModel("Hint1", ["Look under the desk"]);
        var saved = new CfgHint { Id = hint.Id, Type = hint.Type, TextList = hint.ShowPlayerText ? hint.TextList : null };

        Assert.Equal(HintType.Text, saved.GetEffectiveType());
        Assert.Equal(["Look under the desk"], saved.TextList);
    }
}
