/*
 * Code-behind for the script function builder panel. It only forwards Insert button clicks as the
 * InsertRequested event, leaving the actual insertion to whichever subscriber handles it.
 */
using System;
using System.Windows;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews;

/// <summary>
/// Interaction logic for ScriptFunctionBuilderView.xaml
/// </summary>
public partial class ScriptFunctionBuilderView
{
    public ScriptFunctionBuilderView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Raised when the Insert button is clicked.
    /// </summary>
    public event EventHandler? InsertRequested;

    private void InsertButton_Click(object sender, RoutedEventArgs e)
    {
        // With no subscribers the click does nothing.
        this.InsertRequested?.Invoke(this, EventArgs.Empty);
    }
}
