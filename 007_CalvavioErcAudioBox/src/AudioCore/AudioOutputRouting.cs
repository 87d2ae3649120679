/*
 * Immutable record whose card id, channel index and mode are set once in the constructor, with no
 * checks on their values.
 */
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcAudioBox.AudioCore {
    public sealed class AudioOutputRouting {
        public string AudioCardId { get; }
        public int ChannelIndex { get; }
        public AudioRoutingMode Mode { get; }

        public AudioOutputRouting( string audioCardId, int channelIndex, AudioRoutingMode mode ) {
            ChannelIndex = channelIndex;
            Mode = mode;
            AudioCardId = audioCardId;
        }
    }
}
