/*
 * Code-behind for a panel that lists microphone routing destinations as selectable rows and tracks
 * one selected routing id. Prepare or RefreshChoices rebuilds the rows from MicrophoneService and
 * returns a height for the host to size the panel. SelectRelative moves the selection with
 * wrap-around, for keyboard-style stepping. A click marks a row selected and raises
 * DestinationSelected with its id. CloseRequested only forwards the close button.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcGameHost.Services;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcGameHost
{
    public partial class MicrophoneSelectionPanel : UserControl
    {
        public MicrophoneSelectionPanel()
        {
            InitializeComponent();
        }

        public event RoutedEventHandler? CloseRequested;
        internal event Action<string>? DestinationSelected;

        internal string? SelectedRoutingId { get; private set; }

        internal double Prepare()
        {
            var height = RefreshChoices();
            // RefreshChoices clears the selection when the old id is gone, so this falls back to
            // the first row. With an empty list it stays null.
            if (SelectedRoutingId == null)
                SelectRow(choices.Items.OfType<Choice>().FirstOrDefault());
            return height;
        }

        internal double RefreshChoices()
        {
            var microphone = MicrophoneService.Instance;
            choices.ItemsSource = microphone.Available
                .Select(destination => new Choice(destination.Id, microphone.GroupName(destination), destination.Name))
                .ToArray();

            // This keeps the previous choice across a rebuild when its id still exists. Otherwise
            // SelectRow(null) clears SelectedRoutingId.
            SelectRow(choices.Items.OfType<Choice>().FirstOrDefault(item => item.Id == SelectedRoutingId));
            emptyMessage.Visibility = choices.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Each row is 58 high plus 8 of vertical margin, so 66 per row. Zero items still count
            // as one row, which gives 142. Three items give 274. Six give 472, which is capped at
            // 430.
            return Math.Min(430, 76 + 66 * Math.Max(1, choices.Items.Count));
        }

        internal void SelectRelative(int direction)
        {
            var items = choices.Items.OfType<Choice>().ToArray();
            if (items.Length == 0) return;

            var index = Array.FindIndex(items, item => item.Id == SelectedRoutingId);
            // With no current selection, stepping forward starts at the first row and stepping
            // back starts at the last. Adding the length keeps the modulo non-negative: with 4
            // items, index 0 and direction -1 give (0-1+4)%4 = 3.
            var next = index < 0
                ? (direction > 0 ? 0 : items.Length - 1)
                : (index + direction + items.Length) % items.Length;

            SelectRow(items[next]);
            (choices.ItemContainerGenerator.ContainerFromIndex(next) as FrameworkElement)?.BringIntoView();
        }

        private void SelectRow(Choice? selected)
        {
            SelectedRoutingId = selected?.Id;
            // Passing null deselects every row. Matching is by reference, so duplicate ids never
            // mark two rows.
            foreach (Choice item in choices.Items)
                item.SetSelected(ReferenceEquals(item, selected));
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, e);

        private void Destination_Click(object sender, RoutedEventArgs e)
        {
            // The DataContext is the Choice bound into the row template.
            if (sender is Button { DataContext: Choice selected })
            {
                SelectRow(selected);
                DestinationSelected?.Invoke(selected.Id);
            }
        }

        private sealed class Choice(string id, string group, string name) : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            public string Id => id;
            public string Group => group;
            public string Name => name;
            public string Label => Group + " · " + Name;
            public bool IsSelected { get; private set; }

            public void SetSelected(bool selected)
            {
                // PropertyChanged is raised only on a real change. It drives the template trigger
                // that bolds the selected row.
                if (IsSelected == selected) return;
                IsSelected = selected;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }
}
