/*
 * Hosts a RoomAssignmentViewModel built on the shared RoomDirector instance and keeps its Subject
 * in step with the panel's Subject dependency property. Clicking to add a subgroup asks for a name
 * in a modal dialog and hands the name to the view model. The name is refused if the selected
 * object changed while the dialog was open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.EditorDialogs;
using ErcDirector = Calvavio.ErcDesigner.RoomDirector;
using Calvavio.ErcDesigner.ViewModels;
using Application = System.Windows.Application;
using UserControl = System.Windows.Controls.UserControl;

namespace Calvavio.ErcDesigner.UserControls;

/// <summary>
/// Interaction logic for OrganizationAssignmentPanel.xaml
/// </summary>
public partial class OrganizationAssignmentPanel : UserControl
{
    /// <summary>
    /// Every change to Subject, including one made by a binding, reaches the view model through
    /// SubjectChanged.
    /// </summary>
    public static readonly DependencyProperty SubjectProperty = DependencyProperty.Register("Subject",
        typeof(ObjectModel), typeof(OrganizationAssignmentPanel), new PropertyMetadata(null, SubjectChanged));

    public ObjectModel? Subject
    {
        get => (ObjectModel?)GetValue(SubjectProperty);
        set => SetValue(SubjectProperty, value);
    }

    private readonly RoomAssignmentViewModel _model;

    public OrganizationAssignmentPanel()
    {
        InitializeComponent();

        _model = new RoomAssignmentViewModel(ErcDirector.Instance);
        this.assignmentContent.DataContext = _model;
        // Copies any Subject that was already set, because changes raised before _model existed
        // were skipped by SubjectChanged.
        _model.Subject = Subject;
    }

    private static void SubjectChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var panel = (OrganizationAssignmentPanel)sender;
        var model = panel._model;
        // This callback can run before the constructor has assigned _model, so a null model is
        // skipped.
        if (model != null)
        {
            model.Subject = e.NewValue as ObjectModel;
        }
    }

    private void NewSubgroup_Click(object sender, RoutedEventArgs e)
    {
        if (_model.CanEdit == false)
        {
            return;
        }

        var expectedSubject = Subject;
        var dialog = new RoomOrganizationNameDialog("New Subgroup", "", name =>
        {
            // The callback runs after the user confirms a name. Throwing here stops a subgroup
            // from being created under an object other than the one selected when the dialog
            // opened.
            if (!ReferenceEquals(Subject, expectedSubject))
            {
                throw new InvalidOperationException("The selected object has changed.");
            }

            _model.CreateSubgroup(name);
        });

        // Falls back to the application's main window when the panel is not inside a window.
        dialog.Owner = System.Windows.Window.GetWindow(this) ?? Application.Current?.MainWindow;
        dialog.ShowDialog();
    }
}
