/*
 * Row view for one logic component that publishes, as FeedbackInput, the input that supplies its
 * lock feedback, and forwards test-button actions. RefreshFeedback recomputes FeedbackInput when
 * the DataContext changes or when RoomDirector's organization tracker raises Changed, so a swapped
 * model or a reorganized input list both update the binding. Test buttons carry their ActionType
 * in CommandParameter, so one handler serves all of them.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls
{
    public partial class ComponentRowControl : UserControl
    {
        public ComponentRowControl()
        {
            InitializeComponent();

            DataContextChanged += (_, _) => RefreshFeedback();

            // The weak subscription keeps the long-lived tracker from holding this row alive
            // through the handler.
            WeakEventManager<RoomOrganizationTracker, System.EventArgs>
                .AddHandler(RoomDirector.Instance.OrganizationTracker, nameof(RoomOrganizationTracker.Changed),
                            OrganizationChanged);
        }

        #region Properties

        public static readonly DependencyProperty FeedbackInputProperty =
            DependencyProperty.Register(nameof(FeedbackInput), typeof(InputModel),
                                        typeof(ComponentRowControl));

        /// <summary>Input that sources the component's live lock feedback, or null.</summary>
        public InputModel FeedbackInput
        {
            get => (InputModel)GetValue(FeedbackInputProperty);
            // Only RefreshFeedback assigns the value; bindings just read it.
            private set => SetValue(FeedbackInputProperty, value);
        }

        #endregion

        #region Private methods

        private void OrganizationChanged(object sender, System.EventArgs e) => RefreshFeedback();

        // The feedback source only matters while the component is in the locked state.
        private void RefreshFeedback()
        {
            var model = DataContext as LogicComponentModel;

            // Null when there is no model, the model is not locked, InputId is empty, or no input
            // matches; for example a locked model with InputId "A" and no input whose Id is "A"
            // yields null through FirstOrDefault.
            FeedbackInput = (model != null
                             && model.IsLock
                             && !string.IsNullOrEmpty(model.InputId))
                ? RoomDirector.Instance.InputViewModel.ItemCollection.FirstOrDefault(
                    input => input.Id == model.InputId)
                : null;
        }

        #endregion

        #region Handlers

        private async void TestButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from buttons without an ActionType CommandParameter, or on a row with no
            // LogicComponentModel, are ignored.
            if (sender is RadButton { CommandParameter: ActionType actionType } &&
                DataContext is LogicComponentModel model)
            {
                await ComponentControlActions.SendAsync(model, actionType);
            }
        }

        #endregion
    }
}
