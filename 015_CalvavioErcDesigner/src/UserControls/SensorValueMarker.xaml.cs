/*
 * Code-behind for a marker control. It only loads its XAML and adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace Calvavio.ErcDesigner.UserControls;
/// <summary>
/// Interaction logic for SensorValueMarker.xaml
/// </summary>
public partial class SensorValueMarker : UserControl
{
    public SensorValueMarker()
    {
        InitializeComponent();
    }
}
