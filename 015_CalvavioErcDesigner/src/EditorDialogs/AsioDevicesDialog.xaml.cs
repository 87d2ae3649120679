/*
 * Lets the user edit a list of audio settings through an item template bound to Settings. Accept
 * closes with a true result only when no bound control reports a validation error and every master
 * volume is in range.
 */
using System.Linq;
using System.Windows;
using Calvavio.ErcDesigner.DataModels;


namespace Calvavio.ErcDesigner.EditorDialogs
{
    /// <summary>
    /// Interaction logic for AsioDevicesDialog.xaml
    /// </summary>
    public partial class AsioDevicesDialog
	{
		public AudioSettingsModel[] Settings { get; }

		public AsioDevicesDialog(System.Collections.Generic.IEnumerable<AudioSettingsModel> settings)
		{
			InitializeComponent();
			// Work on a copy so cancelling discards the edits.
			Settings = settings.Select(s =>
					new AudioSettingsModel
					{
						AudioCardId = s.AudioCardId,
						AudioOutputCount = s.AudioOutputCount,
						MasterVolume = s.MasterVolume,
						Enabled = s.Enabled,
					})
				.ToArray();
			DataContext = Settings;
		}

		/// <summary>
		/// Walks the visual tree depth-first and stops at the first control with a validation
		/// error. A text box that cannot convert its text leaves the model value unchanged, so
		/// checking the model alone would miss it.
		/// </summary>
		private static bool HasValidationError(DependencyObject parent)
		{
			if (System.Windows.Controls.Validation.GetHasError(parent))
			{
				return true;
			}
			for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
			{
				if (HasValidationError(System.Windows.Media.VisualTreeHelper.GetChild(parent, i)))
				{
					return true;
				}
			}
			return false;
		}

		private void Accept(object sender, RoutedEventArgs e)
		{
			// Volumes 1 and 100 pass, while 0 or 101 show the message and keep the dialog open.
			if (HasValidationError((DependencyObject)Content) || Settings.Any(s => s.MasterVolume < 1 || s.MasterVolume > 100))
			{
				ValidationMessage.Visibility = Visibility.Visible;
				return;
			}
			DialogResult = true;
			Close();
		}

		private void Cancel(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}
	}
}
