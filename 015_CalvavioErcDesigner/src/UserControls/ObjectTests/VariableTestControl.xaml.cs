using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.ObjectTests;

/// <summary>
/// Interaction logic for VariableTestControl.xaml
/// </summary>
public partial class VariableTestControl : UserControl
{
    public VariableTestControl()
    {
        InitializeComponent();
    }
}
