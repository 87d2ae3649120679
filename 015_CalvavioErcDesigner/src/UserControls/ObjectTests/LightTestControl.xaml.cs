/*
 * Code-behind for the light test control. It just loads the XAML layout and has no handlers of its
 * own.
 */
using System.Windows;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.UserControls.ObjectTests;

/// <summary>
/// Interaction logic for LightTestControl.xaml
/// </summary>
public partial class LightTestControl
{
    public LightTestControl()
    {
        this.InitializeComponent();
    }
}
