/*
 * Handles the New and Delete buttons above the DMX group grid. Creation and removal go through
 * ObjectManagement, and the item to delete comes from the shared RoomDirector instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcBasics.Types;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner
{
    public partial class DmxGroupViewer : UserControl
    {
        public DmxGroupViewer()
        {
            InitializeComponent();
        }

        private void NewButton_Click(object sender, RoutedEventArgs e)
        {
            var newObject = ObjectManagement.ShowNew(this);

            if (newObject != null)
            {
                // Scrolling only follows a successful create. The cast picks the overload with a
                // finished-scroll callback, and null means nothing runs afterwards.
                dmxGroupGrid.ScrollIntoViewAsync(newObject, (Action<FrameworkElement>)null);
            }
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // The target is the DmxGroupViewModel's selected item, not a value read from the grid.
            ObjectManagement.Delete(RoomDirector.Instance, RoomDirector.Instance.DmxGroupViewModel.SelectedItem);
        }
    }
}
