/*
 * Hands validation and construction of a new object to the view model. Create shows the message
 * from Validate and stays open unless Validate returns null. Only then does it call Create and
 * expose the result through CreatedObject.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.EditorDialogs
{
	/// <summary>
	/// Interaction logic for CreateObjectDialog.xaml
	/// </summary>
	public partial class CreateObjectDialog : RadWindow
	{
		#region Fields
		private readonly CreateObjectViewModel _model;
		#endregion

		#region Properties
		/// <summary>
		/// Stays null when the dialog is cancelled or validation fails.
		/// </summary>
		public ObjectModel CreatedObject { get; private set; }
		#endregion

		#region Constructor
		public CreateObjectDialog(CreateObjectViewModel model)
		{
			InitializeComponent();
			DataContext = _model = model;
		}
		#endregion

		#region Button event handlers
		private void CreateButton_Click(object sender, RoutedEventArgs e)
		{
			string message = _model.Validate();
			if (message != null)
			{
				RadMessageBox.Show(message);
				return;
			}

			CreatedObject = _model.Create();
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
