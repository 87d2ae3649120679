/*
 * Shows the given controller view model as data context. OK is the only handler here and closes
 * with DialogResult true, without reading or changing the model.
 */
namespace Calvavio.ErcDesigner.EditorDialogs
{
	using System.Windows;
	using Calvavio.ErcDesigner.ViewModels;
	using Telerik.Windows.Controls;

	/// <summary>
	/// Interaction logic for ChooseMultiPodControllerDialog.xaml.
	/// </summary>
	public partial class ChooseMultiPodControllerDialog : RadWindow
	{
		private readonly ChooseMultiPodControllerViewModel _viewModel;

		public ChooseMultiPodControllerDialog(ChooseMultiPodControllerViewModel viewModel)
		{
			this.InitializeComponent();
			this._viewModel = viewModel;
			this.DataContext = viewModel;
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
			this.Close();
		}
	}
}
