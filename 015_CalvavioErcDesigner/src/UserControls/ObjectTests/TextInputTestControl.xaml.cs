using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.ObjectTests;

/// <summary>
/// Interaction logic for TextInputTestControl.xaml
/// </summary>
public partial class TextInputTestControl : UserControl
{
    public TextInputTestControl()
    {
        InitializeComponent();
    }
}
