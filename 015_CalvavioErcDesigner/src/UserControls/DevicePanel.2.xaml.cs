/*
 * Loads the XAML-defined panel content; the control adds no behaviour beyond its markup.
 */
using Calvavio.ErcDesigner.DataModels;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls
{
    public partial class DevicePanel : UserControl
    {
        public DevicePanel()
        {
            InitializeComponent();
        }
    }
}
