using Calvavio.ErcBasics.Types;

using System.Text.Json.Serialization;


namespace Calvavio.ErcBasics.Dtos
{
    /// <summary>
    /// Values travel as text; DataType tells the receiver how to parse Value with TypeHelper.
    /// </summary>
    public class DtoDataPointStatus
    {
        /// <summary>
        /// ID of the object, that's associated with that status.
        /// </summary>
        public string ObjectId { get; set; } = null!;

        /// <summary>
        /// Type of the object that's accociated with that status.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ResourceType ResourceType { get; set; }

        /// <summary>
        /// Value as string.
        /// </summary>
        public string Value { get; set; } = null!;

        /// <summary>
        /// Active digital output pulse, if the value comes from a pulsed Logic DigitalOut.
        /// </summary>
        public DtoOutputPulse? OutputPulse { get; set; }

        /// <summary>
        /// Data type of the value.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public DataType DataType { get; set; }
    }
}
