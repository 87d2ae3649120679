/*
 * Moves DMX channels between the available and assigned grids by passing the rows selected in
 * either grid to the view model, which owns the lists. OK and Cancel only set the dialog result
 * and do not undo any change themselves.
 */
using System.Linq;
using System.Windows;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.EditorDialogs
{
	/// <summary>
	/// Interaction logic for DmxGroupChannelsDialog.xaml
	/// </summary>
	public partial class DmxGroupChannelsDialog : RadWindow
	{
		#region Fields
		private readonly DmxGroupChannelsViewModel _model;
		#endregion

		#region Constructor
		public DmxGroupChannelsDialog(DmxGroupChannelsViewModel model)
		{
			_model = model;
			InitializeComponent();
			DataContext = _model;
		}
		#endregion

		#region Button event handlers
		private void AddChannelsButton_Click(object sender, RoutedEventArgs e)
		{
			// Cast throws if a selected row is not a DeviceChannelModel.
			_model.AddChannels(availableChannelsGrid.SelectedItems.Cast<DeviceChannelModel>());
		}

		private void RemoveChannelsButton_Click(object sender, RoutedEventArgs e)
		{
			_model.RemoveChannels(assignedChannelsGrid.SelectedItems.Cast<DeviceChannelModel>());
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}
		#endregion
	}
}
