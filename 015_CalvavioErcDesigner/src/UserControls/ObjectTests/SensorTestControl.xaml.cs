using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.ObjectTests;

/// <summary>
/// Interaction logic for SensorTestControl.xaml
/// </summary>
public partial class SensorTestControl : UserControl
{
    public SensorTestControl()
    {
        InitializeComponent();
    }
}
