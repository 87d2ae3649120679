/*
 * One numbered, named variant held by a controller profile, with its own channel profiles.
 */
using System.Collections.Generic;

namespace Calvavio.ErcDesigner.DataModels
{
    public class DeviceNodeVariantProfile
    {
        public int VariantId { get; set; }
        public string Name { get; set; }
        public List<DeviceChannelProfile> Channels { get; set; } = new();
    }
}
