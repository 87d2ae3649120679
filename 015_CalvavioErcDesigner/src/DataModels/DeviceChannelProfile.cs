/*
 * Holds a channel's group name, external object name, address, capabilities and optional smart
 * object type as plain settable values.
 */
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcDesigner.DataModels
{
    public class DeviceChannelProfile
    {
        public string GroupName { get; set; }
        public string ExternalObjectName { get; set; }
        public int Address { get; set; }
        public ResourceType[] Capabilities { get; set; }

        public SmartObjectType? ObjectType { get; set; }
    }
}
