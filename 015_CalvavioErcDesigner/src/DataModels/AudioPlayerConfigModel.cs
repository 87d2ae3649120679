/*
 * Holds input settings and per-card output routing, and converts the routing into configuration
 * arrays.
 */
using Calvavio.ErcBasics.Config;
using System.Collections.ObjectModel;
using System.Linq;

namespace Calvavio.ErcDesigner.DataModels
{
    public class AudioPlayerConfigModel
    {
        public AudioInputSettings AudioInputSettings { get; set; } = null;
        public ObservableCollection<AudioOutputSettings> AudioOutputSettingsList { get; private set; } = new ObservableCollection<AudioOutputSettings>();

        /// <summary>
        /// Copies each card and each of its outputs into new config objects in list order; an empty
        /// list gives an empty array, and AudioInputSettings is not included.
        /// </summary>
        internal CfgAudioOutputSettings[] ToOutputConfiguration()
        {
            return AudioOutputSettingsList.Select(card => new CfgAudioOutputSettings()
            {
                AudioCardId = card.AudioCardId,
                AudioOutputs = card.AudioOutputs.Select(output => new CfgAudioOutputRouting()
                {
                    OutputNumber = output.OutputNumber,
                    Mode = output.Mode
                }).ToArray(),
            }).ToArray();
        }
    }
}
