/*
 * Extension test that counts a device type as a box when its integer value is below 100.
 */
using Calvavio.ErcPrimitives.Types;

namespace Calvavio.ErcDesigner.Helpers
{
    static class DeviceTypeHelper
    {
        public static bool IsBox(this DeviceType deviceType)
        {
            return (int)deviceType < 100;
        }
    }
}
