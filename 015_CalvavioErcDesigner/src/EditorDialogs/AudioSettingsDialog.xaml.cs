/*
 * Binds the given view model as data context and only reports which button closed the dialog: OK
 * gives a true result and Close gives false.
 */
using Calvavio.ErcDesigner.ViewModels;
using System.Windows;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    /// <summary>
    /// Interaction logic for AudioSettingsDialog.xaml
    /// </summary>
    public partial class AudioSettingsDialog
    {
		private readonly AudioSettingsViewModel _model;

		public AudioSettingsDialog(AudioSettingsViewModel model)
		{
            _model = model;

            InitializeComponent();

            DataContext = _model;
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}
		
	}
}
