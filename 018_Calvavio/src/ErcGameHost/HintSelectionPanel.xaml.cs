/*
 * A WPF panel lists the predefined hints for either the whole room or the currently active
 * puzzles, and lets the operator send one of them or a typed free-text hint through HintService.
 * Prepare sets the mode and builds the rows, and RebuildItems does nothing until it has run. While
 * the panel is loaded, it listens to the room model's hint and task collections and to each task's
 * PropertyChanged. On those changes it rebuilds the list and re-selects the previously selected
 * hint by reference. The selection code here makes either one hint row or the custom-text row
 * active, never both, and the internal keyboard helpers move, send or focus that selection.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcGameHost.Models;
using Calvavio.ErcGameHost.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Calvavio.ErcGameHost
{
    public partial class HintSelectionPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Only Prepare sets _mode and _isPrepared, so the panel has no meaningful mode until
        /// Prepare is called.
        /// </summary>
        private HintSelectionMode _mode;
        private bool _isPrepared;
        /// <summary>
        /// Guards against hooking the model events twice if Loaded fires again without a matching
        /// Unloaded in between.
        /// </summary>
        private bool _sourcesSubscribed;
        private string _title;
        private string _customHintText;
        private string _emptyMessage;
        private bool _customRowSelected;
        private Visibility _roomModeVisible = Visibility.Collapsed;
        private Visibility _emptyMessageVisible = Visibility.Collapsed;
        /// <summary>
        /// Set to the hint loaded by the last-hint button. It is kept only while the text box still
        /// holds exactly its SelectionDisplayText, so sending re-sends the original hint rather
        /// than a plain-text copy.
        /// </summary>
        private HintModel _customHintSource;
        /// <summary>
        /// Tasks whose PropertyChanged this panel has hooked. They are remembered so the handlers
        /// can be removed even after a task has left InteractiveTaskList.
        /// </summary>
        private readonly List<TaskModel> _subscribedTasks = new();

        public ObservableCollection<HintSelectionItemModel> Items { get; } = new();

        public HintSelectionPanel()
        {
            InitializeComponent();
            // Binds the XAML to this control's own properties.
            DataContext = this;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event RoutedEventHandler CloseRequested;
        public event RoutedEventHandler DesiredHeightChanged;

        public HintSelectionMode Mode => _mode;

        public string Title
        {
            get => _title;
            private set => SetField(ref _title, value);
        }

        public string CustomHintText
        {
            get => _customHintText;
            set => SetField(ref _customHintText, value);
        }

        public string EmptyMessage
        {
            get => _emptyMessage;
            private set => SetField(ref _emptyMessage, value);
        }

        public Visibility RoomModeVisible
        {
            get => _roomModeVisible;
            private set => SetField(ref _roomModeVisible, value);
        }

        public Visibility EmptyMessageVisible
        {
            get => _emptyMessageVisible;
            private set => SetField(ref _emptyMessageVisible, value);
        }

        public bool CustomRowSelected
        {
            get => _customRowSelected;
            private set => SetField(ref _customRowSelected, value);
        }

        public double DesiredPanelHeight
        {
            get
            {
                // An empty list still reserves one row, for the empty message. Worked examples:
                // Room mode with 3 items gives 58+72+198+18=346; Puzzle mode with 0 items gives
                // 58+66+18=142; Room mode with 6 items gives 544, which is capped to 430.
                var itemCount = Math.Max(Items.Count, 1);
                var rowHeight = 66;
                var height = 58 + (_mode == HintSelectionMode.Room ? 72 : 0) + (itemCount * rowHeight) + 18;
                return Math.Min(430, height);
            }
        }

        public void Prepare(HintSelectionMode mode)
        {
            _mode = mode;
            _isPrepared = true;
            Title = mode == HintSelectionMode.Room ? "ROOM HINTS" : "PUZZLE HINTS";
            RoomModeVisible = mode == HintSelectionMode.Room ? Visibility.Visible : Visibility.Collapsed;
            // Items persist across Prepare calls, so RebuildItems may still restore a hint that
            // was selected before this call.
            CustomRowSelected = false;
            RebuildItems();
        }

        private void ActivateCustomRow()
        {
            foreach (var item in Items)
            {
                item.IsSelected = false;
            }

            CustomRowSelected = true;
        }

        private void RebuildItems()
        {
            // Collection events that arrive before Prepare are ignored, because _mode is not yet
            // meaningful.
            if (!_isPrepared)
            {
                return;
            }

            // The selected hint is captured before Clear, because clearing discards the items that
            // carry the IsSelected flags. It is matched again by reference after the rebuild.
            var selectedHint = Items.FirstOrDefault(item => item.IsSelected)?.Hint;

            Items.Clear();

            if (_mode == HintSelectionMode.Room)
            {
                // Room hints are those not tied to any logic component, meaning their
                // RelatedLogicComponentId is null or empty.
                foreach (var hint in RoomManager.Instance.Model.AllHints.Where(h => string.IsNullOrEmpty(h.RelatedLogicComponentId)))
                {
                    Items.Add(CreateItem(hint, null));
                }

                EmptyMessage = "No predefined room hints are configured.";
            }
            else
            {
                // Active puzzles are ordered with the most recently activated first. Each puzzle's
                // hints are added as a group in that order, and each row is labelled with its
                // puzzle's title.
                var puzzles = RoomManager.Instance.Model.InteractiveTaskList
                    .Where(task => task.PresentationType == PresentationType.Puzzle && task.TaskState == TaskState.Active)
                    .OrderByDescending(task => task.ActivationTime)
                    .ToArray();

                foreach (var puzzle in puzzles)
                {
                    foreach (var hint in RoomManager.Instance.Model.AllHints.Where(h => h.RelatedLogicComponentId == puzzle.Id))
                    {
                        Items.Add(CreateItem(hint, puzzle.Title));
                    }
                }

                // The message tells apart having no active puzzle from having active puzzles
                // without hints.
                EmptyMessage = puzzles.Length == 0 ? "There are no active puzzles." : "The active puzzles have no predefined hints.";
            }

            EmptyMessageVisible = Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // If the previously selected hint is no longer listed, selectedItem is null and
            // SelectItem leaves every row unselected.
            if (selectedHint != null)
            {
                var selectedItem = Items.FirstOrDefault(item => ReferenceEquals(item.Hint, selectedHint));
                SelectItem(selectedItem);
            }

            // Raised after every rebuild, even when the row count is unchanged, so the host can
            // re-read DesiredPanelHeight.
            DesiredHeightChanged?.Invoke(this, new RoutedEventArgs());
        }

        private static HintSelectionItemModel CreateItem(HintModel hint, string puzzleName)
        {
            // The icon follows a fixed priority of video, then image, then audio, then text. A
            // hint that has both a video and an image gets the video icon.
            var typeIconPath =
                !string.IsNullOrEmpty(hint.VideoFile) ? "/Images/Icons/Video.png"
                : !string.IsNullOrEmpty(hint.ImageFile) ? "/Images/Icons/Image.png"
                : !string.IsNullOrEmpty(hint.AudioFile) ? "/Images/Icons/Audio.png"
                : "/Images/Icons/Text.png";

            return new HintSelectionItemModel(hint, puzzleName, typeIconPath);
        }

        private void SelectItem(HintSelectionItemModel selectedItem)
        {
            CustomRowSelected = false;

            foreach (var item in Items)
            {
                item.IsSelected = ReferenceEquals(item, selectedItem);
            }

            if (selectedItem != null)
            {
                // Deferred to Loaded priority so the ItemsControl has had a chance to generate the
                // container for the item. If no container exists yet, the item is simply not
                // scrolled into view.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (hintItemsControl.ItemContainerGenerator.ContainerFromItem(selectedItem) is FrameworkElement container)
                    {
                        container.BringIntoView();
                    }
                }), DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Returns false only when the list is empty.
        /// </summary>
        internal bool SelectNextHint()
        {
            return SelectRelativeHint(1);
        }

        internal bool SelectPreviousHint()
        {
            return SelectRelativeHint(-1);
        }

        /// <summary>
        /// A selected hint row takes precedence. Otherwise the typed text is sent, but only when
        /// the custom row is active and the text is not blank. The return value tells whether
        /// anything was sent.
        /// </summary>
        internal bool ShowSelectedHint()
        {
            var selectedItem = Items.FirstOrDefault(item => item.IsSelected);
            if (selectedItem != null)
            {
                HintService.Instance.ShowHint(selectedItem.Hint);
                return true;
            }

            if (!CustomRowSelected || string.IsNullOrWhiteSpace(CustomHintText))
            {
                return false;
            }

            SendCustomHint();
            return true;
        }

        internal void FocusCustomHintInput()
        {
            ActivateCustomRow();
            customHintTextBox.Focus();
            // Places the caret at the end of any existing text.
            customHintTextBox.CaretIndex = customHintTextBox.Text.Length;
        }

        private bool SelectRelativeHint(int direction)
        {
            if (Items.Count == 0)
            {
                return false;
            }

            var selectedItem = Items.FirstOrDefault(item => item.IsSelected);
            var currentIndex = selectedItem == null ? -1 : Items.IndexOf(selectedItem);
            int nextIndex;

            if (currentIndex < 0)
            {
                // With nothing selected, Next starts at the first row and Previous at the last
                // row.
                nextIndex = direction > 0 ? 0 : Items.Count - 1;
            }
            else
            {
                // Adding Count keeps the left operand non-negative when moving backwards, so the
                // selection wraps around. With 4 items: index 0 with -1 gives (0-1+4)%4=3, and
                // index 3 with +1 gives (3+1+4)%4=0.
                nextIndex = (currentIndex + direction + Items.Count) % Items.Count;
            }

            SelectItem(Items[nextIndex]);
            return true;
        }

        private void HintRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Each row's DataContext is its HintSelectionItemModel.
            if (sender is FrameworkElement element && element.DataContext is HintSelectionItemModel item)
            {
                SelectItem(item);
            }
        }

        private void CustomHintRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ActivateCustomRow();
        }

        private void CustomHintTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ActivateCustomRow();
        }

        private void SendHintButton_Click(object sender, RoutedEventArgs e)
        {
            // Sends that row's hint directly, whatever is currently selected, and stops the Click
            // from bubbling further.
            if (sender is FrameworkElement element && element.DataContext is HintSelectionItemModel item)
            {
                HintService.Instance.ShowHint(item.Hint);
                e.Handled = true;
            }
        }

        private void SendCustomHintButton_Click(object sender, RoutedEventArgs e)
        {
            SendCustomHint();
        }

        private void SendCustomHint()
        {
            if (!string.IsNullOrWhiteSpace(CustomHintText))
            {
                // Unedited last-hint text re-sends the original HintModel. Any other text goes out
                // as a custom hint. In both cases the link and the text box are cleared
                // afterwards.
                if (_customHintSource != null && CustomHintText == _customHintSource.SelectionDisplayText)
                {
                    HintService.Instance.ShowHint(_customHintSource);
                }
                else
                {
                    HintService.Instance.ShowCustomHint(CustomHintText);
                }

                _customHintSource = null;
                CustomHintText = string.Empty;
            }
        }

        private void ClearCustomHintButton_Click(object sender, RoutedEventArgs e)
        {
            _customHintSource = null;
            CustomHintText = string.Empty;
            ActivateCustomRow();
            customHintTextBox.Focus();
        }

        private void LastHintButton_Click(object sender, RoutedEventArgs e)
        {
            // A null LastHint also clears any earlier link, and nothing else changes.
            _customHintSource = HintService.Instance.LastHint;
            if (_customHintSource == null)
            {
                return;
            }

            CustomHintText = _customHintSource.SelectionDisplayText;
            ActivateCustomRow();
            customHintTextBox.Focus();
            customHintTextBox.CaretIndex = customHintTextBox.Text.Length;
        }

        private void CustomHintTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Once the text differs from the linked hint, the link is dropped for good. Typing the
            // same text back in does not restore it.
            if (_customHintSource != null && customHintTextBox.Text != _customHintSource.SelectionDisplayText)
            {
                _customHintSource = null;
            }

            // TextChanged may fire while the XAML is still loading, before sendCustomHintButton
            // has been assigned.
            if (sendCustomHintButton != null)
            {
                sendCustomHintButton.IsEnabled = !string.IsNullOrWhiteSpace(customHintTextBox.Text);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, new RoutedEventArgs());
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Keeps the designer from touching the RoomManager singleton.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            SubscribeSources();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            // Releases every handler on the long-lived model so that it stops calling into this
            // panel once it is unloaded.
            UnsubscribeSources();
        }

        private void SubscribeSources()
        {
            if (_sourcesSubscribed)
            {
                return;
            }

            _sourcesSubscribed = true;
            RoomManager.Instance.Model.AllHints.CollectionChanged += SourceCollectionChanged;
            RoomManager.Instance.Model.InteractiveTaskList.CollectionChanged += SourceCollectionChanged;
            // Hooks the tasks that are already present. Later additions are picked up through
            // SourceCollectionChanged.
            RefreshTaskSubscriptions();
        }

        private void UnsubscribeSources()
        {
            if (!_sourcesSubscribed)
            {
                return;
            }

            _sourcesSubscribed = false;
            RoomManager.Instance.Model.AllHints.CollectionChanged -= SourceCollectionChanged;
            RoomManager.Instance.Model.InteractiveTaskList.CollectionChanged -= SourceCollectionChanged;

            foreach (var task in _subscribedTasks)
            {
                task.PropertyChanged -= Task_PropertyChanged;
            }

            _subscribedTasks.Clear();
        }

        private void SourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Either collection may have changed, so task subscriptions are refreshed first and
            // the list is rebuilt afterwards.
            RefreshTaskSubscriptions();
            RebuildItems();
        }

        private void RefreshTaskSubscriptions()
        {
            // All handlers are removed before re-adding them, so no task ends up subscribed twice
            // and removed tasks are released.
            foreach (var task in _subscribedTasks)
            {
                task.PropertyChanged -= Task_PropertyChanged;
            }

            _subscribedTasks.Clear();

            foreach (var task in RoomManager.Instance.Model.InteractiveTaskList)
            {
                task.PropertyChanged += Task_PropertyChanged;
                _subscribedTasks.Add(task);
            }
        }

        private void Task_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Task state has no effect on the room-hint list.
            if (_mode != HintSelectionMode.Puzzle)
            {
                return;
            }

            // Only these two properties affect the puzzle filter and its ordering.
            if (e.PropertyName == nameof(TaskModel.TaskState) || e.PropertyName == nameof(TaskModel.ActivationTime))
            {
                RebuildItems();
            }
        }

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Raises PropertyChanged only on an actual change and returns whether the value
            // changed.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
