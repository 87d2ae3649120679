/*
 * Code-behind for a panel that edits the CommandModel in its DataContext. Click handlers write the
 * unit choice and the volume mode straight to the model. The Enter key pushes a text box's binding
 * to its source, and a click on a slider moves it to the clicked position. Each instance gets its
 * own radio group names, so radio buttons in separate panels do not share groups.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.UserControls.PropertiesViews;

namespace Calvavio.ErcDesigner.UserControls
{
    /// <summary>
    /// Interaction logic for CommandParametersPanel.xaml
    /// </summary>
    public partial class CommandParametersPanel : UserControl
    {
        public static readonly DependencyProperty ValueOnlyProperty =
            DependencyProperty.Register(nameof(ValueOnly), typeof(bool), typeof(CommandParametersPanel), new PropertyMetadata(false));

        public bool ValueOnly
        {
            get { return (bool)GetValue(ValueOnlyProperty); }
            set { SetValue(ValueOnlyProperty, value); }
        }

        /// <summary>
        /// A GUID in "N" format (32 hex digits, no dashes) makes each name unique per instance; WPF
        /// radio buttons with the same GroupName are mutually exclusive within a scope, so shared
        /// names would link the panels.
        /// </summary>
        public string RgbCctModeRadioGroupName { get; } = $"rgbCctEditor_{Guid.NewGuid():N}";
        public string LightChangeRadioGroupName { get; } = $"lightChangeEditor_{Guid.NewGuid():N}";
        public string PatternValueUnitRadioGroupName { get; } = $"patternValueUnit_{Guid.NewGuid():N}";
        public string ValueUnitRadioGroupName { get; } = $"lightValueUnit_{Guid.NewGuid():N}";

        private void PercentageUnit_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when DataContext is not a CommandModel.
            if (Model != null)
                Model.UseByteValue = false;
        }

        private void ByteUnit_Click(object sender, RoutedEventArgs e)
        {
            if (Model != null)
                Model.UseByteValue = true;
        }

        private void ByteValueInput_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // On Enter, commits the typed value at once rather than waiting for the binding's
            // usual update trigger.
            if (e.Key != Key.Return)
                return;

            ((TextBox)sender).GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            // Handled stops the Enter key from being processed any further.
            e.Handled = true;
        }

        public CommandParametersPanel()
        {
            this.InitializeComponent();
        }

        private CommandModel? Model => DataContext as CommandModel;

        private void VolumeCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox cbx || Model == null)
                return;

            // An indeterminate (null) IsChecked counts as unchecked and sets None.
            if (cbx.IsChecked == true)
                Model.VolumePropChangeMode = CommandModel.VolumePropChangeModeType.Volume;
            else
                Model.VolumePropChangeMode = CommandModel.VolumePropChangeModeType.None;
        }

        private void Slider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Slider slider)
                return;

            var position = e.GetPosition(slider);
            // Maps the click's X position to a fraction of the width times Maximum; for example,
            // width 200, click at X 50 and Maximum 100 give a factor of 0.25 and a value of 25.
            // Minimum is not part of the formula, and the Slider coerces the result into its
            // range.
            double factor = 1d / slider.ActualWidth * position.X;
            double value = slider.Maximum * factor;
            slider.Value = value;
        }

    }
}
