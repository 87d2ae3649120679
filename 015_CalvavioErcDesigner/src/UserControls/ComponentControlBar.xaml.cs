/*
 * Toolbar code-behind in which each button sends one fixed ActionType for the LogicComponentModel
 * in its DataContext. All buttons go through SendActionAsync to the shared
 * ComponentControlActions.SendAsync, so the test mode check, error handling and message box are
 * the same as in the component rows. Some button names differ from their actions: Activate sends
 * Start, single test sends StartTaskTest (the core's test start), and run-from-here sends StartGame.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls
{
    /// <summary>
    /// Interaction logic for ComponentControlBar.xaml
    /// </summary>
    public partial class ComponentControlBar : UserControl
    {
        public ComponentControlBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns a completed task when the DataContext is not a LogicComponentModel, so the click
        /// has no effect.
        /// </summary>
        private Task SendActionAsync(ActionType actionType)
        {
            if (DataContext is not LogicComponentModel model)
            {
                return Task.CompletedTask;
            }

            return ComponentControlActions.SendAsync(model, actionType);
        }

        /// <summary>
        /// The method is async void because it handles an event. Failures inside the send are
        /// caught and shown by SendAsync itself.
        /// </summary>
        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            await SendActionAsync(ActionType.Start);
        }

        private async void CompleteButton_Click(object sender, RoutedEventArgs e)
        {
            await SendActionAsync(ActionType.Complete);
        }

        private async void SingleTestButton_Click(object sender, RoutedEventArgs e)
        {
            await SendActionAsync(ActionType.StartTaskTest);
        }

        private async void RunFromHereButton_Click(object sender, RoutedEventArgs e)
        {
            // StartGame is sent through its own service call, not through the action queue.
            await SendActionAsync(ActionType.StartGame);
        }

        private async void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            await SendActionAsync(ActionType.Reset);
        }

        private async void LockButton_Click(object sender, RoutedEventArgs e)
        {
            await SendActionAsync(ActionType.Lock);
        }

        private async void UnlockButton_Click(object sender, RoutedEventArgs e)
        {
            await SendActionAsync(ActionType.Unlock);
        }
        
        private async void SwitchOnButton_Click(object sender, RoutedEventArgs e)
        {
            await SendActionAsync(ActionType.SwitchOn);
        }

        private async void SwitchOffButton_Click(object sender, RoutedEventArgs e)
        {
            await SendActionAsync(ActionType.SwitchOff);
        }

        private async void StartButton_Click(object sender, RoutedEventArgs e)
        {
            await SendActionAsync(ActionType.Start);
        }
    }
}
