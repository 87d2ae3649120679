using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.ObjectTests;

/// <summary>
/// Interaction logic for InputTestControl.xaml
/// </summary>
public partial class InputTestControl : UserControl
{
    public InputTestControl()
    {
        InitializeComponent();
    }
}
