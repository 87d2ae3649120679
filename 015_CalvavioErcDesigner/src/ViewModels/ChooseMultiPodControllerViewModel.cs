/*
 * Lets the user tick any number of multi-pod controllers and pick a variant for each one.
 * SetControllers wraps each profile in a MultiPodControllerSelectionViewModel and subscribes to
 * the wrapper's change events. The parent re-raises HasSelection whenever a child's IsSelected
 * changes, so bindings to it follow the ticks.
 */
using System.Collections.ObjectModel;
using Calvavio.ErcDesigner.DataModels;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.ViewModels;

public class ChooseMultiPodControllerViewModel
    : INotifyPropertyChanged
{
    public ObservableCollection<MultiPodControllerSelectionViewModel> DeviceNodeControllers { get; } = [];
    public bool HasSelection => DeviceNodeControllers.Any(controller => controller.IsSelected);
    /// <summary>
    /// Evaluated on every read, so it always reflects the current tick state.
    /// </summary>
    public IEnumerable<MultiPodControllerSelectionViewModel> SelectedControllers => DeviceNodeControllers.Where(controller => controller.IsSelected);

    public void SetControllers(IEnumerable<DeviceNodeControllerProfile> controllers)
    {
        // Unsubscribes the old wrappers before clearing the list, so discarded wrappers can no
        // longer raise HasSelection.
        foreach (var existing in DeviceNodeControllers)
            existing.PropertyChanged -= ControllerViewModel_PropertyChanged;

        DeviceNodeControllers.Clear();

        foreach (var controller in controllers)
        {
            var viewModel = new MultiPodControllerSelectionViewModel(controller);
            viewModel.PropertyChanged += ControllerViewModel_PropertyChanged;
            DeviceNodeControllers.Add(viewModel);
        }

        // New wrappers start unticked, so HasSelection is false after this call.
        OnPropertyChanged(nameof(HasSelection));
    }

    private void ControllerViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MultiPodControllerSelectionViewModel.IsSelected))
            OnPropertyChanged(nameof(HasSelection));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? prop = null)
    {
        PropertyChanged?.Invoke(this, new(prop));
    }
}

public class MultiPodControllerSelectionViewModel(DeviceNodeControllerProfile controller) : INotifyPropertyChanged
{
    private bool _isSelected;
    /// <summary>
    /// Starts at the controller's first variant, or null when the controller has none.
    /// </summary>
    private DeviceNodeVariantProfile? _selectedVariant = controller.Variants.FirstOrDefault();

    public DeviceNodeControllerProfile Controller { get; } = controller;

    public ObservableCollection<DeviceNodeVariantProfile> Variants { get; }
        = new(controller.Variants);

    public string Name => Controller.Name;
    public int ControllerId => Controller.ControllerId;
    /// <summary>
    /// Gives 0 when no variant is selected.
    /// </summary>
    public int VariantId => SelectedVariant?.VariantId ?? 0;
    public bool HasVariants => Variants.Count > 0;

    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
    }

    public DeviceNodeVariantProfile? SelectedVariant
    {
        get => _selectedVariant;
        set
        {
            // Compares by reference, so an equal but distinct variant instance still counts as a
            // change.
            if (ReferenceEquals(_selectedVariant, value)) return;
            _selectedVariant = value;
            OnPropertyChanged();
            // VariantId is derived from SelectedVariant, so it is raised as well.
            OnPropertyChanged(nameof(VariantId));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? prop = null)
    {
        PropertyChanged?.Invoke(this, new(prop));
    }
}
