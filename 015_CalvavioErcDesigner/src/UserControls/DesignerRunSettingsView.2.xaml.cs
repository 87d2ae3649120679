/*
 * Loads the XAML-defined content; the view adds no logic beyond its markup.
 */
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls
{
    public partial class DesignerRunSettingsView : UserControl
    {
        public DesignerRunSettingsView()
        {
            InitializeComponent();
        }
    }
}
