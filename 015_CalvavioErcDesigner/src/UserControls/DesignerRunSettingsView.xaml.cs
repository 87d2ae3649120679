/*
 * Code-behind for the run settings view; its constructor only loads the XAML.
 */
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls;

public partial class DesignerRunSettingsView : UserControl
{
    public DesignerRunSettingsView()
    {
        InitializeComponent();
    }
}
