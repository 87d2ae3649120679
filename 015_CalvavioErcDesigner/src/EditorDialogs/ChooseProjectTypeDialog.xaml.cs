/*
 * Maps the user's radio button choice to a ProjectType on the view model. It closes with a true
 * result on OK or false on Cancel.
 */
namespace Calvavio.ErcDesigner.EditorDialogs
{
	using System.Windows;

	using Calvavio.ErcBasics.Types;
	using Calvavio.ErcDesigner.ViewModels;

	using Telerik.Windows.Controls;

	/// <summary>
	/// Interaction logic for ChooseProjectTypeDialog.xaml.
	/// </summary>
	public partial class ChooseProjectTypeDialog : RadWindow
	{
		private readonly ChooseProjectTypeViewModel _viewModel;

		public ChooseProjectTypeDialog(ChooseProjectTypeViewModel viewModel)
		{
			this.InitializeComponent();
			this._viewModel = viewModel;
			this.DataContext = viewModel;

			// Full is preselected, so a plain OK yields ProjectType.Full.
			this.FullRadio.IsChecked = true;
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			// The buttons are tested in the order Full, Mqtt, MqttSbusOnly; if none is checked,
			// SelectedProjectType keeps its previous value.
			if (this.FullRadio.IsChecked == true)
			{
				this._viewModel.SelectedProjectType = ProjectType.Full;
			}
			else if (this.MqttRadio.IsChecked == true)
			{
				this._viewModel.SelectedProjectType = ProjectType.Mqtt;
			}
			else if (this.MqttSbusRadio.IsChecked == true)
			{
				this._viewModel.SelectedProjectType = ProjectType.MqttSbusOnly;
			}

			this.DialogResult = true;
			this.Close();
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}
	}
}
