using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.UserControls;

/// <summary>
/// Shows and commits the choice owned by a caller-supplied <see cref="ObjectPickerViewModel"/>.
/// </summary>
public partial class ObjectPickerDropDown : UserControl
{
    private ObjectPickerViewModel? _draft;
    private object? _openedContext;
    private bool _committing;
    private ObjectModel? _displayed;
    private bool _hasOpened;
    private bool _catalogSubscribed;

    /// <summary>
    /// Identifies the optional picker that creates transient draft views while this control is open.
    /// </summary>
    public static readonly DependencyProperty PickerProperty =
        DependencyProperty.Register(nameof(Picker), typeof(ObjectPickerViewModel), typeof(ObjectPickerDropDown),
            new PropertyMetadata(null, PickerChanged));

    /// <summary>
    /// Identifies the caller-owned current selection to display and atomically commit.
    /// </summary>
    public static readonly DependencyProperty SelectedObjectProperty =
        DependencyProperty.Register(nameof(SelectedObject), typeof(ObjectModel), typeof(ObjectPickerDropDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, ContextChanged));

    /// <summary>
    /// Identifies an execution-context-owned catalog slice when no complete <see cref="Picker"/> exists.
    /// </summary>
    public static readonly DependencyProperty CandidatesProperty =
        DependencyProperty.Register(nameof(Candidates), typeof(IEnumerable), typeof(ObjectPickerDropDown),
            new PropertyMetadata(null, ContextChanged));

    /// <summary>
    /// Identifies the current selection by its corpus-wide ID.
    /// </summary>
    public static readonly DependencyProperty SelectedIdProperty =
        DependencyProperty.Register(nameof(SelectedId), typeof(string), typeof(ObjectPickerDropDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, ContextChanged));

    /// <summary>
    /// Identifies the caller context captured when the popup opens and checked again before commit.
    /// </summary>
    public static readonly DependencyProperty SelectionContextProperty =
        DependencyProperty.Register(nameof(SelectionContext), typeof(object), typeof(ObjectPickerDropDown),
            new PropertyMetadata(null, ContextChanged));

    /// <summary>
    /// Gets the model whose current display is represented by <see cref="SelectedText"/>.
    /// </summary>
    public static readonly DependencyProperty DisplayObjectProperty =
        DependencyProperty.Register(nameof(DisplayObject), typeof(ObjectModel), typeof(ObjectPickerDropDown));

    /// <summary>
    /// Gets the display projection of the same object used for the widget's accessible name.
    /// </summary>
    public static readonly DependencyProperty SelectedTextProperty =
        DependencyProperty.Register(nameof(SelectedText), typeof(string), typeof(ObjectPickerDropDown),
            new PropertyMetadata("Choose object"));

    /// <summary>
    /// Optional picker that creates transient draft views while the popup is open.
    /// </summary>
    public ObjectPickerViewModel? Picker
    {
        get { return (ObjectPickerViewModel?)GetValue(PickerProperty); }
        set { SetValue(PickerProperty, value); }
    }

    /// <summary>
    /// Caller-owned selected corpus model.
    /// </summary>
    public ObjectModel? SelectedObject
    {
        get { return (ObjectModel?)GetValue(SelectedObjectProperty); }
        set { SetValue(SelectedObjectProperty, value); }
    }

    /// <summary>
    /// Supplied catalog used only when <see cref="Picker"/> is absent.
    /// </summary>
    public IEnumerable? Candidates
    {
        get { return (IEnumerable?)GetValue(CandidatesProperty); }
        set { SetValue(CandidatesProperty, value); }
    }

    /// <summary>
    /// Corpus-wide ID of the current selection.
    /// </summary>
    public string? SelectedId
    {
        get { return (string?)GetValue(SelectedIdProperty); }
        set { SetValue(SelectedIdProperty, value); }
    }

    /// <summary>
    /// Caller-owned context; changes cancel an open draft.
    /// </summary>
    public object? SelectionContext
    {
        get { return GetValue(SelectionContextProperty); }
        set { SetValue(SelectionContextProperty, value); }
    }

    /// <summary>
    /// Model currently displayed; mutations to its identity or display text refresh the collapsed button.
    /// </summary>
    public ObjectModel? DisplayObject
    {
        get { return (ObjectModel?)GetValue(DisplayObjectProperty); }
    }

    /// <summary>
    /// User-facing text for the current selection.
    /// </summary>
    public string? SelectedText
    {
        get { return (string?)GetValue(SelectedTextProperty); }
    }

    /// <summary>
    /// Raised after the caller-owned selection has been written.
    /// </summary>
    public event EventHandler<ObjectChoiceCommittedEventArgs>? SelectionCommitted;

    internal ObjectPickerViewModel? ActivePicker => _draft;
    private readonly ObjectPickerState _navigation = new();

    public ObjectPickerDropDown()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            if (!_catalogSubscribed)
            {
                WeakEventManager<RoomOrganizationTracker, EventArgs>.AddHandler(
                    RoomDirector.Instance.OrganizationTracker, "Changed", CatalogChanged);
                _catalogSubscribed = true;
            }
            RefreshDisplay();
        };
        Unloaded += (_, _) =>
        {
            Cancel();
            if (!_catalogSubscribed)
            {
                return;
            }
            WeakEventManager<RoomOrganizationTracker, EventArgs>.RemoveHandler(
                RoomDirector.Instance.OrganizationTracker, "Changed", CatalogChanged);
            _catalogSubscribed = false;
        };
        IsEnabledChanged += (_, _) => { if (!IsEnabled) { Cancel(); } };
    }

    private void CatalogChanged(object? sender, EventArgs e)
    {
        Picker?.RebuildCandidates();
        RefreshDisplay();
    }

    private ObjectModel? CurrentObject =>
        Picker is not null && GetBindingExpression(SelectedObjectProperty) is null ? Picker.SelectedObject :
        GetBindingExpression(SelectedIdProperty) is null ? SelectedObject :
        Candidates?.Cast<object>().OfType<ObjectModel>().FirstOrDefault(item => item.Id == SelectedId) ??
        RoomDirector.Instance.ObjectCollection.FirstOrDefault(item => item.Id == SelectedId);

    private void RefreshDisplay()
    {
        var model = CurrentObject;
        if (!ReferenceEquals(_displayed, model))
        {
            if (_displayed is not null) { PropertyChangedEventManager.RemoveHandler(_displayed, DisplayChanged, string.Empty); }
            _displayed = model;
            if (_displayed is not null) { PropertyChangedEventManager.AddHandler(_displayed, DisplayChanged, string.Empty); }
        }
        SetValue(DisplayObjectProperty, model);
        SetValue(SelectedTextProperty, model is null
            ? (string.IsNullOrEmpty(SelectedId) ? "Choose object" : SelectedId)
            : model is LogicComponentModel ? model.Name : model.Id);
    }

    private void DisplayChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ObjectModel.Id) or nameof(ObjectModel.Name))
        {
            RefreshDisplay();
        }
    }

    /// <summary>
    /// An already open popup must not retain a draft from the previous caller context.
    /// </summary>
    private static void ContextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var control = (ObjectPickerDropDown)sender;
        if (!control._committing && control.choicePopup is not null)
        {
            control.Cancel();
        }
        control.RefreshDisplay();
    }

    /// <summary>
    /// Rebind a given picker without freezing the optional collection contract.
    /// </summary>
    /// <param name="sender">Changed dependency object.</param>
    /// <param name="e">Replacement picker and context values.</param>
    private static void PickerChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var control = (ObjectPickerDropDown)sender;
        if (e.OldValue is ObjectPickerViewModel oldPicker)
        {
            PropertyChangedEventManager.RemoveHandler(oldPicker, control.SourceChanged, string.Empty);
        }
        if (e.NewValue is ObjectPickerViewModel newPicker)
        {
            PropertyChangedEventManager.AddHandler(newPicker, control.SourceChanged, string.Empty);
        }
        ContextChanged(sender, e);
    }

    private void SourceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ObjectPickerViewModel.SelectedObject))
        {
            RefreshDisplay();
        }
    }

    private void ChoicesChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (choicePopup.IsOpen && e.PropertyName == nameof(ObjectPickerViewModel.Choices))
        {
            FitWidth();
        }
    }

    /// <summary>
    /// Keep the floating list wide enough to show its longest caller result.
    /// </summary>
    private void FitWidth()
    {
        var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
        var measured = Math.Max(
            _draft?.Choices.Select(choice => new FormattedText(choice.DisplayName,
                    System.Globalization.CultureInfo.CurrentCulture, FlowDirection, typeface,
                    FontSize, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace)
                .DefaultIfEmpty(0).Max() ?? 0,
            0);
        var maximum = Math.Min(560, SystemParameters.WorkArea.Width * 0.8);
        popupBorder.Width = Math.Min(maximum, Math.Max(Math.Max(ActualWidth, 280), measured + 72));
    }

    internal void Open()
    {
        choicePopup.IsOpen = true;
    }

    internal void Cancel()
    {
        choicePopup.IsOpen = false;
    }

    internal bool IsOpen => choicePopup.IsOpen;

    private void Popup_Opened(object? sender, EventArgs e)
    {
        if (!IsEnabled || Picker is null && Candidates is null)
        {
            Cancel();
            return;
        }
        _openedContext = SelectionContext;
        if (_draft is not null) { PropertyChangedEventManager.RemoveHandler(_draft, ChoicesChanged, string.Empty); }
        _draft = Picker?.CreateDraft(CurrentObject)
            ?? new ObjectPickerViewModel(Candidates!.Cast<object>().OfType<ObjectModel>(),
                RoomDirector.Instance.RoomOverviewViewModel, _navigation, CurrentObject, !_hasOpened)
                .CreateDraft(CurrentObject);
        _hasOpened = true;
        PropertyChangedEventManager.AddHandler(_draft, ChoicesChanged, string.Empty);
        picker.DataContext = _draft;
        FitWidth();
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (choicePopup.IsOpen && !_draft.BySearch)
            {
                ((RadListBox)picker.FindName("objectList")).Focus();
            }
        }));
    }

    /// <summary>
    /// Write the highlighted intent atomically after the caller context has been rechecked.
    /// </summary>
    /// <returns><see langword="true"/> when the caller model was committed.</returns>
    internal bool CommitChoice()
    {
        var selected = _draft?.SelectedChoice?.Item;
        if (!IsOpen || !IsEnabled || selected is null || !ReferenceEquals(_openedContext, SelectionContext))
        {
            return false;
        }
        _draft!.RebuildCandidates();
        if (!_draft.Choices.Any(choice => ReferenceEquals(choice.Item, selected)))
        {
            return false;
        }
        _committing = true;
        try
        {
            var identity = GetBindingExpression(SelectedIdProperty);
            if (identity is not null && identity.ParentBinding.Mode != BindingMode.OneWay)
            {
                SetCurrentValue(SelectedIdProperty, selected.Id);
            }
            if (GetBindingExpression(SelectedObjectProperty) is not null || Picker is null &&
                GetBindingExpression(SelectedIdProperty) is null)
            {
                SetCurrentValue(SelectedObjectProperty, selected);
            }
            if (Picker is not null)
            {
                Picker.SelectedObject = selected;
            }
            SelectionCommitted?.Invoke(this, new ObjectChoiceCommittedEventArgs(selected, _openedContext));
            RefreshDisplay();
        }
        finally
        {
            _committing = false;
        }
        Cancel();
        selectionButton.Focus();
        return true;
    }

    /// <summary>
    /// Resolve a delayed row activation through result visuals, not through list focus.
    /// </summary>
    private void Result_Click(object sender, MouseButtonEventArgs e)
    {
        var hit = e.OriginalSource as DependencyObject;
        while (hit is not null && hit is not RadListBoxItem)
        {
            hit = hit is Visual ? System.Windows.Media.VisualTreeHelper.GetParent(hit) :
                System.Windows.LogicalTreeHelper.GetParent(hit);
        }
        if (hit is RadListBoxItem item && item.DataContext is ObjectPickerChoice choice)
        {
            _draft!.SelectedChoice = choice;
            CommitChoice();
            e.Handled = true;
        }
    }

    private void Selection_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Down or Key.F4)
        {
            Open();
            e.Handled = true;
        }
    }

    private void Popup_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Cancel();
            selectionButton.Focus();
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Enter || _draft is null ||
            (picker.FindName("groupSelector") is RadComboBox group && group.IsDropDownOpen) ||
            (picker.FindName("typeSelector") is RadComboBox type && type.IsDropDownOpen))
        {
            return;
        }
        _draft.SelectedChoice ??= _draft.Choices.FirstOrDefault();
        CommitChoice();
        e.Handled = true;
    }
}

/// <summary>
/// Carries the committed caller-owned object and the context active while its draft was open.
/// </summary>
public sealed class ObjectChoiceCommittedEventArgs(ObjectModel item, object? context) : EventArgs
{
    /// <summary>Gets the committed caller-owned object.</summary>
    public ObjectModel Item { get; } = item;
    /// <summary>Gets the unchanged context that owned the choice session.</summary>
    public object? Context { get; } = context;
}
