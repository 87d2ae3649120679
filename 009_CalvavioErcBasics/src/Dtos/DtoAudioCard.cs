/*
 * Describes one audio card: its id, name, ASIO flag and output count.
 */
namespace Calvavio.ErcBasics.Dtos
{
    public class DtoAudioCard
    {
        public string AudioCardId { get; set; }
        public string AudioCardName { get; set; }
        public bool IsAsio { get; set; }
        public int OutputCount { get; set; }
    }
}
