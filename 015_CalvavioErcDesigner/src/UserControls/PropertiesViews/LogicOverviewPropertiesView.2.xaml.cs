using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews
{
	/// <summary>
	/// Properties View für eine Logik-Komponente. Zeigt die Übersicht und bietet über den
	/// Bearbeiten-Link das Öffnen der Details an.
	/// </summary>
	public partial class LogicOverviewPropertiesView : UserControl
	{
		#region Routed Events

		/// <summary>
		/// Wird ausgelöst, wenn der Benutzer über den Bearbeiten-Link die Details öffnen möchte.
		/// NewValue liefert die Logik-Komponente.
		/// </summary>
		public event RoutedPropertyChangedEventHandler<LogicComponentModel>? OpenDetailsRequested
		{
			add => AddHandler(OpenDetailsRequestedEvent, value);
			remove => RemoveHandler(OpenDetailsRequestedEvent, value);
		}

		public static readonly RoutedEvent OpenDetailsRequestedEvent =
			EventManager.RegisterRoutedEvent(
				nameof(OpenDetailsRequested),
				RoutingStrategy.Bubble,
				typeof(RoutedPropertyChangedEventHandler<LogicComponentModel>),
				typeof(LogicOverviewPropertiesView));

		#endregion

		private readonly RoomAssignmentViewModel _model;

		public LogicOverviewPropertiesView()
		{
			InitializeComponent();
			_model = new RoomAssignmentViewModel(RoomDirector.Instance);
			overviewContent.DataContext = _model;
			DataContextChanged += (_, _) => _model.Subject = DataContext as LogicComponentModel;
		}

		#region Event Handlers

		private void EditLink_Click(object sender, RoutedEventArgs e)
		{
			if (DataContext is LogicComponentModel logicComponent)
			{
				RaiseEvent(new RoutedPropertyChangedEventArgs<LogicComponentModel>(null,
					logicComponent, OpenDetailsRequestedEvent));
			}

			e.Handled = true;
		}

		#endregion
	}
}
