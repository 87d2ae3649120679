/*
 * Shows the given audio settings view model and reports which button closed it: OK sets
 * DialogResult true, Close sets it false. The dialog itself does not read or change the model.
 */
namespace Calvavio.ErcDesigner.EditorDialogs
{
	using System.Windows;

	using Calvavio.ErcDesigner.ViewModels;

	using Telerik.Windows.Controls;

	/// <summary>
	/// Interaction logic for AudioSettingsDialog.xaml.
	/// </summary>
	public partial class AudioSettingsDialog : RadWindow
	{
		private readonly AudioSettingsViewModel _model;

		public AudioSettingsDialog(AudioSettingsViewModel model)
		{
			this._model = model;

			this.InitializeComponent();
			this.DataContext = this._model;
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
			this.Close();
		}
	}
}
