/*
 * Describes an audio card; DisplayName falls back to an empty string when Id is null.
 */
namespace Calvavio.ErcDesigner.DataModels
{
    public class AudioCardModel
    {
        public string Id { get; set; }
        public bool IsAsio { get; set; }
        public int OutputCount { get; set; }

        public string DisplayName => 
            Id ?? "";
    }
}
