using Calvavio.ErcBasics.Types;

using System.Text.Json.Serialization;


namespace Calvavio.ErcBasics.Dtos
{
    /// <summary>
    /// Task state per object; IsOnPlayableRoute defaults to true so normal games need not set it.
    /// </summary>
    public class DtoTaskStatus
    {
        /// <summary>
        /// ID of the object, mapped to the state.
        /// </summary>
        public string Id { get; set; } = null!;

        /// <summary>
        /// Task state of the object.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public TaskState TaskState { get; set; }

        /// <summary>
        /// True, if the device is "on".
        /// </summary>
        public bool IsOn { get; set; }

        /// <summary>
        /// Timespan of "on"-time.
        /// </summary>
        public TimeSpan ActivationTime { get; set; }

        /// <summary>
        /// Whether this logic item can still be reached by the active final-experience branch.
        /// For normal games every logic item remains playable.
        /// </summary>
        public bool IsOnPlayableRoute { get; set; } = true;

        /// <summary>
        /// True when an emergency button turned the control on.
        /// </summary>
        public bool ActivatedByEmergencyButton { get; set; }
    }
}
