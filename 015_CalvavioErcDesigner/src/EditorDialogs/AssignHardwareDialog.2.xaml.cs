/*
 * Shows discovered devices and closes with a true result only when the server connection is up and
 * a device entry is selected. Otherwise it shows a message box and stays open.
 */
namespace Calvavio.ErcDesigner.EditorDialogs
{
	using System.Windows;

	using Calvavio.ErcDesigner.CoreConnection;
	using Calvavio.ErcDesigner.Helpers;

	using Telerik.Windows.Controls;

	/// <summary>
	///  Interaction logic for AssignHardwareDialog.xaml.
	/// </summary>
	public partial class AssignHardwareDialog : RadWindow
	{
		private readonly DiscoveredDevicesViewModel _model;

		public AssignHardwareDialog(DiscoveredDevicesViewModel model)
		{
			this._model = model;

			this.InitializeComponent();
			this.DataContext = this._model;
		}

		private void AssignButton_Click(object sender, RoutedEventArgs e)
		{
			string error = null;
			// The connection is checked first, so with no connection the selection message is
			// never shown.
			if (ConnectionService.Instance.ConnectionModel.Connected)
			{
				if (this._model.SelectedItem?.Item == null)
				{
					error = "Cannot create, there is no box selected.";
				}
			}
			else
			{
				error = "There is no connection with the server.";
			}

			if (!string.IsNullOrEmpty(error))
			{
				RadMessageBox.Show(error, MessageBoxButton.OK, false);
				return;
			}

			this.DialogResult = true;
			this.Close();
		}

		/// <summary>
		/// Closes without setting DialogResult.
		/// </summary>
		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}
}
