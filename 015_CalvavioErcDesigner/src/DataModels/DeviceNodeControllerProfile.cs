/*
 * Describes one numbered controller of a device node profile, with its own channel profiles and
 * its variants.
 */
using System.Collections.Generic;
namespace Calvavio.ErcDesigner.DataModels
{
    public class DeviceNodeControllerProfile
    {
        public int ControllerId { get; set; }
        public string Name { get; set; }
        public List<DeviceChannelProfile> Channels { get; set; } = new();

        public List<DeviceNodeVariantProfile> Variants { get; set; } = new();
    }
}
