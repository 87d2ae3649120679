using Calvavio.ErcDesigner.DataModels;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews
{
	public partial class HintPropertiesView : UserControl
	{
		public HintPropertiesView()
		{
			InitializeComponent();
		}

		#region Properties

		private HintModel? SelectedHint =>
			RoomDirector.Instance.HintViewModel.SelectedItem;

		#endregion

		#region Event Handlers

		private void ClearRelatedTask_Click(object sender, RoutedEventArgs? e)
		{
			if (SelectedHint != null)
			{
				SelectedHint.RelatedTask = null;
			}
		}

		private void ClearVideo_Click(object sender, RoutedEventArgs? e)
		{
			if (SelectedHint != null)
			{
				SelectedHint.VideoFileName = null;
			}
		}

		private void ClearImage_Click(object sender, RoutedEventArgs? e)
		{
			if (SelectedHint != null)
			{
				SelectedHint.ImageFileName = null;
			}
		}

		private void ClearAudio_Click(object sender, RoutedEventArgs? e)
		{
			if (SelectedHint != null)
			{
				SelectedHint.AudioFileName = null;
			}
		}

		#endregion
	}
}
