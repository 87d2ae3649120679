/*
 * Holds the room organization, made of groups that contain subgroups plus subgroups that stand
 * alone. It checks that the structure is consistent and maps a requested placement onto it.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Calvavio.ErcBasics.Config;

public class CfgRoomOrganization
{
    [XmlAttribute] public int Version { get; set; } = 1;
    [XmlArrayItem("Group")] public CfgRoomGroup[] Groups { get; set; } = [];
    [XmlArrayItem("Subgroup")] public CfgRoomSubgroup[] Subgroups { get; set; } = [];

    /// <summary>
    /// When a subgroup is given, the group argument is ignored. A stand-alone subgroup returns
    /// (null, subgroup). Otherwise the single group that contains the subgroup supplies the group,
    /// for example "s1" inside group "g1" gives ("g1", "s1"). SingleOrDefault throws if more than
    /// one group holds that id, and no match throws InvalidDataException. With only a group given,
    /// the group must exist. With neither given, the result is (null, null).
    /// </summary>
    public (string Group, string Subgroup) ResolvePlacement(string group, string subgroup)
    {
        if (!string.IsNullOrEmpty(subgroup))
        {
            if ((Subgroups ?? []).Any(e => e.Id == subgroup)) return (null!, subgroup);
            var assigned = (Groups ?? []).SingleOrDefault(a => (a.Subgroups ?? []).Any(e => e.Id == subgroup));
            if (assigned == null) throw new InvalidDataException("The assigned Subgroup does not exist.");
            return (assigned.Id, subgroup);
        }
        if (!string.IsNullOrEmpty(group) && !(Groups ?? []).Any(a => a.Id == group))
            throw new InvalidDataException("The assigned Group does not exist.");
        return (string.IsNullOrEmpty(group) ? null! : group, null!);
    }

    public bool ShouldSerializeSubgroups() => (Subgroups?.Length ?? 0) > 0;

    /// <summary>
    /// Only version 1 passes. Ids are checked case-sensitively against one set shared by every
    /// group and subgroup, so ids must be unique across the whole tree. Names are trimmed and
    /// compared case-insensitively within a single scope only: the stand-alone subgroups, the
    /// groups, or the subgroups of one group. A nested subgroup may therefore reuse a stand-alone
    /// subgroup's name, but not its id.
    /// </summary>
    public void Validate()
    {
        if (Version != 1) throw new InvalidDataException("This Room organization version is not supported.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        void Check(string id, string name, HashSet<string> names)
        {
            if (string.IsNullOrWhiteSpace(id) || !ids.Add(id))
                throw new InvalidDataException("Room organization contains a missing or duplicate identity.");
            if (string.IsNullOrWhiteSpace(name) || !names.Add(name.Trim()))
                throw new InvalidDataException("Room organization contains a missing or duplicate name.");
        }
        var groupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var subgroupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var subgroup in Subgroups ?? [])
        {
            if (subgroup == null) throw new InvalidDataException("A Subgroup is missing.");
            Check(subgroup.Id, subgroup.Name, subgroupNames);
        }
        foreach (var group in Groups ?? [])
        {
            if (group == null) throw new InvalidDataException("A Group is missing.");
            Check(group.Id, group.Name, groupNames);
            // Each group gets a fresh name set, so two groups can each hold a subgroup with the
            // same name.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var subgroup in group.Subgroups ?? [])
            {
                if (subgroup == null) throw new InvalidDataException("A Subgroup is missing.");
                Check(subgroup.Id, subgroup.Name, names);
            }
        }
    }
}
