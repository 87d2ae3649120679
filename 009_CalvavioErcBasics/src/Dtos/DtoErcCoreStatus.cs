using Calvavio.ErcBasics.Types;

using System.Text.Json.Serialization;


namespace Calvavio.ErcBasics.Dtos
{
    /// <summary>
    /// Status record of ERC Core; ErcMode is serialized as its name.
    /// </summary>
    public class DtoErcCoreStatus
    {
        /// <summary>
        /// Current ERC Core software version.
        /// </summary>
        public string Version { get; set; } = null!;

        /// <summary>
        /// Current ERC mode.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ErcMode ErcMode { get; set; }

        /// <summary>
        /// Whether the ERC Core room is using a released configuration.
        /// </summary>
        public bool UsingReleasedConfig { get; set; }

        /// <summary>
        /// Room name currently configured in ERC Core.
        /// </summary>
        public string RoomName { get; set; } = null!;

        /// <summary>
        /// Latest room/configuration load error in otherwise empty mode.
        /// </summary>
        public string? ConfigurationLoadError { get; set; }
    }
}
