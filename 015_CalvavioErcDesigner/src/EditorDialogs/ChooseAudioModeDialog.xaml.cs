/*
 * Asks whether to use ASIO audio; OK only closes the window, so the answer comes from IsAsio
 * rather than DialogResult.
 */
namespace Calvavio.ErcDesigner.EditorDialogs
{
	using System.Windows;

	using Telerik.Windows.Controls;

	/// <summary>
	/// Interaction logic for ChooseAudioModeDialog.xaml.
	/// </summary>
	public partial class ChooseAudioModeDialog : RadWindow
	{
		/// <summary>
		/// An unchecked or null check state gives false.
		/// </summary>
		public bool IsAsio => this.asioAudio.IsChecked ?? false;

		public ChooseAudioModeDialog()
		{
			this.InitializeComponent();
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}
}
