/*
 * Adds, edits and deletes DMX channel entries in the bound view model through a modal
 * EditDmxChannelDialog. New and Edit build an EditDmxChannelViewModel from a working entry plus
 * the other entries, apply vm.Entry only when the dialog returns true, then select it in
 * channelGrid. Delete removes the selected entry at once, without a dialog.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.ViewModels;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls
{
    /// <summary>Grid + buttons for a DMX channel list (the per-channel meaning/range editor).</summary>
    public partial class DmxChannelListEditor : UserControl
    {
        public DmxChannelListEditor()
        {
            InitializeComponent();
        }

        private DmxChannelListViewModel Model => DataContext as DmxChannelListViewModel;

        private void New_Click(object sender, RoutedEventArgs e)
        {
            if (Model == null) return;

            // Pick an unused default name.
            int n = 1;
            while (Model.Entries.Any(c => c.Name == $"Channel{n}")) n++;

            // With Channel1 and Channel2 already taken, the loop stops at n = 3 and the entry is
            // named Channel3; its Offset starts at Model.Span, and all current entries go along as
            // the others.
            var vm = new EditDmxChannelViewModel(
                new CfgDmxChannelDefinition { Name = $"Channel{n}", Offset = Model.Span },
                Model.Entries);

            if (new EditDmxChannelDialog(vm) { Owner = Application.Current?.MainWindow }.ShowDialog() == true)
            {
                Model.Entries.Add(vm.Entry);
                channelGrid.SelectedItem = vm.Entry;
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            var selected = Model?.SelectedEntry;
            if (selected == null) return;

            // The edited entry is left out of others so it is not compared with itself.
            var others = Model.Entries.Where(c => c != selected);
            var vm = new EditDmxChannelViewModel(selected, others);

            if (new EditDmxChannelDialog(vm) { Owner = Application.Current?.MainWindow }.ShowDialog() == true)
            {
                // Replace swaps in vm.Entry, which need not be the same object as selected, and
                // the grid then selects the new one.
                Model.Replace(selected, vm.Entry);
                channelGrid.SelectedItem = vm.Entry;
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var selected = Model?.SelectedEntry;
            // With no view model or no selection, nothing is removed.
            if (selected != null) Model.Entries.Remove(selected);
        }
    }
}
