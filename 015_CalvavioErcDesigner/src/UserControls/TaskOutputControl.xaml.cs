/*
 * Code-behind for a task output control. It only loads its XAML and adds no logic.
 */
using System.Windows;
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace Calvavio.ErcDesigner.UserControls;

/// <summary>
/// Interaction logic for TaskOutputControl.xaml
/// </summary>
public partial class TaskOutputControl : UserControl
{
    public TaskOutputControl()
    {
        InitializeComponent();
    }
}
