/*
 * Reports the operating system, the available audio cards and the audio input device names.
 */
namespace Calvavio.ErcBasics.Dtos;

public class DtoAudioCapabilities
{
    public string OperatingSystem { get; set; }
    public DtoAudioCard[] AudioCards { get; set; }
    public string[] AudioInputDevices { get; set; }
}
