/*
 * Holds one audio card's identifier, ASIO flag, device index, output count and detection status.
 */
namespace Calvavio.ErcAudioBox.Models;

public class AudioCardModel
{
    public string Id { get; set; }
    public bool IsAsio { get; set; }
    public int DeviceIndex { get; set; }
    public int OutputCount { get; set; }
    public string DetectionStatus { get; set; }
}
