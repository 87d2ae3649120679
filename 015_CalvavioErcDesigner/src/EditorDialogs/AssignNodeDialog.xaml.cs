/*
 * Lets the user pick a discovered pod or type a pod ID. Assign stores the choice in the view
 * model's ChosenNodeId and closes with a true result. Any failed check shows a message and keeps
 * the dialog open.
 */
using System.Linq;
using System.Windows;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.CoreConnection;

namespace Calvavio.ErcDesigner.EditorDialogs
{
	/// <summary>
	/// Interaction logic for AssignNodeDialog.xaml
	/// </summary>
	public partial class AssignNodeDialog
	{
		private readonly DiscoveredDeviceNodesViewModel _model;

		public AssignNodeDialog(DiscoveredDeviceNodesViewModel model)
		{
			_model = model;

			InitializeComponent();

			DataContext = _model;
		}

		private void AssignButton_Click(object sender, RoutedEventArgs e)
		{
			string error = null;
			if (ConnectionService.Instance.ConnectionModel.Connected)
			{
				// A null check state is treated as picking a discovered pod.
				if (autoAssign.IsChecked ?? true)
				{
					if (_model.SelectedItem?.Item == null)
					{
						error = "Cannot create, there is no pod selected.";
					}
					else
					{
						_model.ChosenNodeId = _model.SelectedItem?.Item.NodeId;
					}
				}
				else
				{
					var value = _model.ManualNodeId;
					// "0A7F" passes, "0a7f" fails on lowercase, and "A7F" fails on length.
					// MaxLength caps typing at four characters, but shorter input still reaches
					// this point.
					if (string.IsNullOrEmpty(value) || value.Length != 4 || !IsValidNodeId(value))
					{
						error = "Pod ID must be exactly 4 characters long and contain only digits (0-9) or uppercase letters (A-Z).";
					}
					else
					{
						_model.ChosenNodeId = value;
					}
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

		// Node ids consist of digits and uppercase letters only.
		private static bool IsValidNodeId(string nodeId)
		{
			// Letters are limited to the uppercase range A to Z.
			return nodeId.All(c => char.IsDigit(c) || (c >= 'A' && c <= 'Z'));
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
