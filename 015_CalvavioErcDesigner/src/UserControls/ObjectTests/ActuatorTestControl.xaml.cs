/*
 * Code-behind for the actuator test control. It only loads its XAML and has no logic of its own.
 */
using System.Windows;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.UserControls.ObjectTests;

/// <summary>
/// Interaction logic for ActuatorTestControl.xaml
/// </summary>
public partial class ActuatorTestControl
{
    public ActuatorTestControl()
    {
        this.InitializeComponent();
    }
}
