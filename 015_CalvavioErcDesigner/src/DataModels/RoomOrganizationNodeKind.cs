/*
 * Names the three levels of room organization nodes: Room, Group, Subgroup.
 */
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.DataModels
{
    public enum RoomOrganizationNodeKind
    {
        Room,
        Group,
        Subgroup
    }
}
