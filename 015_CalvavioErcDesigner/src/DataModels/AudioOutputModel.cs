/*
 * Pairs an audio output number with its volume level.
 */
namespace Calvavio.ErcDesigner.DataModels
{
    public class AudioOutputModel
    {
        public int OutputNumber { get; set; }
        public int Volume { get; set; }
    }
}
