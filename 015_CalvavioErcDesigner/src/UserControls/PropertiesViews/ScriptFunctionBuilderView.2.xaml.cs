/*
 * Raises InsertRequested with no data when the insert button is clicked; if nothing is subscribed,
 * the click has no effect.
 */
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews;

public partial class ScriptFunctionBuilderView : UserControl
{
    public ScriptFunctionBuilderView()
    {
        InitializeComponent();
    }

    public event EventHandler? InsertRequested;

    private void InsertButton_Click(object sender, RoutedEventArgs e)
    {
        InsertRequested?.Invoke(this, EventArgs.Empty);
    }
}
