/*
 * Builds two read-only JSON snapshots of the open project from the shared RoomDirector instance.
 * GetSetupOverview projects devices, channels and hardware-assignable objects into anonymous
 * objects, derives warnings and unassigned lists from those projections, and then adds room
 * settings, DMX creation data and fixed interpretation text. GetEmergencySettings has the view
 * models write their current emergency and override settings into a new LogicConfiguration, runs
 * the control catalog over it, and describes the switches and buttons. Both methods return a small
 * status object instead when no room is open. Private helpers turn object and channel types into
 * names and turn blank strings into null.
 */
using System.Text.Json;

using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Helpers;

using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcPrimitives.Types;

namespace Calvavio.ErcDesigner.Services.AISupport.Tools;

/// <summary>
/// Read-only project setup inspection tools.
/// </summary>
internal static class AiProjectSetupTools {

    /// <summary>
    /// One options instance is shared by every Serialize call, so all output is compact and
    /// unindented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>
    /// Builds the result in a fixed order because later steps read earlier projections: devices,
    /// then channels, then objects, then warnings computed from those arrays. Only then is the
    /// final object assembled.
    /// </summary>
    public static string GetSetupOverview() {
        RoomDirector rd = RoomDirector.Instance;
        // With no room loaded, nothing below has data to read, so the caller gets status
        // "no_open_project" instead of "ok" and should check that field.
        if (rd.CurrentRoom == null) {
            return JsonSerializer.Serialize(new {
                status = "no_open_project",
                message = "No Designer project is currently open."
            }, JsonOptions);
        }

        // Devices are sorted by Id, ignoring case. A port of 0 becomes null and blank strings
        // become null. Hardware identity appears only as the hardwareAssigned boolean. Fixtures
        // are ordered by DmxChannel, and each fixture channel's absolute start is the fixture
        // start plus the channel offset. For example, a fixture at 10 with a channel at offset 3
        // reports startChannel 13.
        var devices = rd.DeviceViewModel.ItemCollection
            .OrderBy(device => device.Id, StringComparer.CurrentCultureIgnoreCase)
            .Select(device => new {
                id = device.Id,
                deviceType = device.DeviceType.GetEnumName(),
                profileName = device.ProfileName,
                connection = new {
                    ipAddress = EmptyToNull(device.IpAddress),
                    port = device.Port == 0 ? (int?)null : device.Port,
                    serialPort = EmptyToNull(device.SerialPort),
                    hardwareAssigned = !string.IsNullOrWhiteSpace(device.HardwareId),
                    credentialsOmitted = true
                },
                nodes = device.NodeList.OrderBy(node => node.NodeName, StringComparer.CurrentCultureIgnoreCase).Select(node => new {
                    name = node.NodeName,
                    nodeType = node.NodeType.GetEnumName(),
                    profileName = node.ProfileName,
                    hardwareAssigned = node.HardwareAssigned
                }).ToArray(),
                dmxFixtures = device.FixtureList.OrderBy(fixture => fixture.DmxChannel).Select(fixture => new {
                    name = fixture.Name,
                    typeOrTemplate = fixture.TypeLabel,
                    channels = fixture.Channels.Select(c => new {
                        name = c.Name,
                        type = c.TypeName,
                        startChannel = fixture.DmxChannel + c.Offset,
                        span = c.Span
                    }).ToArray(),
                    startChannel = fixture.DmxChannel,
                    channelSpan = fixture.ChannelSpan,
                    hasOverlap = fixture.HasOverlap
                }).ToArray()
            })
            .ToArray();

        // Channels are sorted by device Id and then channel Id. A channel without a device has a
        // null key, which the string comparer places first. channelNameSource is "address" when
        // ExternalObjectName is blank. Capabilities are sorted ordinally so that repeated calls
        // give identical output.
        var channels = rd.DeviceViewModel.ChannelCollection
            .OrderBy(channel => channel.Device?.Id, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(channel => channel.Id)
            .Select(channel => new {
                deviceName = channel.Device?.Id,
                groupLabel = GetGroupLabel(channel.Device, channel.GroupName),
                groupName = EmptyToNull(channel.GroupName),
                channelName = channel.DisplayName,
                channelPath = channel.ChannelName,
                fullDisplayPath = channel.FullName,
                channelNameSource = string.IsNullOrWhiteSpace(channel.ExternalObjectName) ? "address" : "configured channel name",
                address = channel.Address,
                configuredObjectType = GetChannelObjectType(channel),
                capabilities = channel.Capabilities.Select(capability => capability.GetEnumName()).OrderBy(name => name, StringComparer.Ordinal).ToArray(),
                assignedObjectId = EmptyToNull(channel.AssignedObjectId)
            })
            .ToArray();

        // Only objects whose ResourceType passes IsHardwareAssignableObject are listed.
        // assignedChannel is null when the object has no DeviceChannel, and the unassigned
        // findings below depend on that null.
        var objects = rd.ObjectCollection
            .Where(IsHardwareAssignableObject)
            .OrderBy(projectObject => projectObject.Id, StringComparer.CurrentCultureIgnoreCase)
            .Select(projectObject => new {
                objectId = projectObject.Id,
                objectType = GetObjectType(projectObject),
                placement = AiOrganizationTools.Placement(projectObject),
                assignedChannel = projectObject.DeviceChannel == null ? null : new {
                    deviceName = projectObject.DeviceChannel.Device?.Id,
                    groupLabel = GetGroupLabel(projectObject.DeviceChannel.Device, projectObject.DeviceChannel.GroupName),
                    groupName = EmptyToNull(projectObject.DeviceChannel.GroupName),
                    channelName = projectObject.DeviceChannel.DisplayName,
                    channelPath = projectObject.DeviceChannel.ChannelName,
                    fullDisplayPath = projectObject.DeviceChannel.FullName
                }
            })
            .ToArray();

        // Assigned ids are taken from the channel side, not from the objects, and blank ids are
        // skipped. Duplicates are kept on purpose so the grouping below can count them.
        string[] assignedObjectIds = [
            .. channels.Where(channel => !string.IsNullOrWhiteSpace(channel.assignedObjectId))
                .Select(channel => channel.assignedObjectId!)
        ];
        // Ids are compared ignoring case, matching the duplicate grouping, so "Door1" on a channel
        // counts as the existing object "door1".
        HashSet<string> existingObjectIds = rd.ObjectCollection.Select(projectObject => projectObject.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<object> warnings = [];

        // Produces one warning for each id that appears on more than one channel. For example,
        // "Door1" and "door1" on two channels form a single group and give one warning, keyed by
        // the first spelling.
        foreach (var duplicateAssignment in assignedObjectIds.GroupBy(id => id, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)) {
            warnings.Add(new {
                code = "duplicate_object_assignment",
                severity = "warning",
                message = $"Object '{duplicateAssignment.Key}' is assigned to more than one channel."
            });
        }
        // Distinct keeps this to one warning per missing id, even when the same unknown id sits on
        // several channels.
        foreach (var missingObject in assignedObjectIds.Where(id => !existingObjectIds.Contains(id)).Distinct(StringComparer.OrdinalIgnoreCase)) {
            warnings.Add(new {
                code = "missing_assigned_object",
                severity = "warning",
                message = $"A channel references Object '{missingObject}', but that Object does not exist in the current project."
            });
        }
        // Reads the hasOverlap flag already copied into the fixture projections. Each flagged
        // fixture gets its own warning, so two fixtures overlapping each other give two warnings.
        foreach (var fixture in devices.SelectMany(device => device.dmxFixtures).Where(fixture => fixture.hasOverlap)) {
            warnings.Add(new {
                code = "dmx_fixture_overlap",
                severity = "warning",
                message = $"DMX fixture '{fixture.name}' overlaps another fixture in its configured channel range."
            });
        }

        // Counts only hardware-assignable objects, because objects was already filtered above.
        var unassignedObjects = objects.Where(projectObject => projectObject.assignedChannel == null)
            .Select(projectObject => new { projectObject.objectId, projectObject.objectType })
            .ToArray();
        // A channel counts here only when it has a configured type, meaning GetChannelObjectType
        // did not return null, and no assigned object id. Channels with ResourceType None are
        // never reported.
        var unassignedConfiguredChannels = channels.Where(channel => channel.configuredObjectType != null && string.IsNullOrWhiteSpace(channel.assignedObjectId))
            .Select(channel => new {
                deviceName = channel.deviceName,
                groupLabel = channel.groupLabel,
                groupName = channel.groupName,
                channelName = channel.channelName,
                channelPath = channel.channelPath,
                fullDisplayPath = channel.fullDisplayPath,
                configuredObjectType = channel.configuredObjectType
            })
            .ToArray();

        var settings = rd.RoomSettingsViewModel;
        // GameDuration is taken as minutes. For example, 60 gives 3600 seconds and the "c" format
        // string "01:00:00".
        TimeSpan gameDurationTimeSpan = TimeSpan.FromMinutes(settings.GameDuration);
        // A null Languages value yields an empty array. Entries are trimmed and empty ones
        // dropped, so "de, en,," becomes ["de","en"]. Unlike skill levels below, languages are not
        // de-duplicated.
        string[] languages = settings.Languages?
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) ?? [];

        // Team count bounds are stored as strings, and text that does not parse as an int,
        // including an empty value, is reported as null. An MQTT port of 0 is likewise reported as
        // null.
        return JsonSerializer.Serialize(new {
            status = "ok",
            readOnly = true,
            source = "Current in-memory Designer project, including unsaved changes.",
            security = "Credentials, API keys and hardware identifiers are omitted.",
            project = new {
                roomName = settings.RoomName,
                projectType = settings.ProjectType.GetEnumName(),
                globalSettings = new {
                    gameDuration = new {
                        minutes = settings.GameDuration,
                        seconds = gameDurationTimeSpan.TotalSeconds,
                        timeSpan = gameDurationTimeSpan.ToString("c")
                    },
                    configuredLanguages = languages,
                    configuredSkillLevels = (settings.SkillLevels ?? string.Empty)
                        .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray(),
                    skillLevelNote = "Read-only setting. Skill levels may be used on diagram arrows and in scripts. Define them manually in Main > Game Settings > Skill levels.",
                    requestTeamCount = settings.RequestTeamCount,
                    teamCountMinimum = int.TryParse(settings.TeamCountMinimum, out int teamMinimum) ? teamMinimum : (int?)null,
                    teamCountMaximum = int.TryParse(settings.TeamCountMaximum, out int teamMaximum) ? teamMaximum : (int?)null,
                    requestTeamInfo = settings.RequestTeamInfo,
                    forceGameSettings = settings.ForceGameSettings,
                    gameSettingsNote = "Project options only, not live game selections. Expand Main > Game Settings to edit manually. Enabled team fields are entered in GameHost. With Force enabled, relevant choices are cleared on configuration load/reset and required before Start. System.TeamCount is the numeric player count (0 unset/disabled); System.TeamInfo is a string (empty unset/disabled).",
                    defaultHint = new {
                        videoFile = EmptyToNull(settings.VideoFileName),
                        imageFile = EmptyToNull(settings.ImageFileName),
                        audioFile = EmptyToNull(settings.AudioFileName),
                        showDurationSeconds = settings.HintDurationSeconds,
                        volumePercentage = settings.HintVolumePercentage
                    }
                },
                mqtt = new {
                    host = EmptyToNull(settings.MqttHost),
                    port = settings.MqttPort == 0 ? (int?)null : settings.MqttPort
                }
            },
            devices = devices,
            organization = AiOrganizationTools.Overview(),
            dmxCreation = new {
                directTypes = DmxChannelLayout.BasicTypes.Select(type => {
                    // For each basic light type, the display name and span are read from a
                    // CfgDmxChannelDefinition with only LightType set. This means the reported
                    // values come from that class rather than being repeated here.
                    string typeName = type.ToString();
                    string shortName = new CfgDmxChannelDefinition { LightType = type }.TypeName;
                    return new { lightType = typeName, displayName = shortName, channelSpan = new CfgDmxChannelDefinition { LightType = type }.Span };
                }).ToArray(),
                templates = rd.DmxPersonalityViewModel.ItemCollection.Select(template => new {
                    name = template.Name,
                    title = template.Title,
                    channels = template.GetChannels().Select(c => new { name = c.Name, type = c.TypeName, offset = c.Offset, span = c.Span }).ToArray()
                }).ToArray(),
                rules = "Read-only. Direct types can be added to a DMX device without a template. Templates copy channels into each fixture; later template edits do not change existing fixtures. New channels are 8-bit Light types. Legacy Output/Actuator channels remain supported but are not new basic types. SingleColor converts to Dimmer. Function/Position are scalar controls, not RGB."
            },
            channels = channels,
            assignableObjects = objects,
            findings = new {
                warnings = warnings,
                unassignedObjects = unassignedObjects,
                unassignedConfiguredChannels = unassignedConfiguredChannels
            },
            interpretationRules = new[] {
                "Unassigned Objects or channels are not automatically errors; whether they are needed depends on the intended room setup.",
                "Only findings explicitly returned under findings.warnings are deterministic configuration warnings.",
                "Refer to channels by deviceName, groupLabel/groupName and channelName or by fullDisplayPath. No internal channel collection id is exposed.",
                "Use the approved Knowledge Base to explain setup concepts and recommendations. Do not infer unsupported hardware requirements."
            }
        }, JsonOptions);
    }

    /// <summary>
    /// Returns the switches and emergency buttons as they would be generated from the current,
    /// possibly unsaved, settings.
    /// </summary>
    public static string GetEmergencySettings() {
        RoomDirector rd = RoomDirector.Instance;
        // Uses the same no-project response as GetSetupOverview, so callers can handle both tools
        // alike.
        if (rd.CurrentRoom == null) {
            return JsonSerializer.Serialize(new {
                status = "no_open_project",
                message = "No Designer project is currently open."
            }, JsonOptions);
        }

        // A new configuration receives the room emergency settings first and the light override
        // defaults second. Both must be written before the catalog is created from it.
        LogicConfiguration configuration = new();
        rd.RoomSettingsViewModel.SaveEmergencySettings(configuration);
        rd.LightViewModel.SaveOverrideDefaults(configuration);
        // Indexes the generated controls by Id for lookup in Control. ToDictionary throws if the
        // catalog yields two controls with the same Id.
        var generated = EmergencyControlCatalog.Create(configuration)
            .ToDictionary(control => control.Id);

        // Null-conditional access lets a missing override or output section become null rather
        // than fail. Control then falls back to its defaults.
        CfgOverrideLightSwitch? workSwitch = configuration.OverrideLightSwitches?.WorkLight;
        CfgOverrideLightSwitch? demoSwitch = configuration.OverrideLightSwitches?.Demo;
        CfgEmergencyOutputs? outputs = configuration.EmergencyOutputs;

        // The title is chosen in this order: the generated control's title, then the custom title,
        // then the default name. generatesSwitch is true only when the catalog produced a control
        // with this id. Otherwise both visibility flags are false. A null target list becomes an
        // empty array.
        object Control(string id, string defaultName, string? customTitle,
            string[]? targetIds, string targetType, bool? autoSwitchOnOnReset = null) {
            generated.TryGetValue(id, out CfgLogicComponent? control);
            return new {
                defaultName,
                title = control?.Title ?? customTitle ?? defaultName,
                generatesSwitch = control != null,
                showWhenGameStopped = control?.ShowTriggerGameStopped ?? false,
                showWhenGameRunning = control?.ShowTriggerGameRunning ?? false,
                targetType,
                targetIds = targetIds ?? [],
                autoSwitchOnOnReset
            };
        }

        // A missing button section is described with defaults: Single type, no inputs, the
        // standard alarm message and every response Unchanged. Room and host buttons therefore
        // always have the same shape.
        static object DescribeButtons(CfgEmergencyButtons? buttons) => new {
            type = (buttons?.ButtonType ?? EmergencyButtonType.Momentary).ToString(),
            inputIds = buttons?.InputIds ?? [],
            message = buttons?.AlarmMessage ?? "Emergency button activated.",
            responses = new {
                emergencyLockOverride = (buttons?.LockOverride ?? EmergencySwitchAction.LeaveUnchanged).ToString(),
                audioMuteOverride = (buttons?.AudioMuteOverride ?? EmergencySwitchAction.LeaveUnchanged).ToString(),
                emergencyLights = (buttons?.EmergencyLights ?? EmergencySwitchAction.LeaveUnchanged).ToString(),
                workLight = (buttons?.WorkLights ?? EmergencySwitchAction.LeaveUnchanged).ToString()
            }
        };

        // Lists the five fixed system switch ids. Work and demo targets are the ObjectIds of their
        // default commands. autoSwitchOnOnReset is set only for those two light switches,
        // defaulting to false, and is null for the others. The audio mute switch has no target
        // ids.
        return JsonSerializer.Serialize(new {
            status = "ok",
            readOnly = true,
            designerPath = "Room Setup → Emergency and Overrides",
            source = "Current project settings, including unsaved changes.",
            switches = new object[] {
                Control("System.WorkLight", "Work Light Switch", workSwitch?.CustomTitle, configuration.WorkLightDefaults?.Commands.Select(command => command.ObjectId).ToArray(), "Light", workSwitch?.AutoSwitchOnOnReset ?? false),
                Control("System.DemoLight", "Demo Light Switch", demoSwitch?.CustomTitle, configuration.DemoLightDefaults?.Commands.Select(command => command.ObjectId).ToArray(), "Light", demoSwitch?.AutoSwitchOnOnReset ?? false),
                Control("System.EmergencyLights", "Emergency Lights Switch", outputs?.LightSwitchVisibility?.CustomTitle, outputs?.Lights, "Output", null),
                Control("System.EmergencyUnlock", "Emergency Lock Override Switch", outputs?.UnlockOperationVisibility?.CustomTitle, outputs?.UnlockLocks, "Lock", null),
                Control("System.AudioMuteOverride", "Audio Mute Override Switch", outputs?.AudioMuteOverrideVisibility?.CustomTitle, null, "Room MediaBoxes and AudioBoxes", null)
            },
            roomButtons = DescribeButtons(configuration.RoomEmergencyButtons),
            hostButtons = DescribeButtons(configuration.HostEmergencyButtons)
        }, JsonOptions);
    }

    /// <summary>
    /// Depends on the numeric order of ResourceType: any value from Input to SmartObject inclusive
    /// counts as assignable to hardware.
    /// </summary>
    private static bool IsHardwareAssignableObject(ObjectModel projectObject) {
        return projectObject.ResourceType is >= ResourceType.Input and <= ResourceType.SmartObject;
    }

    /// <summary>
    /// External and light objects report their own subtype enum name. All other objects fall back
    /// to the ResourceType name.
    /// </summary>
    private static string GetObjectType(ObjectModel projectObject) {
        return projectObject switch {
            ExternalObjectModel external => external.ObjectType.GetEnumName(),
            LightModel light => light.LightType.GetEnumName(),
            _ => projectObject.ResourceType.GetEnumName()
        };
    }

    /// <summary>
    /// ResourceType None maps to null, which marks the channel as having no configured object type.
    /// External and Light channels report their subtype, and other channels report the ResourceType
    /// name.
    /// </summary>
    private static string? GetChannelObjectType(DeviceChannelModel channel) {
        return channel.ResourceType switch {
            ResourceType.Undefined => null,
            ResourceType.SmartObject => channel.ExternalObjectType.GetEnumName(),
            ResourceType.Light => channel.LightType.GetEnumName(),
            _ => channel.ResourceType.GetEnumName()
        };
    }

    /// <summary>
    /// Returns null when there is no device or the group name is blank. MagicDishPod devices are
    /// labelled "Pod", DMX-applicable devices "Fixture", and all others "Group". The pod check runs
    /// first, so it wins even if the device is also DMX-applicable.
    /// </summary>
    private static string? GetGroupLabel(DeviceModel? device, string? groupName) {
        if (device == null || string.IsNullOrWhiteSpace(groupName)) return null;
        if (device.DeviceType is DeviceType.CalvavioSBusBox or DeviceType.CalvavioDmxBox) return "Pod";
        return device.DmxApplicable ? "Fixture" : "Group";
    }

    /// <summary>
    /// Whitespace-only text also becomes null, so "  " is omitted from the output the same way as
    /// an empty string.
    /// </summary>
    private static string? EmptyToNull(string? value) {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
