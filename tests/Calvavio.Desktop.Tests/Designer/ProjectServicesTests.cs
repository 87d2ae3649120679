using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services;
using Xunit;

namespace Calvavio.Desktop.Tests.Designer;

/// <summary>
/// RoomDirector cannot be built without WPF (its constructor creates a DispatcherTimer and a
/// CollectionViewSource), so its New/Save/Duplicate/Restore steps are taken here one by one
/// through the same project services, in the order RoomDirector calls them.
/// </summary>
[Collection("Designer")]
public class ProjectServicesTests
{
    [Fact]
    public async Task AProjectIsCreatedSavedDuplicatedAndRestoredFromHistory()
    {
        var data = Directory.CreateTempSubdirectory("designerdata").FullName;
        try
        {
            var rooms = Path.Combine(data, BasicInfo.RoomsConfigDir);
            var storage = new ProjectStorageService(Path.Combine(data, "Recovery"));
            // New (CreateRoomAsync): the blank template with a fresh resource configuration.
            var created = await ProjectCreationService.CreateAsync(rooms, "Vault", "Vault", _ => Task.FromResult(Blank("Vault")));
            var room = new RoomModel(ProjectPathPolicy.GetProjectPath(rooms, "Vault"), "Vault");
            room.SetConfiguration(created.ResourceConfiguration, created.LogicConfiguration, created.RoomOrganization);
            // Open (SetRoomAsync): the file fingerprint and the writer lease.
            var expected = AtomicFile.Fingerprint(room.ConfigFilePath);
            using var lease = ProjectStorageService.AcquireWriter(room.RoomPath);

            // Save (SaveProjectCoreAsync) after an edit, with a history backup.
            room.RoomName = "Vault Night";
            var saved = room.CreateConfiguration().ToFileBytes(true);
            storage.Commit(room.RoomPath, saved, expected, true);
            MetadataModel.CreateFromConfiguration(room.ResourceConfiguration).WriteToJson(room.RoomPath);
            Assert.Throws<IOException>(() => storage.Commit(room.RoomPath, saved, expected, true));
            expected = ProjectStorageService.ContentHash(saved);

            // Duplicate (SaveCopyCoreAsync): a renamed clone into a new managed folder.
            var copy = room.CreateConfiguration().Clone();
            copy.ResourceConfiguration.RoomName = "Vault Copy";
            var target = ProjectPathPolicy.GetProjectPath(rooms, "Vault Copy");
            var result = await RoomDuplicationService.CopyProjectAsync(room.RoomPath, target, copy.ToFileBytes(true), null);
            Assert.Empty(result.Failures);
            Assert.Equal("Vault Copy", RoomConfiguration.ReadConfiguration(Path.Combine(target, BasicInfo.RoomConfigurationFileName), true).ResourceConfiguration.RoomName);
            Assert.False(Directory.Exists(Path.Combine(target, BasicInfo.HistoryDir)));

            // Restore (RestoreRoomVersionAsync): the save point holds the version before the edit.
            var savePoint = Assert.Single(Directory.GetFiles(room.HistoryDir, "RoomConfiguration*.erc"));
            ProjectStorageService.Validate(savePoint);
            var chosen = RoomConfiguration.ReadConfiguration(savePoint, true);
            storage.SaveRecovery(room.RoomPath, room.CreateConfiguration().ToFileBytes(true));
            storage.Commit(room.RoomPath, chosen.ToFileBytes(true), expected, true);

            Assert.Equal("Vault", RoomConfiguration.ReadConfiguration(room.ConfigFilePath, true).ResourceConfiguration.RoomName);
            var recovery = Assert.Single(storage.RecoveryCandidates(room.RoomPath));
            Assert.Equal("Vault Night", RoomConfiguration.ReadConfiguration(recovery, true).ResourceConfiguration.RoomName);
            Assert.Equal(2, Directory.GetFiles(room.HistoryDir).Length);
        }
        finally { Directory.Delete(data, true); }
    }

    private static RoomConfiguration Blank(string name)
    {
        var blank = RoomConfiguration.ReadConfiguration(Path.Combine(AppContext.BaseDirectory, "logics_template.erc"), true);
        blank.ResourceConfiguration = new ResourceConfiguration { RoomName = name, ProjectType = ProjectType.Full };
        return blank;
    }
}
