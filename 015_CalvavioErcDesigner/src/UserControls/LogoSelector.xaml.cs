using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls;

/// <summary>
/// A user control for selecting a logo.
/// </summary>
public partial class LogoSelector : UserControl
{
    // Initialization
    public LogoSelector()
    {
        InitializeComponent();
    }
}
