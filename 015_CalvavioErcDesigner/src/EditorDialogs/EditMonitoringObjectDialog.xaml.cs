using Calvavio.ErcDesigner.ViewModels;
using Calvavio.ErcDesigner.Helpers;

using System.Windows;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    /// <summary>
    /// Interaction logic for EditMonitoringObjectsDialog.xaml
    /// </summary>
    public partial class EditMonitoringObjectsDialog : Telerik.Windows.Controls.RadWindow
    {
        EditMonitoringObjectViewModel _model;
        //Full constructor
        internal EditMonitoringObjectsDialog (EditMonitoringObjectViewModel model)
        {
            _model = model;
            InitializeComponent();
            DataContext = _model;
        }

        #region Properties
        internal EditMonitoringObjectViewModel Model { get => _model; }
        #endregion Properties

        //Close Button
        private void BtnClose_Click (object sender, RoutedEventArgs e)
        {
            Close();
        }

        //Add Button: Add selected available object to selected item's list (Source property)
        private void AddButton_Click (object sender, RoutedEventArgs e)
        {
            DataModels.ObjectModel selectedObject = Model.ObjectPicker.SelectedObject;
            if (selectedObject != null)
                Model.Add(selectedObject);
        }
        //Remove Button: Remove selected item in the list itself from list.
        private void RemoveButton_Click (object sender, RoutedEventArgs e)
        {
            if (destListBox.SelectedItem != null)
                Model.Remove(destListBox.SelectedItem as DataModels.ObjectModel);
        }
    }
}
