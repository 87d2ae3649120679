using Calvavio.ErcDesigner.Services;
using Calvavio.ErcDesigner.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls;

/// <summary>
/// Interaction logic for ObjectPickerControl.xaml
/// </summary>
public partial class ObjectPickerControl : UserControl
{
    public static readonly DependencyProperty AllowObjectDragProperty =
        DependencyProperty.Register(nameof(AllowObjectDrag), typeof(bool), typeof(ObjectPickerControl),
            new PropertyMetadata(false));

    public bool AllowObjectDrag
    {
        get => (bool)GetValue(AllowObjectDragProperty);
        set => SetValue(AllowObjectDragProperty, value);
    }

    public event EventHandler<ObjectPickerObjectEventArgs>? ObjectActivated;

    /// <summary>
    /// Selects and activates the given choice, as a double-click would.
    /// </summary>
    internal bool ActivateChoice(ObjectPickerChoice? choice)
    {
        if (!IsEnabled || choice is null || Model?.Choices.Contains(choice) != true || ObjectActivated is null)
        {
            return false;
        }
        Model.SelectedChoice = choice;
        ObjectActivated.Invoke(this, new ObjectPickerObjectEventArgs(choice.Item));
        return true;
    }
    
    private void ObjectList_MouseDown(object? sender, MouseButtonEventArgs e)
    {
        _dragChoice = null;

        // Find the list item under the cursor
        var source = e.OriginalSource as DependencyObject;
        while (source != null && source is not RadListBoxItem)
        {
            source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
        }
        if (!IsEnabled || source is not RadListBoxItem { DataContext: ObjectPickerChoice choice })
        {
            return;
        }

        // A double click activates the object directly instead of starting a drag
        if (e.ClickCount == 2 && ActivateChoice(choice))
        {
            e.Handled = true;
            return;
        }

        if (!AllowObjectDrag)
        {
            return;
        }

        // Remember the pressed item so that a drag can be started from it
        _dragChoice = choice;
        _dragOrigin = e.GetPosition(objectList);
    }

    private void ObjectList_MouseUp(object? sender, MouseButtonEventArgs e)
    {
        _dragChoice = null;
    }

    private void ObjectList_MouseMove(object? sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || !IsEnabled || !AllowObjectDrag)
        {
            _dragChoice = null;
            return;
        }
        if (_dragChoice is null || Model?.Choices.Contains(_dragChoice) != true)
        {
            return;
        }
        var delta = e.GetPosition(objectList) - _dragOrigin;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        var choice = _dragChoice;
        _dragChoice = null;

        // Remember the dragged object so that it can be added to the timeline directly
        Model.SelectedChoice = choice;
        e.Handled = true;
        DragDrop.DoDragDrop(objectList,
            new DataObject(typeof(TimelineObjectDrag), new TimelineObjectDrag(Model, choice.Item)), DragDropEffects.Copy);
    }

    public bool UseList
    {
        get => (bool)GetValue(UseListProperty);
        set => SetValue(UseListProperty, value);
    }
    public static readonly System.Windows.DependencyProperty UseListProperty =
        System.Windows.DependencyProperty.Register(nameof(UseList), typeof(bool), typeof(ObjectPickerControl),
        new PropertyMetadata(false));

    // variables for drag-and-drop
    // Stores the object that is being dragged, if any
    private ObjectPickerChoice? _dragChoice;
    // Mouse position when dragging started
    private Point _dragOrigin;

    //
    // Initialization
    //

    public ObjectPickerControl()
    {
        InitializeComponent();

        Loaded += (_, _) =>
        {
            // Subscribe for catalog changes
            WeakEventManager<RoomOrganizationTracker, EventArgs>.AddHandler(RoomDirector.Instance.OrganizationTracker,
                nameof(RoomOrganizationTracker.Changed), CatalogChanged);

            // (Re)build the candidate list, e.g. when a cached control is reused for a different object type
            Model?.RebuildCandidates();

            // Focus the search box if that is the active mode
            if (Model?.BySearch == true)
            {
                FocusSearch();
            }
        };

        Unloaded += (_, _) =>
        {
            _dragChoice = null;
            searchPopup.IsOpen = false;

            // Unsubscribe from catalog changes
            WeakEventManager<RoomOrganizationTracker, EventArgs>.RemoveHandler(RoomDirector.Instance.OrganizationTracker,
                nameof(RoomOrganizationTracker.Changed), CatalogChanged);
        };

        DataContextChanged += (_, _) =>
        {
            if (IsLoaded)
            {
                Model?.RebuildCandidates();
            }
        };

        // Hide the suggestion list as soon as the search box is not usable anymore
        searchText.IsVisibleChanged += (_, _) =>
        {
            if (!searchText.IsVisible)
            {
                searchPopup.IsOpen = false;
            }
        };
    }

    private void CatalogChanged(object? sender, System.EventArgs e)
    {
        Model?.RebuildCandidates();
    }

    private ObjectPickerViewModel? Model => DataContext as ObjectPickerViewModel;

    //
    // Search field handling
    //

    /// <summary>
    /// Puts the input focus into the search field of the currently active mode.
    /// </summary>
    private void FocusSearch()
    {
        // Wait until the selected mode is instantiated and the control part has been populated
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new System.Action(() =>
        {
            if (!IsLoaded || Model?.BySearch != true)
            {
                return;
            }
            searchText.Focus();
            ShowSuggestions();
        }));
    }

    private void SearchMode_Checked(object? sender, RoutedEventArgs e)
    {
        // Give the focus to the search field whenever the mode becomes active, e.g. when it is
        // selected or when the surrounding field has been shown again
        FocusSearch();
    }

    private void Search_Focused(object? sender, KeyboardFocusChangedEventArgs e)
    {
        ShowSuggestions();
    }

    private void Search_Click(object? sender, MouseButtonEventArgs e)
    {
        ShowSuggestions();
    }

    private void Search_Changed(object? sender, TextChangedEventArgs e)
    {
        // The text box also reports changes that are not caused by typing, e.g. when
        // switching to the mode. Suggestions are only reopened if the box has the focus
        if (searchText.IsKeyboardFocusWithin)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                new System.Action(ShowSuggestions));
        }
    }

    internal void ShowSuggestions()
    {
        if (!IsLoaded || Model?.BySearch != true || UseList)
        {
            return;
        }
        searchSuggestions.SelectedItem = null;
        searchPopup.IsOpen = true;
    }

    private bool ChooseSuggestion()
    {
        var choice = searchSuggestions.SelectedItem as ObjectPickerChoice ?? Model?.Choices.FirstOrDefault();
        if (choice == null)
        {
            return false;
        }
        Model!.SelectedChoice = choice;
        searchPopup.IsOpen = false;
        return true;
    }

    private void Search_KeyDown(object? sender, KeyEventArgs e)
    {
        if (UseList)
        {
            var listItems = objectList.Items.Count;
            if (e.Key is Key.Down or Key.Up && listItems > 0)
            {
                objectList.SelectedIndex = e.Key == Key.Down ? 0 : listItems - 1;
                objectList.Focus();
                objectList.ScrollIntoView(objectList.SelectedItem);
                e.Handled = true;
                return;
            }

            // Avoid unintended selection of default focused buttons on dialogs
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
            }
            return;
        }

        // Move the suggestion selection with the arrow keys, opening the list if needed
        if (e.Key is Key.Down or Key.Up)
        {
            if (!searchPopup.IsOpen)
            {
                ShowSuggestions();
            }
            var itemCount = searchSuggestions.Items.Count;
            if (itemCount > 0)
            {
                int delta = e.Key == Key.Down ? 1 : -1;
                searchSuggestions.SelectedIndex = Math.Clamp(searchSuggestions.SelectedIndex + delta, 0, itemCount - 1);
                searchSuggestions.ScrollIntoView(searchSuggestions.SelectedItem);
            }
            e.Handled = true;
            return;
        }

        // Choose the highlighted suggestion, or the only one
        if (e.Key == Key.Enter && searchPopup.IsOpen)
        {
            ChooseSuggestion();
            e.Handled = true;
            return;
        }

        // Close only the suggestions, so that an enclosing dialog is not closed as well
        if (e.Key == Key.Escape && searchPopup.IsOpen)
        {
            searchPopup.IsOpen = false;
            e.Handled = true;
        }
    }

    private void Suggestions_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ChooseSuggestion();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape)
        {
            // Hide the suggestions and move the focus back to the search box
            searchText.Focus();
            searchPopup.IsOpen = false;
            e.Handled = true;
        }
    }

    private void Suggestion_Click(object? sender, MouseButtonEventArgs e)
    {
        // Find the suggestion item the click refers to
        var source = e.OriginalSource as DependencyObject;
        while (source != null && source is not ListBoxItem)
        {
            source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
        }
        if (source is not ListBoxItem { DataContext: ObjectPickerChoice choice })
        {
            return;
        }
        Model!.SelectedChoice = choice;
        searchPopup.IsOpen = false;
        e.Handled = true;
    }
}
