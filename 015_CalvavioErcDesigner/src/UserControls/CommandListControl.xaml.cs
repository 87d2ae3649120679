/*
 * Edits a command sequence as a list of time bars. When the DataContext is a CommandSequenceModel,
 * it takes over the TimeBarList. Selections in the list are written back to that model. The
 * buttons add the object chosen in the model's picker, or remove effects whose targets are
 * missing.
 */
using Telerik.Windows.Controls;
using System.CodeDom.Compiler;
using System.Windows.Controls;
using System.Windows.Markup;
using Calvavio.ErcDesigner.Types;
using Calvavio.ErcDesigner.DataModels;
using System.Windows;
using Calvavio.ErcDesigner.Helpers;

namespace Calvavio.ErcDesigner.UserControls
{
    /// <summary>
    /// Interaction logic for CommandListControl.xaml
    /// </summary>
    public partial class CommandListControl : UserControl
    {
        /// <summary>
        /// Null whenever the DataContext is not a CommandSequenceModel, which is why every handler
        /// checks it.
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
            // Rows are reused only when switching to another sequence. Inside this scope the old
            // model releases the list before it is cleared and handed to the new model, and the
            // visuals are reset last.
            using (timeBarList.ReuseRowsForSequenceSwitch(e.NewValue is CommandSequenceModel))
            {
                (e.OldValue as CommandSequenceModel)?.ReleaseTimeBarList();

                timeBarList.Clear();

                if (e.NewValue is CommandSequenceModel model)
                {
                    model.SetTimeBarList(timeBarList);

                    // The first command is selected only when the model has no remembered
                    // selection.
                    if (model.SelectedItem == null)
                    {
                        timeBarList.SelectFirstCommand();
                    }
                }

                timeBarList.ResetVisuals();
            }
        }

        private void AddToTimeBarBtn_Click(object sender, RoutedEventArgs e)
        {
            AddNewTimeBar();
        }

        private void AddNewTimeBar()
        {
            if (Model?.ObjectPicker.SelectedObject is { } objectModel)
            {
                timeBarList.AddObject(objectModel);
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
