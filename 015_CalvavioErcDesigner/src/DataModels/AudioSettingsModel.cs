/*
 * Describes one audio card's output count, master volume and enabled state, with display strings
 * that bindings refresh when the count or the volume changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.DataModels
{
    public class AudioSettingsModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Defaults to two outputs; zero or less is shown as Unavailable.
        /// </summary>
        private int _audioOutputCount = 2;

        /// <summary>
        /// Changing it raises no notice, so the display strings refresh only when the count or the
        /// volume is set.
        /// </summary>
        public string AudioCardId { get; set; }
        public int AudioOutputCount
        {
            get => _audioOutputCount;
            set
            {
                if (_audioOutputCount == value)
                {
                    return;
                }
                _audioOutputCount = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AudioOutputCount)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConfigurationDisplayName)));
            }
        }
        /// <summary>
        /// Example: card id X with count 2 gives "X (ch=2)"; with count 0 it gives "X
        /// (Unavailable)".
        /// </summary>
        public string DisplayName => AudioOutputCount > 0
            ? $"{AudioCardId} (ch={AudioOutputCount})"
            : AudioCardId + " (Unavailable)";
        /// <summary>
        /// Example: count 2 and volume 100 give "X (ch=2, vol:100%)"; count 0 gives "X
        /// (Unavailable, vol:100%)".
        /// </summary>
        public string ConfigurationDisplayName =>
            $"{AudioCardId} ({(AudioOutputCount <= 0 ? "Unavailable" : $"ch={AudioOutputCount}")}, vol:{MasterVolume}%)";
        public bool Enabled { get; set; } = true;
        private int _masterVolume = 100;
        public int MasterVolume
        {
            get => _masterVolume;
            set
            {
                // Equal values return early so no notice fires; any int is accepted.
                if (_masterVolume == value)
                {
                    return;
                }
                _masterVolume = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MasterVolume)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConfigurationDisplayName)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
