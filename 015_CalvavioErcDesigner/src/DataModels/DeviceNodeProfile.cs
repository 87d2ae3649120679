/*
 * Profile for one device node type, holding its name, a visibility flag that defaults to true, its
 * channel profiles and its controller profiles.
 */
using System.Collections.Generic;

namespace Calvavio.ErcDesigner.DataModels
{
    public class DeviceNodeProfile
    {
        public Calvavio.ErcBasics.Types.DeviceNodeType DeviceNodeType { get; set; }
        public string ProfileName { get; set; }

        public bool Visible { get; set; } = true;

        public List<DeviceChannelProfile> Channels { get; set; } = new();

        public List<DeviceNodeControllerProfile> Controllers { get; set; } = new();

    }
}
