/*
 * Row view for a LogicComponentModel. It exposes FeedbackInput, which is the InputModel whose Id
 * matches the lock's InputId. That value is recomputed whenever the DataContext changes or the
 * room organization tracker raises Changed. Test buttons carry their ActionType in
 * CommandParameter and forward it to the shared SendAsync.
 */
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services;
using System;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls
{
    /// <summary>
    /// Terminal-style component row with name, state-change test buttons, and a lock feedback input tile.
    /// </summary>
    public partial class ComponentRowControl
    {
        public static readonly DependencyProperty FeedbackInputProperty = DependencyProperty.Register(nameof(FeedbackInput),
            typeof(InputModel), typeof(ComponentRowControl));

        public InputModel? FeedbackInput
        {
            get => (InputModel?)GetValue(FeedbackInputProperty);
            // Private setter, so only RefreshFeedback assigns the value.
            private set => SetValue(FeedbackInputProperty, value);
        }

        public ComponentRowControl()
        {
            InitializeComponent();
            DataContextChanged += (_, _) => RefreshFeedback();
            // WeakEventManager holds the handler weakly, so the tracker's subscription does not
            // keep a discarded row alive.
            WeakEventManager<RoomOrganizationTracker, EventArgs>.AddHandler(RoomDirector.Instance.OrganizationTracker, nameof(RoomOrganizationTracker.Changed), OrganizationChanged);
        }

        private void OrganizationChanged(object? sender, EventArgs e)
        {
            RefreshFeedback();
        }

        private void RefreshFeedback()
        {
            var model = DataContext as LogicComponentModel;
            // Null unless the model is a lock with a non-empty InputId. Otherwise it takes the
            // first input with a matching Id, or null when none matches.
            FeedbackInput = model != null && model.IsLock && !string.IsNullOrEmpty(model.InputId)
                ? RoomDirector.Instance.InputViewModel.ItemCollection.FirstOrDefault(input => input.Id == model.InputId)
                : null;
        }

        private async void TestButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks from buttons whose CommandParameter is not an ActionType, and clicks
            // made without a component model.
            if (sender is not RadButton button || button.CommandParameter is not ErcBasics.Types.ActionType actionType
                || DataContext is not LogicComponentModel model)
            {
                return;
            }

            await ComponentControlActions.SendAsync(model, actionType);
        }
    }
}
