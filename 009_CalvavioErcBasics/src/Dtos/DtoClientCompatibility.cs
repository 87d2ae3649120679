using Calvavio.ErcBasics.Types;

using System.Text.Json.Serialization;


namespace Calvavio.ErcBasics.Dtos
{
    /// <summary>
    /// Result of comparing client and server versions; the enum travels as its name because of the
    /// string converter.
    /// </summary>
    public class DtoClientCompatibility
    {
        /// <summary>
        /// Server version.
        /// </summary>
        public string ServerVersion { get; set; } = null!;

        /// <summary>
        /// Client version.
        /// </summary>
        public string ClientVersion { get; set; } = null!;

        /// <summary>
        /// Application role compared by the WebSocket endpoint.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ApplicationType ApplicationType { get; set; }

        /// <summary>
        /// Whether the DMX schema version and Client version are compatible.
        /// </summary>
        public bool IsCompatible { get; set; }

        /// <summary>
        /// Minimum Client version required by the current DMX schema version.
        /// </summary>
        public string MinimumClientVersion { get; set; } = null!;

        /// <summary>
        /// Server DMX schema version.
        /// </summary>
        public int DmxSchemaVersion { get; set; } = 2;

        /// <summary>
        /// Human-readable compatibility result.
        /// </summary>
        public string Message { get; set; } = null!;
    }
}
