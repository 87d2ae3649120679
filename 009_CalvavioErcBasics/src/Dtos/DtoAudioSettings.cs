/*
 * Carries an audio card id, which is null until set despite null!, and a double master volume.
 */
namespace Calvavio.ErcBasics.Dtos;

public class DtoAudioSettings
{
    public string AudioCardId { get; set; } = null!;
    public double MasterVolume { get; set; }
}
