/*
 * Connects the sequence editor to the CommandSequenceModel in its DataContext: each context change
 * detaches the timeline list from the old model, clears it and hands it to the new one. Timeline
 * selections flow into the model, and the add button or picker activation adds a row for the
 * picker's object.
 */
using System.Windows;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Telerik.Windows.Controls.Docking;

namespace Calvavio.ErcDesigner.UserControls
{
    public partial class CommandListControl
    {
        /// <summary>
        /// Null whenever the DataContext is not a CommandSequenceModel, so every use below checks
        /// it first.
        /// </summary>
        private CommandSequenceModel Model => DataContext as CommandSequenceModel;

        public CommandListControl()
        {
            InitializeComponent();
            timeBarList.SelectedCommandChanged += TimeBarList_SelectedCommandChanged;
        }

        private void TimeBarList_SelectedCommandChanged(object sender, SelectedCommandChangedArgs e)
        {
            if (Model != null)
            {
                Model.SelectedItem = e.CommandModel;
            }
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Disposed when the method ends, so row reuse covers the whole detach, clear and
            // attach sequence, and it is requested only when a new model arrives.
            using var _ = timeBarList.ReuseRowsForSequenceSwitch(e.NewValue is CommandSequenceModel);

            (e.OldValue as CommandSequenceModel)?.ReleaseTimeBarList();

            timeBarList.Clear();

            if (e.NewValue is CommandSequenceModel csm)
            {
                csm.SetTimeBarList(timeBarList);

                // A first command is chosen only when the new model has no selection.
                if (csm.SelectedItem == null)
                {
                    timeBarList.SelectFirstCommand();
                }
            }

            timeBarList.ResetVisuals();
        }

        private void AddToTimeBarBtn_Click(object sender, RoutedEventArgs e)
        {
            AddNewTimeBar();
        }

        private void AddNewTimeBar()
        {
            var om = Model?.ObjectPicker.SelectedObject;

            if (om != null)
            {
                timeBarList.AddObject(om);
            }
        }

        private void SequenceObjectPicker_ObjectActivated(object sender, ObjectPickerObjectEventArgs e)
        {
            AddNewTimeBar();
        }

        private void RemoveMissingEffectsButton_Click(object sender, RoutedEventArgs e)
        {
            Model?.RemoveMissingTargetEffects();
        }
    }
}
