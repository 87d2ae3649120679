using Calvavio.ErcDesigner.ViewModels;
using Xunit;

namespace Calvavio.Desktop.Tests.Designer;

/// <summary>
/// The rules behind the fields EditRoomDialog (create, rename, duplicate) and ConformDeleteDialog
/// bind: what the dialog's buttons then get from the typed text.
/// </summary>
public class ProjectDialogRulesTests
{
    [Fact]
    public void CreateTakesTheFolderFromTheNameAndRenameKeepsTheFolderUnlessAsked()
    {
        var create = new EditRoomViewModel("Vault Copy", "Vault Copy", false);
        create.RoomName = "Vault/Night";
        Assert.Equal("Vault_Night", create.RoomFolder);

        var rename = new EditRoomViewModel("Vault", "Vault", true);
        rename.RoomName = "Vault Night";
        Assert.Equal("Vault", rename.RoomFolder);
        rename.RenameFolder = true;
        Assert.Equal("Vault Night", rename.RoomFolder);
        rename.RenameFolder = false;
        Assert.Equal("Vault", rename.RoomFolder);
    }

    [Fact]
    public void DeleteIsEnabledOnlyByTheRoomNameTypedInAnyCase()
    {
        var model = new ConfirmDeleteViewModel("Vault");
        model.ConfirmText = "Vaul";
        Assert.False(model.DeleteEnabled);
        model.ConfirmText = "vAULT";
        Assert.True(model.DeleteEnabled);
    }
}
