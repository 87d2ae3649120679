/*
 * Applies a hint clicked in the list through the shared hint service, or closes the list through
 * the shared room model; the panel keeps no state.
 */
using Calvavio.ErcGameHost.Models;
using Calvavio.ErcGameHost.Services;
using System.Windows.Controls;
using System.Windows.Input;

namespace Calvavio.ErcGameHost
{
    public partial class HintListPanel : UserControl
    {
        public HintListPanel()
        {
            InitializeComponent();
        }

        private void ListView_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The cast gives null when nothing is selected or the item is not a HintModel, and
            // then no hint is applied.
            HintModel? h = listView.SelectedItem as HintModel;

            if (h != null)
            {
                HintService.Instance.ApplyPredefinedHint(h);
            }
        }

        private void BtnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            RoomManager.Instance.Model.CloseHintListPanel();
        }
    }
}
