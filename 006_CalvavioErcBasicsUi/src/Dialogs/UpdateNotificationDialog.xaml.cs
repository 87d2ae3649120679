/*
 * Code-behind for a modal window that shows an update message with a link to the release history
 * for one application type.
 */
using Calvavio.ErcBasics.Types;
using System;
using System.Windows;
using System.Windows.Navigation;
using Calvavio.ErcBasicsUi.Helpers;

namespace Calvavio.ErcBasicsUi.Dialogs
{
    public partial class UpdateNotificationDialog : Window
    {
        private readonly ApplicationType _application;

        public UpdateNotificationDialog(string message, ApplicationType application)
        {
            _application = application;
            // InitializeComponent must run first, because it creates the named messageText and
            // historyLink elements that are assigned next.
            InitializeComponent();
            messageText.Text = message;
            historyLink.NavigateUri = new Uri(ReleaseHistoryLinks.GetAddress(application));
        }

        private void HistoryLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Marking the event handled stops the default navigation, so the page is opened only
            // by ReleaseHistoryLinks.Open.
            e.Handled = true;
            ReleaseHistoryLinks.Open(_application);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // For a window shown with ShowDialog, setting DialogResult closes it and returns true
            // to the caller.
            DialogResult = true;
        }
    }
}
