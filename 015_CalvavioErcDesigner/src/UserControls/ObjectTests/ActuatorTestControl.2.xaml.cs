using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.ObjectTests;

/// <summary>
/// Interaction logic for ActuatorTestControl.xaml
/// </summary>
public partial class ActuatorTestControl : UserControl
{
    public ActuatorTestControl()
    {
        InitializeComponent();
    }
}
