/*
 * Builds DMX light groups from the configuration and subscribes each one to the command dispatcher
 * under its object ID. Start first clears any earlier state through Stop. It then gathers the IDs
 * used by other objects and the IDs repeated among groups, and accepts only groups with a unique
 * ID and a supported light type. Within each accepted group it keeps only the members that resolve
 * to compatible light channels on DMX devices. Each accepted group gets a virtual status fixture.
 * SetValue, SetValues and Fade commands are rewritten as Fade, applied to that fixture, and the
 * resulting value is sent to the data point manager. Both dictionaries share the same keys and are
 * changed only under _sync.
 */
using System.Collections.Concurrent;
using Calvavio.ErcBasics.Config;
using Serilog;
using Calvavio.ErcControl.Dispatcher;

namespace Calvavio.ErcControl.DmxControl
{
    public sealed class DmxGroupManager : ICommandSubscriber
    {
        /// <summary>
        /// Keyed case-insensitively by object ID. It always holds the same keys as _statusStates,
        /// because both are filled and cleared together under _sync.
        /// </summary>
        private readonly Dictionary<string, DmxGroupDefinition> _groups = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, GroupStatusState> _statusStates = new(StringComparer.OrdinalIgnoreCase);
        private readonly Lock _sync = new();

        public string Id => nameof(DmxGroupManager);

        public void Start(ResourceConfiguration configuration)
        {
            // Calling Stop first lets Start run again: old subscriptions are removed and the
            // dictionaries are emptied. Without it, Add would throw for an ID that is already
            // present.
            Stop();

            var nonGroupObjectIds = GetNonGroupObjectIds(configuration);
            // Every group whose ID appears more than once, such as "G1" and "g1", is rejected, not
            // only the later one.
            var duplicateGroupIds = (configuration.DmxGroups ?? [])
                .Where(group => group != null && !string.IsNullOrWhiteSpace(group.EffectiveObjectId))
                .GroupBy(group => group.EffectiveObjectId, StringComparer.OrdinalIgnoreCase)
                .Where(grouping => grouping.Count() > 1)
                .Select(grouping => grouping.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var cfgGroup in configuration.DmxGroups ?? [])
            {
                if (!TryCreateDefinition(configuration, cfgGroup, nonGroupObjectIds, duplicateGroupIds, out var definition))
                    continue;

                // Each group gets its own virtual fixture, which holds the group's commanded value
                // independently of the member channels.
                var statusState = new GroupStatusState(DmxFixturePartFactory.CreateVirtualStatusFixture(definition.ObjectId, definition.LightType));
                lock (_sync)
                {
                    _groups.Add(definition.ObjectId, definition);
                    _statusStates.Add(definition.ObjectId, statusState);
                }
                // The subscription is made only after the group is registered, so a command that
                // arrives at once finds its state.
                CommandDispatcher.Instance.Subscribe(definition.ObjectId, this);
            }
        }

        public void Stop()
        {
            // The keys are copied to an array, so the loop runs over a snapshot and not the live
            // collection.
            foreach (var objectId in _groups.Keys.ToArray())
            {
                CommandDispatcher.Instance.Unsubscribe(objectId, this);
            }

            lock (_sync)
            {
                _groups.Clear();
                _statusStates.Clear();
            }
        }

        /// <summary>
        /// Each member channel on the given device yields one route, and the device match ignores
        /// case. A channel in two groups gives two routes. A device in no group gives an empty
        /// array.
        /// </summary>
        internal DmxGroupRoute[] GetRoutesForDevice(string deviceId)
        {
            lock (_sync)
            {
                return _groups.Values
                    .SelectMany(group => group.MemberChannels
                        .Where(member => string.Equals(member.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                        .Select(member => new DmxGroupRoute(group.ObjectId, group.LightType, member.ChannelId)))
                    .ToArray();
            }
        }

        /// <summary>
        /// Returns null for an unknown object ID. Otherwise it returns the group fixture's current
        /// value.
        /// </summary>
        internal object? GetCommandedValue(string objectId)
        {
            lock (_sync)
            {
                return _statusStates.TryGetValue(objectId, out var state)
                    ? state.FixturePart.GetActualValue()
                    : null;
            }
        }

        internal bool AcceptsLightValue(DispatchableCommand command)
        {
            return LightCommandValue.IsValid(command, false);
        }

        public void HandleCommand(DispatchableCommand command)
        {
            // Any other command type is ignored without logging.
            if (command.CommandType != Calvavio.ErcBasics.Types.CommandType.SetValue &&
                command.CommandType != Calvavio.ErcBasics.Types.CommandType.SetValues &&
                command.CommandType != Calvavio.ErcBasics.Types.CommandType.Fade)
            {
                return;
            }

            object? newState;
            lock (_sync)
            {
                // A command for an ID that is no longer registered, for example after Stop, is
                // dropped silently.
                if (!_statusStates.TryGetValue(command.ObjectId, out var state))
                    return;

                if (!AcceptsLightValue(command))
                {
                    Log.Warning("Rejected invalid light value for group {ObjectId}", command.ObjectId);
                    return;
                }

                // Every accepted command is rewritten as a Fade with a new attribute dictionary,
                // so SetValue and SetValues follow the same fixture path as Fade.
                var dispatchCommand = new DispatchableCommand(
                    command.ObjectId,
                    Calvavio.ErcBasics.Types.CommandType.Fade,
                    command.Attributes.ToDictionary(attribute => attribute.Key, attribute => attribute.Value));

                state.FixturePart.HandleCommand(dispatchCommand);
                // The packet is written into the group's own 16-byte buffer, which is reused for
                // every command.
                state.FixturePart.BuildPacket(state.Buffer);
                newState = state.FixturePart.GetActualValue();
            }

            // newState is captured under the lock, but the data point manager is called only after
            // the lock is released.
            DataPointManager.Instance.SetDataPointValue(command.ObjectId, newState);
        }

        private static bool TryCreateDefinition(
            ResourceConfiguration configuration,
            CfgDmxGroup? cfgGroup,
            HashSet<string> existingObjectIds,
            HashSet<string> duplicateGroupIds,
            out DmxGroupDefinition definition)
        {
            // The out parameter must be assigned on every path. Callers use it only when the
            // method returns true.
            definition = null!;
            if (cfgGroup == null)
            {
                Log.Warning("Ignoring missing DMX Group configuration entry.");
                return false;
            }

            var objectId = cfgGroup.EffectiveObjectId;
            if (string.IsNullOrWhiteSpace(objectId))
            {
                Log.Warning("Ignoring DMX Group without an Object ID.");
                return false;
            }

            // existingObjectIds holds the IDs of devices, inputs, outputs, lights and the other
            // non-group objects, so a group cannot share an ID with any of them.
            if (duplicateGroupIds.Contains(objectId) || existingObjectIds.Contains(objectId))
            {
                Log.Warning("Ignoring DMX Group with duplicate Object ID. ObjectId: {ObjectId}", objectId);
                return false;
            }

            if (!Calvavio.ErcBasics.Helpers.DmxGroupCompatibility.IsValidGroupType(cfgGroup.LightType))
            {
                Log.Warning("Ignoring DMX Group with unsupported Light type. ObjectId: {ObjectId}, LightType: {LightType}",
                    objectId,
                    cfgGroup.LightType);
                return false;
            }

            var members = new List<DmxGroupMemberDefinition>();
            // The comparer treats ("Dev1", 3) and ("dev1", 3) as the same member, so the second
            // one is logged and skipped.
            var distinctMembers = new HashSet<(string DeviceId, int ChannelId)>(DmxGroupMemberKeyComparer.Instance);

            foreach (var member in cfgGroup.MemberChannels ?? [])
            {
                // Add comes last in the condition, so a null member or a blank device ID is
                // rejected before it is recorded as seen.
                if (member == null ||
                    string.IsNullOrWhiteSpace(member.DeviceId) ||
                    !distinctMembers.Add((member.DeviceId, member.ChannelId)))
                {
                    Log.Warning("Ignoring invalid or duplicate DMX Group member. ObjectId: {ObjectId}, DeviceId: {DeviceId}, ChannelId: {ChannelId}",
                        objectId,
                        member?.DeviceId,
                        member?.ChannelId);
                    continue;
                }

                // The device is matched case-insensitively and the channel by exact ID. The first
                // match wins in each case.
                var device = configuration.Devices?.FirstOrDefault(candidate =>
                    string.Equals(candidate.Id, member.DeviceId, StringComparison.OrdinalIgnoreCase));
                var channel = device?.Channels?.FirstOrDefault(candidate => candidate.Id == member.ChannelId);
                if (device == null ||
                    !IsDmxDevice(device.Type) ||
                    channel == null ||
                    channel.ResourceType != Calvavio.ErcBasics.Types.ResourceType.Light ||
                    !Calvavio.ErcBasics.Helpers.DmxGroupCompatibility.IsCompatibleMemberType(cfgGroup.LightType, channel.LightType))
                {
                    Log.Warning("Ignoring incompatible or missing DMX Group member. ObjectId: {ObjectId}, DeviceId: {DeviceId}, ChannelId: {ChannelId}",
                        objectId,
                        member.DeviceId,
                        member.ChannelId);
                    continue;
                }

                // The configured device and channel IDs are stored, not the member's spelling, so
                // routes carry the casing used in the configuration.
                members.Add(new DmxGroupMemberDefinition(device.Id, channel.Id));
            }

            // A group whose members were all dropped is still accepted with an empty array. It
            // produces no routes but still handles commands.
            definition = new DmxGroupDefinition(objectId, cfgGroup.LightType, members.ToArray());
            return true;
        }

        /// <summary>
        /// Only these two device types count as DMX devices for group membership.
        /// </summary>
        private static bool IsDmxDevice(Calvavio.ErcPrimitives.Types.DeviceType deviceType)
        {
            return deviceType == Calvavio.ErcPrimitives.Types.DeviceType.DmxEnttecPro ||
                   deviceType == Calvavio.ErcPrimitives.Types.DeviceType.CalvavioDmxBox;
        }

        private static HashSet<string> GetNonGroupObjectIds(ResourceConfiguration configuration)
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A light whose ID equals a group ID is left out of the taken set when it has a blank
            // device ID and channel 0. For example, a light "G1" with no device and channel 0 does
            // not block group "G1". With channel 5 it would, and the group is rejected.
            var legacyPrototypeIds = (configuration.DmxGroups ?? [])
                .Where(group => group != null && !string.IsNullOrWhiteSpace(group.EffectiveObjectId))
                .Select(group => group.EffectiveObjectId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            AddIds(ids, configuration.Devices?.Select(item => item.Id));
            AddIds(ids, configuration.Inputs?.Select(item => item.Id));
            AddIds(ids, configuration.TextInputs?.Select(item => item.Id));
            AddIds(ids, configuration.Outputs?.Select(item => item.Id));
            AddIds(ids, configuration.Lights?
                .Where(item => !legacyPrototypeIds.Contains(item.Id) ||
                               !string.IsNullOrWhiteSpace(item.DeviceId) ||
                               item.ChannelId != 0)
                .Select(item => item.Id));
            AddIds(ids, configuration.Rfids?.Select(item => item.Id));
            AddIds(ids, configuration.Sensors?.Select(item => item.Id));
            AddIds(ids, configuration.ExternalObjects?.Select(item => item.Id));
            AddIds(ids, configuration.InternalObjects?.Select(item => item.Id));
            AddIds(ids, configuration.Actuators?.Select(item => item.Id));

            return ids;
        }

        private static void AddIds(HashSet<string> target, IEnumerable<string>? ids)
        {
            foreach (var id in ids ?? [])
            {
                // Blank IDs are skipped, so they never cause a group to be rejected.
                if (!string.IsNullOrWhiteSpace(id))
                    target.Add(id);
            }
        }

        private sealed record DmxGroupDefinition(string ObjectId, Calvavio.ErcBasics.Types.LightType LightType, DmxGroupMemberDefinition[] MemberChannels);
        private sealed record DmxGroupMemberDefinition(string DeviceId, int ChannelId);

        /// <summary>
        /// Holds a group's virtual fixture together with the packet buffer that is reused on each
        /// command.
        /// </summary>
        private sealed class GroupStatusState
        {
            public GroupStatusState(FixturePart fixturePart)
            {
                FixturePart = fixturePart;
                Buffer = new byte[16];
            }

            public FixturePart FixturePart { get; }

            public byte[] Buffer { get; }
        }

        private sealed class DmxGroupMemberKeyComparer : IEqualityComparer<(string DeviceId, int ChannelId)>
        {
            public static DmxGroupMemberKeyComparer Instance { get; } = new();

            public bool Equals((string DeviceId, int ChannelId) left, (string DeviceId, int ChannelId) right)
            {
                return left.ChannelId == right.ChannelId &&
                       string.Equals(left.DeviceId, right.DeviceId, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode((string DeviceId, int ChannelId) value)
            {
                // A null DeviceId hashes like an empty string. Hashing uses the same
                // case-insensitive rule as Equals, so equal keys always hash alike.
                return HashCode.Combine(
                    StringComparer.OrdinalIgnoreCase.GetHashCode(value.DeviceId ?? string.Empty),
                    value.ChannelId);
            }
        }
    }
}
