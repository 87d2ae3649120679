/*
 * Checks that RoomConfiguration survives a trip through ToFileBytes and ReadConfiguration. On the
 * way, an input assigned to a group that the room organization lacks loses that assignment. A file
 * without a logic section is rejected.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Exceptions;

namespace Calvavio.Tests.ErcBasics;

public class RoomConfigurationTests
{
    [Fact]
    public void ProjectFileIsWrittenAndReadBack()
    {
        // A unique file name in the temp folder keeps runs apart, and the finally block deletes
        // the file.
        var path = Path.Combine(Path.GetTempPath(), $"room-{Guid.NewGuid():N}.erc");
        var room = new RoomConfiguration
        {
            ResourceConfiguration = new ResourceConfiguration
            {
                RoomName = "Crypt",
                Inputs = [new CfgInputOutput { Id = "Lever", Group = "g1", Subgroup = "s1" }, new CfgInputOutput { Id = "Door", Group = "gone" }]
            },
            LogicConfiguration = new LogicConfiguration { GameDuration = TimeSpan.FromMinutes(45) },
            RoomOrganization = new CfgRoomOrganization
            {
                Groups = [new CfgRoomGroup { Id = "g1", Name = "Altar", Subgroups = [new CfgRoomSubgroup { Id = "s1", Name = "Left" }] }]
            }
        };
        try
        {
            File.WriteAllBytes(path, room.ToFileBytes(true));
            var read = RoomConfiguration.ReadConfiguration(path, true);

            Assert.Equal("Crypt", read.ResourceConfiguration.RoomName);
            Assert.Equal(TimeSpan.FromMinutes(45), read.LogicConfiguration.GameDuration);
            Assert.Equal("Left", read.RoomOrganization.Groups.Single().Subgroups.Single().Name);
            // Lever's group g1 and subgroup s1 both exist in the organization, so both are kept.
            Assert.Equal(("g1", "s1"), (read.ResourceConfiguration.Inputs[0].Group, read.ResourceConfiguration.Inputs[0].Subgroup));
            // An assignment to a group the organization does not hold goes back to the room list.
            Assert.Null(read.ResourceConfiguration.Inputs[1].Group);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void FileWithoutLogicIsRejected()
    {
        // The root holds a ResourceConfiguration but no LogicConfiguration, and reading it must
        // throw XmlDeserializeException.
        var bytes = System.Text.Encoding.UTF8.GetBytes("<RoomConfiguration><ResourceConfiguration /></RoomConfiguration>");
        Assert.Throws<XmlDeserializeException>(() => RoomConfiguration.FromFileBytes(bytes, true));
    }
}
