using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.ObjectTests;

/// <summary>
/// Interaction logic for LightTestControl.xaml
/// </summary>
public partial class LightTestControl : UserControl
{
    public LightTestControl()
    {
        InitializeComponent();
    }
}
