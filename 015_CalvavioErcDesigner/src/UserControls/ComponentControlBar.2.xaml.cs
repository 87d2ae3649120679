/*
 * Turns each button in the bar into one action request for the component bound as DataContext.
 * Every Click handler passes a fixed ActionType to SendActionAsync, which hands the model and
 * action to ComponentControlActions.SendAsync. When the DataContext is not a LogicComponentModel,
 * a click sends nothing.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls
{
    /// <summary>
    /// Horizontal control bar that carries the operator component control buttons
    /// (test, run-from-here, activate, complete, reset, lock, unlock, switch on/off, start)
    /// for a single component.
    /// </summary>
    public partial class ComponentControlBar : UserControl
    {
        public ComponentControlBar() => InitializeComponent();

        /// <summary>
        /// The DataContext is checked at click time, so a model swapped in later is used from the
        /// next click on; an unbound bar returns a completed task instead of failing.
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
        /// Handlers are async void to match the routed Click signature; the ones below follow the
        /// same shape and differ only in the ActionType they pass.
        /// </summary>
        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
            => await SendActionAsync(ActionType.Activate);

        private async void CompleteButton_Click(object sender, RoutedEventArgs e)
            => await SendActionAsync(ActionType.Complete);

        private async void SingleTestButton_Click(object sender, RoutedEventArgs e)
            => await SendActionAsync(ActionType.SingleTest);

        private async void RunFromHereButton_Click(object sender, RoutedEventArgs e)
            => await SendActionAsync(ActionType.RunFromHere);

        private async void ResetButton_Click(object sender, RoutedEventArgs e)
            => await SendActionAsync(ActionType.Reset);

        private async void LockButton_Click(object sender, RoutedEventArgs e)
            => await SendActionAsync(ActionType.Lock);

        private async void UnlockButton_Click(object sender, RoutedEventArgs e)
            => await SendActionAsync(ActionType.Unlock);

        private async void SwitchOnButton_Click(object sender, RoutedEventArgs e)
            => await SendActionAsync(ActionType.SwitchOn);

        private async void SwitchOffButton_Click(object sender, RoutedEventArgs e)
            => await SendActionAsync(ActionType.SwitchOff);

        private async void StartButton_Click(object sender, RoutedEventArgs e)
            => await SendActionAsync(ActionType.Start);
    }
}
