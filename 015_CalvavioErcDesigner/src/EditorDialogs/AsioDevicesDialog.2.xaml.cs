/*
 * Lets the user edit per-card audio settings on copies of the models passed in. It closes with a
 * true result only when the visual tree reports no binding validation errors and every master
 * volume lies in 1..100. Otherwise it shows the validation message and stays open. The caller
 * reads the edited copies from Settings afterwards.
 */
namespace Calvavio.ErcDesigner.EditorDialogs
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;
	using Helpers.MvvmFramework;

	using Calvavio.ErcDesigner.DataModels;
	using Telerik.Windows.Controls;

	/// <summary>
	///     Interaction logic for AsioDevicesDialog.xaml.
	/// </summary>
	public partial class AsioDevicesDialog : RadWindow
	{
		public AudioSettingsModel[] Settings { get; }

		public AsioDevicesDialog(IEnumerable<AudioSettingsModel> settings)
		{
			this.InitializeComponent();
			// New model objects are built, so edits made in the dialog do not reach the caller's
			// models if it is cancelled.
			this.Settings = settings.Select(s => new AudioSettingsModel()
			{
				AudioCardId = s.AudioCardId,
				AudioOutputCount = s.AudioOutputCount,
				MasterVolume = s.MasterVolume,
				Enabled = s.Enabled,
			}).ToArray();
			this.DataContext = this.Settings;
		}

		/// <summary>
		/// Walks the tree depth first from parent, checking each element before its children, and
		/// stops at the first element that has a validation error.
		/// </summary>
		private static bool HasValidationError(DependencyObject parent)
		{
			if (Validation.GetHasError(parent))
			{
				return true;
			}

			// Check children
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
			{
				var child = VisualTreeHelper.GetChild(parent, i);
				if (HasValidationError(child))
				{
					return true;
				}
			}

			return false;
		}

		private void Accept(object sender, RoutedEventArgs e)
		{
			// Volumes 1 and 100 pass; 0 or 101 shows the message and keeps the dialog open.
			if (HasValidationError((DependencyObject)this.Content) || this.Settings.Any(s => s.MasterVolume is < 1 or > 100))
			{
				this.ValidationMessage.Visibility = Visibility.Visible;
			}
			else
			{
				this.DialogResult = true;
				this.Close();
			}
		}

		private void Cancel(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}
	}
}
