/*
 * Sends each hint button to the shared HintService singleton and opens the hint list through the
 * shared room model; the panel holds no state of its own, so every action works on whatever hint
 * the service currently holds.
 */
using Calvavio.ErcGameHost.Models;
using Calvavio.ErcGameHost.Services;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcGameHost
{
    public partial class HintPanel : UserControl
    {
        public HintPanel()
        {
            InitializeComponent();
        }

        private void BtnShow_Click(object sender, RoutedEventArgs e)
        {
            HintService.Instance.ShowHint();
        }

        private void BtnHide_Click(object sender, RoutedEventArgs e)
        {
            HintService.Instance.HideHint();
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            HintService.Instance.ClearHintText();
        }

        private void BtnLastHint_Click(object sender, RoutedEventArgs e)
        {
            HintService.Instance.ShowLastHint();
        }

        private void BtnHintList_Click(object sender, RoutedEventArgs e)
        {
            // The QR code flag on the shared model is set off before the model is asked to show
            // the hint list.
            RoomManager.Instance.Model.PrepperQrCodeVisible = false;
            RoomManager.Instance.Model.ShowHintListPanel();
        }
    }
}
