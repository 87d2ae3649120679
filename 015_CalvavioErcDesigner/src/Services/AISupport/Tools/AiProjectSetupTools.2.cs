/*
 * Builds a compact JSON snapshot of the open project's hardware setup, room settings and
 * configuration warnings for an AI assistant. GetSetupOverview reads the RoomDirector singleton
 * and turns devices, channels, assignable objects and room settings into anonymous objects. It
 * then derives the warning findings from those projections rather than from the models, and
 * serializes everything in one call. The private helpers map objects and channels to type names
 * and group labels, and turn blank strings into null so they serialize as JSON null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.Services.AISupport.Tools;

internal static class AiProjectSetupTools
{
    /// <summary>
    /// Compact single-line output, shared by both Serialize calls in GetSetupOverview.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>
    /// Returns either a small no_open_project status object or the full snapshot. Every collection
    /// is explicitly sorted, so the same project yields the same JSON ordering on each call.
    /// </summary>
    public static string GetSetupOverview()
    {
        var roomDirector = RoomDirector.Instance;
        // Checked before any view model is read, so the remaining code can assume a loaded
        // project.
        if (roomDirector.CurrentRoom == null)
            return JsonSerializer.Serialize(new { status = "no_open_project", reason = "No Designer project is currently open." }, JsonOptions);

        // Devices are sorted by Id (current culture, case-insensitive), nodes by name and fixtures
        // by start channel. HardwareId appears only as a boolean, and port 0 becomes null.
        // absoluteDmxAddress is the fixture start plus the channel offset: a fixture at 10 with a
        // channel at offset 3 gives 13.
        var devices = roomDirector.DeviceViewModel.ItemCollection
            .OrderBy(device => device.Id, StringComparer.CurrentCultureIgnoreCase)
            .Select(device => new
            {
                id = device.Id,
                deviceType = NameHelper.GetEnumName(device.DeviceType),
                profileName = device.ProfileName,
                connection = new
                {
                    ipAddress = EmptyToNull(device.IpAddress),
                    port = device.Port == 0 ? (int?)null : device.Port,
                    serialPort = EmptyToNull(device.SerialPort),
                    hardwareBound = !string.IsNullOrWhiteSpace(device.HardwareId),
                    enabled = true
                },
                nodes = device.NodeList
                    .OrderBy(node => node.NodeName, StringComparer.CurrentCultureIgnoreCase)
                    .Select(node => new { name = node.NodeName, resourceType = NameHelper.GetEnumName(node.NodeType), profileName = node.ProfileName, hardwareBound = node.HardwareAssigned })
                    .ToArray(),
                dmxFixtures = device.FixtureList
                    .OrderBy(fixture => fixture.DmxChannel)
                    .Select(fixture => new
                    {
                        name = fixture.Name,
                        fixtureType = fixture.TypeLabel,
                        channels = fixture.Channels.Select(channel => new
                        {
                            name = channel.Name,
                            channelType = channel.TypeName,
                            absoluteDmxAddress = fixture.DmxChannel + channel.Offset,
                            channelSpan = channel.Span
                        }).ToArray(),
                        startChannel = fixture.DmxChannel,
                        totalChannelSpan = fixture.ChannelSpan,
                        hasOverlap = fixture.HasOverlap
                    }).ToArray()
            }).ToArray();

        // Sorted by device Id (StringComparer places a null device first) and then by the internal
        // channel Id. That Id is used only for ordering and is not emitted. assignmentComparedBy
        // reports "address" when ExternalObjectName is blank, and "configured channel name"
        // otherwise.
        var channels = roomDirector.DeviceViewModel.ChannelCollection
            .OrderBy(channel => channel.Device?.Id, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(channel => channel.Id)
            .Select(channel => new
            {
                deviceName = channel.Device?.Id,
                groupLabel = GetGroupLabel(channel.Device, channel.GroupName),
                groupName = EmptyToNull(channel.GroupName),
                channelName = channel.DisplayName, channelPath = channel.ChannelName, fullDisplayPath = channel.FullName,
                assignmentComparedBy = string.IsNullOrWhiteSpace(channel.ExternalObjectName) ? "address" : "configured channel name",
                address = channel.Address,
                configuredObjectType = GetChannelObjectType(channel),
                capabilities = channel.Capabilities.Select(capability => NameHelper.GetEnumName(capability)).OrderBy(name => name, StringComparer.Ordinal).ToArray(),
                assignedObjectId = EmptyToNull(channel.AssignedObjectId)
            }).ToArray();

        // Only objects of the hardware-capable resource types are listed. An object with no
        // DeviceChannel gets assignedChannel null, which is how it is later counted as unassigned.
        var assignableObjects = roomDirector.ObjectCollection
            .Where(IsHardwareAssignableObject)
            .OrderBy(projectObject => projectObject.Id, StringComparer.CurrentCultureIgnoreCase)
            .Select(projectObject =>
            {
                var assignedChannel = projectObject.DeviceChannel;
                return new
                {
                    objectId = projectObject.Id,
                    objectType = GetObjectType(projectObject),
                    placement = AiOrganizationTools.Placement(projectObject),
                    assignedChannel = assignedChannel == null ? null : new
                    {
                        deviceName = assignedChannel.Device?.Id,
                        groupLabel = GetGroupLabel(assignedChannel.Device, assignedChannel.GroupName),
                        groupName = EmptyToNull(assignedChannel.GroupName),
                        displayName = assignedChannel.DisplayName, channelName = assignedChannel.ChannelName, fullDisplayPath = assignedChannel.FullName
                    }
                };
            }).ToArray();

        // Taken from the channel side, so one object Id appears once per channel that references
        // it. The null-forgiving operator matches the blank filter just before it.
        var assignedObjectIds = channels.Where(channel => !string.IsNullOrWhiteSpace(channel.assignedObjectId)).Select(channel => channel.assignedObjectId!).ToArray();
        // Blank object Ids are left out of the set, so they can never satisfy the missing-object
        // check below. Lookups ignore case.
        var existingObjectIds = roomDirector.ObjectCollection.Select(projectObject => projectObject.Id).Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var findings = new List<object>();
        // Grouping ignores case, so channels assigned "door1" and "DOOR1" form one group and yield
        // a single warning.
        foreach (var duplicate in assignedObjectIds.GroupBy(id => id, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1))
            findings.Add(new { type = "duplicate_object_assignment", severity = "warning", message = $"Object '{duplicate.Key}' is assigned to more than one channel." });
        // Distinct means an absent Id referenced by several channels produces one warning, not one
        // per channel. The check is against all project objects, not only the assignable ones.
        foreach (var missing in assignedObjectIds.Where(id => !existingObjectIds.Contains(id)).Distinct(StringComparer.OrdinalIgnoreCase))
            findings.Add(new { type = "missing_assigned_object", severity = "warning", message = $"A channel references Object '{missing}', but that Object does not exist in the current project." });
        // One warning is added for each fixture whose HasOverlap flag is set; no overlap is
        // computed here.
        foreach (var fixture in devices.SelectMany(device => device.dmxFixtures).Where(fixture => fixture.hasOverlap))
            findings.Add(new { type = "dmx_fixture_overlap", severity = "warning", message = $"DMX fixture '{fixture.name}' overlaps another fixture in its configured channel range." });
        // Derived from the object side (DeviceChannel null), independently of the channel side
        // below. The two lists are therefore not mirror images.
        var unassignedObjects = assignableObjects.Where(projectObject => projectObject.assignedChannel == null).Select(projectObject => new { projectObject.objectId, projectObject.objectType }).ToArray();
        // Channels whose resource type is None get a null configuredObjectType and so are never
        // reported as unassigned.
        var unassignedChannels = channels.Where(channel => channel.configuredObjectType != null && string.IsNullOrWhiteSpace(channel.assignedObjectId))
            .Select(channel => new { channel.deviceName, channel.groupLabel, channel.groupName, channel.channelName, channel.channelPath, channel.fullDisplayPath, channel.configuredObjectType }).ToArray();

        var roomSettings = roomDirector.RoomSettingsViewModel;
        // For example, GameDuration 60 gives durationSeconds 3600 and a "c" display of "01:00:00".
        var duration = TimeSpan.FromMinutes(roomSettings.GameDuration);
        // Entries are trimmed and empty ones dropped, so "en, de,," becomes ["en","de"], and null
        // becomes an empty array. Skill levels below also drop case-insensitive duplicates,
        // keeping the first spelling.
        var languages = roomSettings.Languages?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? Array.Empty<string>();
        // Team count bounds are stored as strings, and any value that does not parse becomes null.
        // MQTT port 0 is likewise reported as null. Each basic DMX type builds a throwaway
        // CfgDmxChannelDefinition just to read its TypeName and Span.
        var result = new
        {
            status = "ok",
            readOnly = true,
            source = "Current in-memory Designer project, including unsaved changes.",
            securityNotes = "Credentials, API keys and hardware identifiers are omitted.",
            project = new
            {
                roomName = roomSettings.RoomName,
                projectType = NameHelper.GetEnumName(roomSettings.ProjectType),
                game = new
                {
                    duration = new { durationMinutes = roomSettings.GameDuration, durationSeconds = duration.TotalSeconds, durationDisplay = duration.ToString("c") },
                    languages,
                    skillLevels = (roomSettings.SkillLevels ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                    skillLevelSetting = "Read-only setting. Skill levels may be used on diagram arrows and in scripts. Define them manually in Main > Game Settings > Skill levels.",
                    requestTeamCount = roomSettings.RequestTeamCount,
                    teamCountMinimum = int.TryParse(roomSettings.TeamCountMinimum, out var minimum) ? minimum : (int?)null,
                    teamCountMaximum = int.TryParse(roomSettings.TeamCountMaximum, out var maximum) ? maximum : (int?)null,
                    requestTeamInfo = roomSettings.RequestTeamInfo,
                    forceGameSettings = roomSettings.ForceGameSettings,
                    note = "Project options only, not live game selections. Expand Main > Game Settings to edit manually. Enabled team fields are entered in GameHost. With Force enabled, relevant choices are cleared on configuration load/reset and required before Start. System.TeamCount is the numeric player count (0 unset/disabled); System.TeamInfo is a string (empty unset/disabled).",
                    media = new { videoFileName = EmptyToNull(roomSettings.VideoFileName), imageFileName = EmptyToNull(roomSettings.ImageFileName), audioFileName = EmptyToNull(roomSettings.AudioFileName), hintDurationSeconds = roomSettings.HintDurationSeconds, hintVolumePercentage = roomSettings.HintVolumePercentage }
                },
                mqtt = new { host = EmptyToNull(roomSettings.MqttHost), port = roomSettings.MqttPort == 0 ? (int?)null : roomSettings.MqttPort }
            },
            deviceConfiguration = devices,
            knowledgeAreas = AiOrganizationTools.Overview(),
            dmxTypes = new
            {
                basicTypes = Calvavio.ErcBasics.Helpers.DmxChannelLayout.BasicTypes.Select(type => new { name = type.ToString(), cumlightName = new Calvavio.ErcBasics.Config.CfgDmxChannelDefinition { LightType = type }.TypeName, channelSpan = new Calvavio.ErcBasics.Config.CfgDmxChannelDefinition { LightType = type }.Span }).ToArray(),
                template = roomDirector.DmxPersonalityViewModel.ItemCollection.Select(template => new { template.Name, template.Title, channels = template.GetChannels().Select(c => new { c.Name, c.TypeName, c.Offset, c.Span }).ToArray() }).ToArray(),
                note = "Read-only. Direct types can be added to a DMX device without a template. Templates copy channels into each fixture; later template edits do not change existing fixtures. New channels are 8-bit Light types. Legacy Output/Actuator channels remain supported but are not new basic types. SingleColor converts to Dimmer. Function/Position are scalar controls, not RGB."
            },
            channels,
            assignableObjects,
            findings = new { warnings = findings, unassignedObjects, unassignedChannels },
            nextAiShouldVerify = new[]
            {
                "Unassigned Objects or channels are not automatically errors; whether they are needed depends on the intended room setup.",
                "Only findings explicitly returned under findings.warnings are deterministic configuration warnings.",
                "Refer to channels by deviceName, groupLabel/groupName and channelName or by fullDisplayPath. No internal channel collection id is exposed.",
                "Use the approved Knowledge Base to explain setup concepts and recommendations. Do not infer unsupported hardware requirements."
            }
        };
        // No naming policy is set, so keys come out exactly as written. Members projected from
        // other objects, such as template.Name or c.Offset, therefore appear as "Name" and
        // "Offset".
        return JsonSerializer.Serialize(result, JsonOptions);
    }

    /// <summary>
    /// Objects of any other resource type are excluded from assignableObjects and
    /// unassignedObjects, though they still count as existing for the missing-object warning.
    /// </summary>
    private static bool IsHardwareAssignableObject(Calvavio.ErcDesigner.DataModels.ObjectModel projectObject) =>
        projectObject.ResourceType is ResourceType.Sensor or ResourceType.Light or ResourceType.Printer
            or ResourceType.MP3Player or ResourceType.ROSRobot or ResourceType.Media or ResourceType.Relay
            or ResourceType.ExternalObject;

    /// <summary>
    /// External objects report their external object type and lights their light type; every other
    /// object reports its resource type.
    /// </summary>
    private static string GetObjectType(Calvavio.ErcDesigner.DataModels.ObjectModel projectObject) =>
        projectObject is Calvavio.ErcDesigner.DataModels.ExternalObjectModel externalObject
            ? NameHelper.GetEnumName(externalObject.ObjectType)
            : projectObject is Calvavio.ErcDesigner.DataModels.LightModel light
                ? NameHelper.GetEnumName(light.LightType)
                : NameHelper.GetEnumName(projectObject.ResourceType);

    /// <summary>
    /// The null for None is what the unassigned-channel filter in GetSetupOverview relies on to
    /// skip unconfigured channels.
    /// </summary>
    private static string? GetChannelObjectType(Calvavio.ErcDesigner.DataModels.DeviceChannelModel channel) => channel.ResourceType switch
    {
        ResourceType.None => null,
        ResourceType.ExternalObject => NameHelper.GetEnumName(channel.ExternalObjectType),
        ResourceType.Light => NameHelper.GetEnumName(channel.LightType),
        _ => NameHelper.GetEnumName(channel.ResourceType)
    };

    /// <summary>
    /// Gives the word the UI would use for a channel group. CumLight is tested first, so it yields
    /// "Pod" even if the device is also DMX-applicable. Other DMX devices get "Fixture", and
    /// everything else gets "Group".
    /// </summary>
    private static string? GetGroupLabel(Calvavio.ErcDesigner.DataModels.DeviceModel? device, string? groupName)
    {
        if (device == null || string.IsNullOrWhiteSpace(groupName))
            return null;
        return device.DeviceType == Calvavio.ErcPrimitives.Types.DeviceType.CumLight ? "Pod" : device.DmxApplicable ? "Fixture" : "Group";
    }
    /// <summary>
    /// Whitespace-only input counts as blank, so "  " becomes null as well.
    /// </summary>
    private static string? EmptyToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
