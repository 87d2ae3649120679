/*
 * Code-behind for the audio routing view; the constructor only loads its markup.
 */
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.UserControls
{
    public partial class AudioRoutingControl
    {
        public AudioRoutingControl()
        {
            InitializeComponent();
        }
    }
}
