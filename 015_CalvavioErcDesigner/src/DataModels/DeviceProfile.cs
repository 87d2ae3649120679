/*
 * Profile for one device type, holding its name, whether channels may be added (off by default), a
 * visibility flag and channel profiles.
 */
using System.Collections.Generic;

namespace Calvavio.ErcDesigner.DataModels
{
    public class DeviceProfile
    {
        public Calvavio.ErcPrimitives.Types.DeviceType DeviceType { get; set; }
        public string ProfileName { get; set; }
        public bool CanAddChannels { get; set; } = false;
        public bool Visible { get; set; } = true;

        public List<DeviceChannelProfile> Channels { get; set; } = new();
    }
}
