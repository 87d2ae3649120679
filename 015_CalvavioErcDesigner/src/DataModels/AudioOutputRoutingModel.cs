/*
 * Pairs an audio output number with its routing mode.
 */
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcDesigner.DataModels
{
    public class AudioOutputRoutingModel
    {
        public int OutputNumber { get; set; }
        public AudioRoutingMode Mode { get; set; }
    }
}
