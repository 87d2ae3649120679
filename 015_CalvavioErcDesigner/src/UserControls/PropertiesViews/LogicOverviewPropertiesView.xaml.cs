/*
 * Shows a room-assignment overview for the logic component in DataContext and raises a bubbling
 * request to open its details. The inner content binds to its own RoomAssignmentViewModel, whose
 * Subject follows this control's DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews
{
  public partial class LogicOverviewPropertiesView : UserControl
  {
    /// <summary>
    /// Bubbles so an ancestor can open the details. The old value is always null and the new value
    /// is the component.
    /// </summary>
    public static readonly RoutedEvent OpenDetailsRequestedEvent = EventManager.RegisterRoutedEvent(nameof(OpenDetailsRequested), RoutingStrategy.Bubble,
      typeof(RoutedPropertyChangedEventHandler<LogicComponentModel>), typeof(LogicOverviewPropertiesView));

    public event RoutedPropertyChangedEventHandler<LogicComponentModel> OpenDetailsRequested
    {
      add => AddHandler(OpenDetailsRequestedEvent, value);
      remove => RemoveHandler(OpenDetailsRequestedEvent, value);
    }

    private readonly RoomAssignmentViewModel _model;

    public LogicOverviewPropertiesView()
    {
      InitializeComponent();
      _model = new RoomAssignmentViewModel(RoomDirector.Instance);
      overviewContent.DataContext = _model;
      DataContextChanged += (_, _) => _model.Subject = DataContext as LogicComponentModel;
    }

    private void EditLink_Click(object sender, RoutedEventArgs e)
    {
      if (DataContext is LogicComponentModel model)
      {
        RaiseEvent(new RoutedPropertyChangedEventArgs<LogicComponentModel>(null, model, OpenDetailsRequestedEvent));
      }

      // Marked handled even when there is no component, so the click goes no further.
      e.Handled = true;
    }
  }
}
