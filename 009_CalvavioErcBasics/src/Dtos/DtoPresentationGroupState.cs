using Calvavio.ErcBasics.Types;

using System.Text.Json.Serialization;


namespace Calvavio.ErcBasics.Dtos
{
    /// <summary>
    /// State of one presentation group, sent with its state as a name.
    /// </summary>
    public class DtoPresentationGroupState
    {
        public string GroupId { get; set; } = null!;
        public bool HasFlowElements { get; set; }

        [JsonConverter(typeof(JsonStringEnumConverter))]
        public PresentationGroupState State { get; set; }

        /// <summary>
        /// Order in which the group turned on (1 for the first); 0 while it is off.
        /// </summary>
        public long ActivationOrder { get; set; }
    }
}
