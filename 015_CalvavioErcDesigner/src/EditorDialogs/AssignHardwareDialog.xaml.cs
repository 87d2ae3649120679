/*
 * Shows discovered boxes from the given view model and closes with a true result only when the
 * server is connected and a box is selected; otherwise it shows the error and stays open.
 */
using System.Windows;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.CoreConnection;

namespace Calvavio.ErcDesigner.EditorDialogs
{
	/// <summary>
	/// Interaction logic for AssignHardwareDialog.xaml
	/// </summary>
	public partial class AssignHardwareDialog
	{
		private readonly DiscoveredDevicesViewModel _model;

		public AssignHardwareDialog(DiscoveredDevicesViewModel model)
		{
			_model = model;

			InitializeComponent();

			DataContext = _model;
		}

		private void AssignButton_Click(object sender, RoutedEventArgs e)
		{
			// The connection is checked first, so its message takes precedence over the
			// missing-selection one.
			string error = null;
			if (ConnectionService.Instance.ConnectionModel.Connected)
			{
				if (_model.SelectedItem?.Item == null)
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
				RadMessageBox.Show(error);
				return;
			}

			DialogResult = true;
			Close();
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			// DialogResult is left unset, so the dialog reports false.
			Close();
		}		
	}
}
