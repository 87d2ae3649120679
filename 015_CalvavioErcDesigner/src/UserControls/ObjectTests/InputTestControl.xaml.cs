/*
 * Code-behind for the input test control. It only loads its XAML and adds no behaviour.
 */
using System.Windows;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.UserControls.ObjectTests;

/// <summary>
/// Interaction logic for InputTestControl.xaml
/// </summary>
public partial class InputTestControl
{
    public InputTestControl()
    {
        this.InitializeComponent();
    }
}
