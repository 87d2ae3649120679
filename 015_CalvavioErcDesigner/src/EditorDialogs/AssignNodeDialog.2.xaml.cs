/*
 * Lets the user pick a discovered pod or type a pod ID by hand, writes the result to the model's
 * ChosenNodeId and closes with a true result. Any failed check shows a message and keeps the
 * dialog open, and ChosenNodeId is set only on success.
 */
namespace Calvavio.ErcDesigner.EditorDialogs
{
	using System.Linq;
	using System.Windows;

	using Calvavio.ErcDesigner.CoreConnection;
	using Calvavio.ErcDesigner.Helpers;

	using Telerik.Windows.Controls;

	/// <summary>
	/// Interaction logic for AssignNodeDialog.xaml.
	/// </summary>
	public partial class AssignNodeDialog : RadWindow
	{
		private readonly DiscoveredDeviceNodesViewModel _model;

		public AssignNodeDialog(DiscoveredDeviceNodesViewModel model)
		{
			this._model = model;

			this.InitializeComponent();
			this.DataContext = this._model;
		}

		private void AssignButton_Click(object sender, RoutedEventArgs e)
		{
			string error = null;
			if (ConnectionService.Instance.ConnectionModel.Connected)
			{
				// A null check state counts as automatic assignment.
				if (this.autoAssign.IsChecked ?? true)
				{
					if (this._model.SelectedItem?.Item == null)
					{
						error = "Cannot create, there is no pod selected.";
					}
					else
					{
						this._model.ChosenNodeId = this._model.SelectedItem?.Item.NodeId;
					}
				}
				else
				{
					string manualNodeId = this._model.ManualNodeId;
					// The empty check comes first, so the length test never runs on an empty
					// value; for example "A1B2" passes, while "a1b2" or "A1B" fail.
					if (string.IsNullOrEmpty(manualNodeId) || manualNodeId.Length != 4 || !IsValidNodeId(manualNodeId))
					{
						error = "Pod ID must be exactly 4 characters long and contain only digits (0-9) or uppercase letters (A-Z).";
					}
					else
					{
						this._model.ChosenNodeId = manualNodeId;
					}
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
		/// Accepts digits and uppercase A to Z only, so lowercase letters are rejected.
		/// </summary>
		private static bool IsValidNodeId(string nodeId) => nodeId.All(c => char.IsDigit(c) || (c >= 'A' && c <= 'Z'));

		/// <summary>
		/// Closes without setting DialogResult.
		/// </summary>
		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}
}
