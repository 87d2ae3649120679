/*
 * Checks how ResourceConfiguration and LogicConfiguration read and write their XML and JSON forms.
 * A legacy DMX fixture, whose personality splits four channels into two parts, is read with
 * migration on and must come out converted; the same result must survive an XML save read back
 * with migration off, and a JSON round trip. The other facts cover refusing legacy data without
 * migration, refusing a fixture that names an unknown personality, TimeSpan output, hint flag
 * defaults, a duration that does not parse, and a group keeping its older id through a save.
 */
using System.Text;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Exceptions;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;

namespace Calvavio.Tests.ErcBasics;

public class ConfigurationTests
{
    // A fixture naming a legacy personality (parts + per-address channels), as older projects stored it.
    const string LegacyResources = """
        <ResourceConfiguration RoomName="Room">
          <Devices><Device Id="dmx" Type="CalvavioDmxBox"><Fixtures><Fixture Name="F1" PersonalityName="par" DmxChannel="1" /></Fixtures></Device></Devices>
          <DmxPersonalities>
            <DmxPersonality Name="par" Title="Par">
              <DmxParts>
                <DmxPart Name="Beam" ResourceType="Light" LightType="Rgb" />
                <DmxPart Name="Dim" ResourceType="Light" LightType="SingleColor" />
              </DmxParts>
              <DmxChannels>
                <DmxChannel Offset="0" ChannelType="Red" Resolution="8" PartName="Beam" />
                <DmxChannel Offset="1" ChannelType="Green" Resolution="8" PartName="Beam" />
                <DmxChannel Offset="2" ChannelType="Blue" Resolution="8" PartName="Beam" />
                <DmxChannel Offset="3" ChannelType="Dimmer" Resolution="8" PartName="Dim" />
              </DmxChannels>
            </DmxPersonality>
          </DmxPersonalities>
        </ResourceConfiguration>
        """;

    /// <summary>
    /// Wraps a string as UTF-8 bytes so the stream-based Deserialize overloads can read the
    /// fixtures.
    /// </summary>
    static MemoryStream Xml(string text) => new(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// The shape the legacy fixture must have after migration: the current DMX schema version, one
    /// device with one fixture that no longer names a personality, the personality's title as the
    /// fixture's type label, and one channel per part at that part's lowest offset. Beam covers
    /// offsets 0, 1 and 2 and so starts at 0; Dim starts at 3. The SingleColor part is expected to
    /// read back as Dimmer.
    /// </summary>
    static void AssertConverted(ResourceConfiguration config)
    {
        Assert.Equal(DmxConfigurationMigration.CurrentVersion, config.DmxSchemaVersion);
        // The null-coalescing lets the check pass whether migration leaves the personality list
        // empty or null.
        Assert.Empty(config.DmxPersonalities ?? []);
        var fixture = Assert.Single(Assert.Single(config.Devices).Fixtures);
        Assert.Null(fixture.PersonalityName);
        Assert.Equal("Par", fixture.TypeLabel);
        Assert.Collection(fixture.Channels,
            c => { Assert.Equal(("Beam", 0, LightType.Rgb), (c.Name, c.Offset, c.LightType)); },
            c => { Assert.Equal(("Dim", 3, LightType.Dimmer), (c.Name, c.Offset, c.LightType)); });
        // The personality is kept as a template under its own name, 'par'.
        Assert.Equal("par", Assert.Single(config.DmxTemplates).Name);
    }

    [Fact]
    public void ResourceConfiguration_LegacyDmxIsMigratedOnReadAndRoundTrips()
    {
        var config = ResourceConfiguration.Deserialize(Xml(LegacyResources))!;
        AssertConverted(config);

        var stream = new MemoryStream();
        config.Serialize(stream);
        // Saving writes the migrated schema's root element, and the next read with migrateDmx
        // false must succeed, unlike the legacy text in the following test.
        Assert.Contains("<ResourceConfigurationDmx2", Encoding.UTF8.GetString(stream.ToArray()));
        // Rewind so Deserialize reads from the start and not from the end where Serialize left the
        // stream.
        stream.Position = 0;
        AssertConverted(ResourceConfiguration.Deserialize(stream, migrateDmx: false)!);

        AssertConverted(ResourceConfiguration.FromJsonString(config.ToJsonString())!);
    }

    [Fact]
    public void ResourceConfiguration_LegacyDmxWithoutMigrationIsRefused()
    {
        // With migration turned off, legacy personalities are an error, and the message must be
        // exactly DmxConfigurationMigration.RuntimeUpgradeMessage.
        var ex = Assert.Throws<InvalidDataException>(() => ResourceConfiguration.Deserialize(Xml(LegacyResources), migrateDmx: false));
        Assert.Equal(DmxConfigurationMigration.RuntimeUpgradeMessage, ex.Message);
    }

    [Fact]
    public void ResourceConfiguration_FixtureWithMissingPersonalityIsRefused()
    {
        // After the rename the fixture points at 'gone', which the file never defines, and the
        // error message must name it.
        var xml = LegacyResources.Replace("PersonalityName=\"par\"", "PersonalityName=\"gone\"");
        var ex = Assert.Throws<InvalidDataException>(() => ResourceConfiguration.Deserialize(Xml(xml)));
        Assert.Contains("missing personality 'gone'", ex.Message);
    }

    [Fact]
    public void LogicConfiguration_RoundTripsThroughXmlAndJson()
    {
        var config = new LogicConfiguration
        {
            GameDuration = TimeSpan.FromMinutes(45),
            Languages = ["en", "de"],
            LogicComponents = [new CfgLogicComponent { Id = "door", Title = "Door", PresentationType = PresentationType.Switch }]
        };
        var stream = new MemoryStream();
        config.Serialize(stream);
        // The TimeSpan is written as an ISO 8601 duration, so 45 minutes becomes PT45M.
        Assert.Contains("GameDuration=\"PT45M\"", Encoding.UTF8.GetString(stream.ToArray()));
        stream.Position = 0;
        var xmlCopy = LogicConfiguration.Deserialize(stream)!;
        var jsonCopy = LogicConfiguration.FromJsonString(config.ToJsonString())!;
        // The copy read from XML and the copy read from JSON must hold the same values.
        foreach (var copy in new[] { xmlCopy, jsonCopy })
        {
            Assert.Equal(TimeSpan.FromMinutes(45), copy.GameDuration);
            Assert.Equal(["en", "de"], copy.Languages);
            Assert.Equal("door", Assert.Single(copy.LogicComponents).Id);
        }
    }

    [Fact]
    public void LogicConfiguration_HintVisibilityDefaultsOnlyFillUnsetFlags()
    {
        // Only ShowTriggerGameStopped is given, and it is set to false.
        var xml = """<LogicConfiguration><LogicComponents><LogicComponent Id="h" PresentationType="Hint" ShowTriggerGameStopped="false" /></LogicComponents></LogicConfiguration>""";
        var hint = Assert.Single(LogicConfiguration.Deserialize(Xml(xml))!.LogicComponents);
        // The unset flag receives its default of true, while the explicit false is kept and not
        // overwritten.
        Assert.True(hint.ShowTriggerGameRunning);
        Assert.False(hint.ShowTriggerGameStopped);
    }

    [Fact]
    public void LogicConfiguration_BadDurationIsReportedAsXmlDeserializeException()
    {
        var xml = """<LogicConfiguration GameDuration="soon" />""";
        // A GameDuration that does not parse must surface as XmlDeserializeException.
        Assert.Throws<XmlDeserializeException>(() => LogicConfiguration.Deserialize(Xml(xml)));
    }

    [Fact]
    public void ResourceConfiguration_GroupWithOnlyTheOlderIdKeepsItWhenSaved()
    {
        // The group carries only AssignedObjectId and no other id attribute.
        var xml = """<ResourceConfiguration RoomName="Room"><DmxGroups><DmxGroup AssignedObjectId="g7" LightType="Dimmer" /></DmxGroups></ResourceConfiguration>""";
        var stream = new MemoryStream();
        ResourceConfiguration.Deserialize(Xml(xml))!.Serialize(stream);
        stream.Position = 0;
        // After a save and a reload, EffectiveObjectId still resolves to g7, which shows the older
        // id was written out.
        Assert.Equal("g7", Assert.Single(ResourceConfiguration.Deserialize(stream)!.DmxGroups).EffectiveObjectId);
    }
}
