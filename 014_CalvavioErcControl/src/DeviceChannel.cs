/*
 * Describes one addressable endpoint of a device driver: controller and variant ids, current
 * state, address, naming fields, Hue and board node details and an optional Modbus definition.
 * Drivers receive an array of these in DriverBase.Start and get one back in each output call, such
 * as SetOutput or Pulse. GetFullName builds a dotted name from a device id and the channel's own
 * fields.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Modbus;

namespace Calvavio.ErcControl
{
    public class DeviceChannel
    {
        public int ControllerId { get; set; }
        public int VariantId { get; set; }
        public int? CurrentState { get; set; }


        /// <summary>
        /// Id will be needed by Hue, Dmx.
        /// </summary>
        public int Id { get; set; }
        public string ObjectId { get; set; }
        public string? ExternalObjectName { get; set; }
        public int Address { get; set; }
        public string? GroupName { get; set; }

        /// <summary>
        /// Returns null for a blank device id. The last segment is ExternalObjectName, or the
        /// Address in invariant culture when that is blank, and GroupName is inserted when set;
        /// e.g. device "d1", group "g", address 5 and no external name gives "d1.g.5".
        /// </summary>
        public string? GetFullName(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return null;
            }

            var endpointName = string.IsNullOrWhiteSpace(ExternalObjectName)
                ? Address.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : ExternalObjectName;

            return string.IsNullOrWhiteSpace(GroupName)
                ? $"{deviceId}.{endpointName}"
                : $"{deviceId}.{GroupName}.{endpointName}";
        }


        // Hue rev2
        public ResourceType ResourceType { get; set; } //eLight oder eTree
        public LightType LightType { get; set; }
        public Guid HueDeviceId { get; set; }
        public string? HueDeviceType { get; set; } // z.B. „huebridge“
        public SmartObjectType ExternalObjectType { get; set; }  // distinct types

        // Calvavio2 platine
        public DeviceNodeType NodeType { get; set; }
        public string? NodeId { get; set; }   //z.B. nfc spieler 11 und 22 frequency

        public ModbusChannelDefinition? Modbus { get; set; }

        public DateTime? ZeroDetectedAt { get; set; }
    }
}
