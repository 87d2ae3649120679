/*
 * Routing for one audio card: the card id and an observable list of its outputs' modes.
 */
using System.Collections.ObjectModel;

namespace Calvavio.ErcDesigner.DataModels
{
    public class AudioOutputSettings
    {
        public string AudioCardId { get; set; } = null;
        public ObservableCollection<AudioOutputRoutingModel> AudioOutputs { get; private set; } = new ObservableCollection<AudioOutputRoutingModel>();
    }
}
