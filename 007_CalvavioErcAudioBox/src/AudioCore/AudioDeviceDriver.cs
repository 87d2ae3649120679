/*
 * Abstract base that stores a card id and output channel count; subclasses supply initialization,
 * per-channel bus lookup and disposal, and may react to the mute override.
 */
using System;

namespace Calvavio.ErcAudioBox.AudioCore {
    public abstract class AudioDeviceDriver : IDisposable {

        public string AudioCardId { get; }
        public int OutputChannelCount { get; }
        protected bool AudioMuteOverride { get; private set; }

        protected AudioDeviceDriver( string audioCardId, int outputChannelCount ) {
            AudioCardId = audioCardId;
            OutputChannelCount = outputChannelCount;
        }

        /// <summary>
        /// The hook runs before the flag is stored, so it still sees the previous value, and the
        /// flag stays unchanged if the hook throws.
        /// </summary>
        internal void SetAudioMuteOverride( bool muted ) {
            ApplyAudioMuteOverride( muted );
            AudioMuteOverride = muted;
        }

        protected virtual void ApplyAudioMuteOverride( bool muted ) { }
        public abstract void Initialize();
        public abstract OutputBus GetOrCreateOutputBus( int outputChannel );
        public abstract void Dispose();
    }
}
