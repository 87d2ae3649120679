/*
 * Describes how configured devices are placed for operators, and holds the sensor,
 * sensor-calibration and text-input entries. The placement model is a versioned tree with
 * top-level Groups that each hold their own Subgroups, plus room-level Subgroups directly under
 * the organization. Validate checks the version and that identities and names are unique.
 * ResolvePlacement then turns an item's group and subgroup assignment into one placement, and it
 * depends on Validate's unique identities for its single-parent lookup. XML attributes and
 * ShouldSerialize methods decide which values XmlSerializer writes.
 */
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config
{
    /// <summary>
    /// Visual organization for a configured device.
    /// </summary>
    public class CfgRoomOrganization
    {
        /// <summary>
        /// Resolves a device assignment to one exact configured placement.
        ///
        /// An exact Subgroup identifier wins. Otherwise a Group assignment must identify
        /// a configured Group. No assignment identifies the room device list.
        /// </summary>
        public (string? GroupId, string? SubgroupId) ResolvePlacement(
            string? group,
            string? subgroup)
        {
            // The subgroup is checked first, so any group argument is ignored when one is given.
            // For example, ("g1", "s2") where s2 sits under g2 resolves to ("g2", "s2").
            if (!string.IsNullOrEmpty(subgroup))
            {
                // A room-level Subgroup has no parent, so the group part of the result is null.
                if (
                    (Subgroups ?? []).Any(entry => entry.Id == subgroup)
                )
                    return (null, subgroup);

                // SingleOrDefault throws if two Groups held the same Subgroup identity, which
                // Validate's shared identity set rules out.
                var parent = (Groups ?? []).SingleOrDefault(entry =>
                    (entry.Subgroups ?? []).Any(child => child.Id == subgroup)
                );
                if (parent == null)
                    throw new InvalidDataException("The assigned Subgroup does not exist.");
                return (parent.Id, subgroup);
            }

            // When both arguments are null or empty, the method falls through to return (null,
            // null), the room device list.
            if (
                !string.IsNullOrEmpty(group)
                && !(Groups ?? []).Any(entry => entry.Id == group)
            )
                throw new InvalidDataException("The assigned Group does not exist.");
            // Normalizes an empty group string to null so callers see a single "no group" value.
            return (string.IsNullOrEmpty(group) ? null : group, null);
        }

        /// <summary>
        /// Follows XmlSerializer's ShouldSerialize convention, so the Subgroups element is omitted
        /// when it is null or empty.
        /// </summary>
        public bool ShouldSerializeSubgroups() => (Subgroups?.Length ?? 0) > 0;

        public void Validate()
        {
            if (Version != 1)
                throw new InvalidDataException("This Room organization version is not supported.");
            // One identity set covers room-level Subgroups, Groups and nested Subgroups alike,
            // compared ordinally and case-sensitively. Names are compared ignoring case, after
            // trimming, and only among siblings.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            void Check(string? id, string? name, HashSet<string> names)
            {
                if (string.IsNullOrWhiteSpace(id) || !ids.Add(id))
                    throw new InvalidDataException("Room organization contains a missing or duplicate identity.");
                // Whitespace-only names fail. " Lobby" and "lobby" collide within the same sibling
                // set.
                if (string.IsNullOrWhiteSpace(name) || !names.Add(name.Trim()))
                    throw new InvalidDataException("Room organization contains a missing or duplicate name.");
            }
            var groupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var roomSubgroupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var room in Subgroups ?? [])
            {
                if (room == null)
                    throw new InvalidDataException("A Subgroup is missing.");
                Check(room.Id, room.Name, roomSubgroupNames);
            }
            foreach (var group in Groups ?? [])
            {
                if (group == null)
                    throw new InvalidDataException("A Group is missing.");
                Check(group.Id, group.Name, groupNames);
                // A fresh name set for each Group lets the same Subgroup name appear under
                // different Groups, but not twice under one.
                var subgroupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var child in group.Subgroups ?? [])
                {
                    if (child == null)
                        throw new InvalidDataException("A Subgroup is missing.");
                    Check(child.Id, child.Name, subgroupNames);
                }
            }
        }

        [XmlAttribute]
        public int Version { get; set; } = 1;

        [XmlArrayItem("Group")]
        public CfgRoomGroup[] Groups { get; set; } = [];

        [XmlArrayItem("Subgroup")]
        public CfgRoomSubgroup[] Subgroups { get; set; } = [];
    }

    /// <summary>Top-level room group.</summary>
    public class CfgRoomGroup
    {
        [XmlAttribute]
        public string? Id { get; set; }

        [XmlAttribute]
        public string? Name { get; set; }

        /// <summary>
        /// -1 marks "no order set", and ShouldSerializeSortOrder then leaves the attribute out of
        /// the XML.
        /// </summary>
        [XmlAttribute]
        public int SortOrder { get; set; } = -1;

        [XmlArrayItem("Subgroup")]
        public CfgRoomSubgroup[] Subgroups { get; set; } = [];

        public bool ShouldSerializeSortOrder() => SortOrder >= 0;
    }

    /// <summary>Grouping inside a room group. Shared names may be reused.</summary>
    public class CfgRoomSubgroup
    {
        [XmlAttribute]
        public string? Id { get; set; }

        [XmlAttribute]
        public string? Name { get; set; }
    }

    public class CfgSensor : CfgOrganizedItem
    {
        [XmlAttribute] public string? Id { get; set; }
        [XmlAttribute] public string? DeviceId { get; set; }
        [XmlAttribute] public int ChannelId { get; set; }

        /// <summary>
        /// An empty DeviceId and a zero ChannelId are omitted from XML rather than written as blank
        /// or zero attributes.
        /// </summary>
        public bool ShouldSerializeDeviceId() => !string.IsNullOrEmpty(DeviceId);
        public bool ShouldSerializeChannelId() => ChannelId != 0;
    }

    /// <summary>Configuration for one sensor input's raw reading and calibration.</summary>
    public class CfgSensorSetup
    {
        [XmlAttribute] public string? Id { get; set; }
        [XmlArrayItem("Threshold")]
        public double[] Thresholds = [];
        /// <summary>
        /// These are public fields rather than properties. XmlSerializer still writes them, and the
        /// defaults apply when attributes are absent: hysteresis 0.05, range 0 to 1024.
        /// </summary>
        [XmlAttribute] public double Hysteresis = 0.05;
        [XmlAttribute] public int MinValue;
        [XmlAttribute] public int MaxValue = 1024;
    }

    [Serializable]
    public class CfgTextInput : CfgOrganizedItem
    {
        [XmlAttribute] public string? Id { get; set; }
        [XmlAttribute] public string? DeviceId { get; set; }
        [XmlAttribute] public int ChannelId { get; set; }

        /// <summary>
        /// Same omission rules as CfgSensor: no DeviceId attribute when empty, no ChannelId when
        /// zero.
        /// </summary>
        public bool ShouldSerializeDeviceId() => !string.IsNullOrEmpty(DeviceId);
        public bool ShouldSerializeChannelId() => ChannelId != 0;
    }
}
