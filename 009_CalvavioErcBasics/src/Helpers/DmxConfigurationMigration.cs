/*
 * Converts DMX resource configurations from the legacy layout, where fixtures name a shared
 * personality, to format 2, where each fixture carries its own channel list, and checks that a
 * loaded configuration needs no such conversion. ReadXml picks a cached XmlSerializer by the
 * document's root element name, and a "Dmx2" suffix marks format 2. Normalize converts every
 * personality's channels, removes the ones that cannot be converted when that is allowed,
 * disconnects objects wired to the removed fixtures' channels, copies channels into the remaining
 * fixtures and turns multi-channel personalities into templates. Each removal is reported in
 * DmxMigrationMessages. RequireRuntimeFormat then rejects anything still in the old shape.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using DeviceType = Calvavio.ErcPrimitives.Types.DeviceType;

namespace Calvavio.ErcBasics.Helpers;

public static class DmxConfigurationMigration
{
    public const int CurrentVersion = 2;
    public const string RuntimeUpgradeMessage =
        "This project uses the old DMX format. Open it in the new Designer and publish it again before starting this project.";

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the check throws in three cases. The first is any
    /// DMX content (fixtures, personalities, templates, groups or DMX device types) while the
    /// version is not 2. The second is any remaining personality. The third is a fixture without
    /// its own channels or still naming a personality.
    /// </summary>
    public static void RequireRuntimeFormat(ResourceConfiguration? config)
    {
        if (config == null) throw new InvalidDataException("Missing resource configuration.");
        if (config.DmxSchemaVersion > CurrentVersion)
            throw new InvalidDataException(
                $"DMX format {config.DmxSchemaVersion} requires a newer Core version.");
        var fixtures = (config.Devices ?? []).SelectMany(d => d.Fixtures ?? []).ToArray();
        if ((fixtures.Length != 0
             || config.DmxPersonalities?.Length > 0 || config.DmxTemplates?.Length > 0
             || config.DmxGroups?.Length > 0
             || (config.Devices ?? []).Any(d => d.Type is DeviceType.DmxPar or DeviceType.DmxRgbBar))
            && config.DmxSchemaVersion != CurrentVersion
            || config.DmxPersonalities?.Length > 0
            || fixtures.Any(f => f.Channels == null || !string.IsNullOrEmpty(f.PersonalityName)))
            throw new InvalidDataException(RuntimeUpgradeMessage);
    }

    /// <summary>
    /// Keyed on the type and on whether the version is at least 2, so versions 0 and 1 share one
    /// serializer and every version from 2 up shares another.
    /// </summary>
    static readonly ConcurrentDictionary<(Type Type, bool Version2), XmlSerializer> Serializers = new();

    /// <summary>
    /// For version 2 or higher the root element is the type name plus "Dmx2", for example
    /// ResourceConfigurationDmx2 instead of ResourceConfiguration.
    /// </summary>
    public static XmlSerializer Serializer(Type type, int version) =>
        Serializers.GetOrAdd
            (
                (type, version >= CurrentVersion),
                static key => key.Version2
                                  ? new XmlSerializer(key.Type, new XmlRootAttribute(key.Type.Name + "Dmx2"))
                                  : new XmlSerializer(key.Type)
            );

    public static T ReadXml<T>(Stream stream)
    {
        using var reader = XmlReader.Create(stream);
        // Moves onto the root element so that LocalName holds the root name before any
        // deserialization.
        reader.MoveToContent();
        string root = typeof(T).Name;
        if (reader.LocalName != root && reader.LocalName != root + "Dmx2")
            throw new InvalidDataException("Unsupported configuration root '" + reader.LocalName + "'.");
        // A plain root is read with the legacy serializer (version 0) and a suffixed root with the
        // format-2 serializer.
        return (T)Serializer(typeof(T), reader.LocalName == root ? 0 : 2).Deserialize(reader)!;
    }

    /// <summary>
    /// Unlike RequireRuntimeFormat, a null configuration is ignored here.
    /// </summary>
    public static void Normalize(ResourceConfiguration? config)
    {
        if (config == null) return;
        if (config.DmxSchemaVersion > CurrentVersion)
            throw new InvalidDataException($"DMX format {config.DmxSchemaVersion} requires a newer Calvavio version.");
        // A format-2 file with no personalities only needs template cleanup. If personalities
        // remain despite format 2, the full conversion runs again.
        if (config.DmxSchemaVersion == CurrentVersion)
        {
            if ((config.DmxPersonalities?.Length ?? 0) == 0)
            {
                config.DmxPersonalities = null;
                RemoveLibraryOnlyDefinitions(config);
                return;
            }
        }

        var personalities = config.DmxPersonalities ?? [];
        // Maps each personality name, compared ordinally, to its validated channel layout. Names
        // that are dropped go into removed instead.
        var converted = new Dictionary<string, CfgDmxChannelDefinition[]>(StringComparer.Ordinal);
        var removed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var personality in personalities)
        {
            try
            {
                // Explicit channels win. Otherwise the layout is built from the legacy parts and
                // channels.
                var channels = personality.Channels
                               ?? DmxChannelLayout.FromLegacy(personality.DmxParts, personality.DmxChannels);
                DmxChannelLayout.Validate(channels);
                // A duplicate name throws inside the try, so it passes through the same catch
                // filters as a layout that fails validation.
                if (!converted.TryAdd(personality.Name, channels))
                    throw new InvalidDataException(
                        "Duplicate DMX personality '" + personality.Name + "'.");
            }
            catch (InvalidDataException) when (IsDiscardedTestPersonality(personality))
            {
                // A personality matching the known test shape is dropped whether or not it is
                // used. A message is written only when some fixture refers to it.
                removed.Add(personality.Name);
                if ((config.Devices ?? []).SelectMany(d => d.Fixtures ?? []).Any(f =>
                        f.PersonalityName == personality.Name))
                    config.DmxMigrationMessages.Add(
                        $"Personality '{personality.Title ?? personality
                            .Name}' ({personality.Name}) could not be converted and was removed: its dimmer and RGB channels are not consecutive.");
            }
            catch (InvalidDataException ex)
                when (!(config.Devices ?? []).SelectMany(d => d.Fixtures ?? []).Any(f =>
                          f.PersonalityName == personality.Name))
            {
                // An unused personality that fails is dropped silently if built in, and reported
                // otherwise. A failing personality that is used and not the test shape matches
                // neither filter, so the exception aborts Normalize.
                removed.Add(personality.Name);
                if (!personality.IsBuiltIn)
                    config.DmxMigrationMessages.Add(
                        $"Skipped unused DMX personality '{personality.Title ?? personality
                            .Name}' ({personality.Name}): {ex.Message} No fixture or object assignments were changed.");
            }
        }
        // Every fixture without its own channels must name a converted or removed personality.
        // This guarantees the dictionary lookup below finds its key.
        foreach (var device in config.Devices ?? [])
        foreach (var fixture in device.Fixtures ?? [])
            if (fixture.Channels == null && !removed.Contains(fixture.PersonalityName ?? "")
                                         && !converted.ContainsKey(fixture.PersonalityName ?? ""))
                throw new InvalidDataException(
                    $"Fixture '{device.Id}.{fixture.Name}' refers to missing personality '{fixture.PersonalityName}'.");

        foreach (var device in config.Devices ?? [])
        {
            // A snapshot, because device.Fixtures is reassigned after the loop.
            var fixtures = (device.Fixtures ?? []).ToArray();
            foreach (var fixture in fixtures)
                if (removed.Contains(fixture.PersonalityName ?? ""))
                {
                    // A fixture's channels are the device channels whose GroupName equals the
                    // fixture name.
                    var removedChannels = (device.Channels ?? []).Where(c => c.GroupName == fixture.Name).ToArray();
                    foreach (var channel in removedChannels)
                    {
                        foreach (var light in config.Lights.Where(l =>
                                     l.DeviceId == device.Id && l.ChannelId == channel.Id))
                        {
                            // An object is disconnected by clearing its device and setting
                            // ChannelId to 0.
                            light.DeviceId = null;
                            light.ChannelId = 0;
                        }
                        foreach (var output in config.Outputs.Where(l =>
                                     l.DeviceId == device.Id && l.ChannelId == channel.Id))
                        {
                            output.DeviceId = null;
                            output.ChannelId = 0;
                        }
                        foreach (var actuator in config.Actuators.Where(l =>
                                     l.DeviceId == device.Id && l.ChannelId == channel.Id))
                        {
                            actuator.DeviceId = null;
                            actuator.ChannelId = 0;
                        }
                        foreach (var group in config.DmxGroups ?? [])
                            group.MemberChannels = (group.MemberChannels ?? [])
                                .Where(m => m.DeviceId != device.Id || m.ChannelId != channel.Id).ToArray();
                        config.DmxMigrationMessages.Add(
                            $"Removed channel '{device.Id}.{fixture.Name}.{channel.ExternalObjectName}' (ChannelId {channel.Id}); object and group assignments were disconnected.");
                    }
                    // Removes these exact channel objects from the device after all references to
                    // them have been cleared.
                    device.Channels = (device.Channels ?? []).Except(removedChannels).ToArray();
                }
                else
                {
                    // Copies each definition so that fixtures and templates do not share channel
                    // objects. A fixture that already has channels keeps them.
                    fixture.Channels ??= converted[fixture.PersonalityName!].Select(e => e.Copy()).ToArray();
                    fixture.TypeLabel ??= personalities
                        .FirstOrDefault(p => p.Name == fixture.PersonalityName)?.Title
                                          ?? fixture.PersonalityName;
                    // Clearing the name is what lets RequireRuntimeFormat accept the fixture
                    // later.
                    fixture.PersonalityName = null;
                }

            // Keeps fixtures that now have channels. This drops fixtures of removed personalities
            // unless they carried channels of their own.
            device.Fixtures = fixtures.Where(f => f.Channels != null).ToArray();

            // SingleColor is renamed to Dimmer on device channels here and on lights below.
            foreach (var channel in device.Channels ?? [])
                if (channel.LightType == LightType.SingleColor)
                    channel.LightType = LightType.Dimmer;
        }

        foreach (var light in config.Lights ?? [])
            if (light.LightType == LightType.SingleColor)
                light.LightType = LightType.Dimmer;

        // Only surviving personalities with more than one channel become templates. Single-channel
        // ones are not kept.
        config.DmxTemplates = (config.DmxTemplates ?? [])
                              .Concat
                                  (personalities.Where(p =>
                                              !removed.Contains(p.Name) && converted[p.Name].Length > 1)
                                      .Select
                                          (p => new CfgDmxPersonality
                                          {
                                              Name = p.Name, Title = p.Title, IsBuiltIn = p.IsBuiltIn,
                                              Channels = converted[p.Name].Select(e => e.Copy()).ToArray()
                                          }))
                              .ToArray();
        config.DmxPersonalities = null;
        // The version is raised only when DMX content exists, so configurations without DMX keep
        // their old version number.
        if (personalities.Length != 0 || config.DmxTemplates.Length != 0
                                      || (config.Devices ?? []).Any(d => d.Fixtures?.Length > 0
                                                                         || d.Type is DeviceType.DmxPar
                                                                             or DeviceType.DmxRgbBar))
            config.DmxSchemaVersion = CurrentVersion;
        RemoveLibraryOnlyDefinitions(config);
    }

    /// <summary>
    /// Keeps only non-built-in templates whose channels are all lights. A template with no channels
    /// passes, because All is true on an empty sequence.
    /// </summary>
    static void RemoveLibraryOnlyDefinitions(ResourceConfiguration config)
    {
        config.DmxTemplates = (config.DmxTemplates ?? [])
                              .Where(t => !t.IsBuiltIn
                                          && (t.Channels ?? [])
                                          .All(c => c.ResourceType == ResourceType.Light)).ToArray();
    }

    /// <summary>
    /// Recognises one exact legacy shape: three parts, and six 8-bit channels at offsets 0 to 5
    /// after sorting. The channel types must run Dimmer, Control, Red, Green, Blue, Control.
    /// Offsets 0, 2, 3 and 4 belong to the RGB light part. Offsets 1 and 5 belong to two different
    /// other parts.
    /// </summary>
    public static bool IsDiscardedTestPersonality(CfgDmxPersonality p)
    {
        var channels = (p.DmxChannels ?? []).OrderBy(c => c.Offset).ToArray();
        var legacyParts = p.DmxParts ?? [];
        // The index check requires offsets with no gaps. For example, offsets 0,1,2,3,4,6 fail
        // because the last channel sits at index 5.
        if (legacyParts.Length != 3 || channels.Length != 6 || channels
                .Where((c, i) => c.Offset != i || c.Resolution != 8).Any())
            return false;

        // More than one RGB light part makes SingleOrDefault throw instead of returning null.
        var beam = legacyParts.SingleOrDefault
        (x =>
            x.ResourceType == ResourceType.Light && x.LightType == LightType.Rgb);
        return beam != null
               && legacyParts.Count(x =>
                      x.ResourceType == ResourceType.Output && x.OutputMode == DmxOutputMode.Switch)
               == 2
               && channels.Select(c => c.ChannelType).SequenceEqual
               ([
                   DmxChannelType.Dimmer, DmxChannelType.Control, DmxChannelType.Red, DmxChannelType.Green,
                   DmxChannelType.Blue, DmxChannelType.Control
               ])
               && new[] { 0, 2, 3, 4 }.All(i => channels[i].PartName == beam.Name)
               && channels[1].PartName != beam.Name && channels[5].PartName != beam.Name
               && channels[1].PartName != channels[5].PartName;
    }
}
