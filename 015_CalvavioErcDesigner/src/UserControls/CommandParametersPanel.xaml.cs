/*
 * Code-behind for a panel that edits the parameters of the CommandModel found in its DataContext.
 * Click handlers write the unit choice and volume mode straight into that model, and they do
 * nothing when the DataContext is not a CommandModel. Text inputs commit their binding when Enter
 * is pressed. The audio channel combo box reloads its list whenever its data context changes or
 * its drop-down opens. The radio group names carry a new GUID for each instance, so the choices in
 * each panel stay separate.
 */
using Calvavio.ErcDesigner.DataModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls
{
    /// <summary>
    /// Interaction logic for CommandParametersPanel.xaml
    /// </summary>
    public partial class CommandParametersPanel : UserControl
    {
        /// <summary>
        /// Show only value editor, not value/channel combination.
        /// </summary>
        public bool ValueOnly
        {
            get => (bool)GetValue(ValueOnlyProperty);
            set => SetValue(ValueOnlyProperty, value);
        }
        /// <summary>
        /// Defaults to false, so the full value/channel editor shows unless the markup sets this
        /// property.
        /// </summary>
        public static readonly DependencyProperty ValueOnlyProperty = DependencyProperty.Register(nameof(ValueOnly), typeof(bool), 
            typeof(CommandParametersPanel), new PropertyMetadata(false));

        /// <summary>
        /// Show value mode (RGB/CTT/w) option.
        /// </summary>
        public bool ShowRgbCctMode
        {
            get => (bool)GetValue(ShowRgbCctModeProperty);
            set => SetValue(ShowRgbCctModeProperty, value);
        }
        /// <summary>
        /// Defaults to true, so the RGB/CCT/W mode option shows unless it is turned off.
        /// </summary>
        public static readonly DependencyProperty ShowRgbCctModeProperty = DependencyProperty.Register(nameof(ShowRgbCctMode), typeof(bool), 
            typeof(CommandParametersPanel), new PropertyMetadata(true));

        /// <summary>
        /// Each instance builds its name from a new GUID in N format, which is 32 hex digits
        /// without hyphens. WPF groups radio buttons by GroupName within one root, so two panels in
        /// the same window still keep separate selections.
        /// </summary>
        public string RgbCctModeRadioGroupName { get; } = $"rgbCctEditor_{Guid.NewGuid():N}";

        public string LightChangeRadioGroupName { get; } = $"lightChangeEditor_{Guid.NewGuid():N}";

        public string PatternValueUnitRadioGroupName { get; } = $"patternValueUnit_{Guid.NewGuid():N}";

        public string ValueUnitRadioGroupName { get; } = $"lightValueUnit_{Guid.NewGuid():N}";
        /// <summary>
        /// Null whenever the DataContext is not a CommandModel, which is why every handler checks
        /// it before writing.
        /// </summary>
        private CommandModel? Model => DataContext as CommandModel;

        public CommandParametersPanel()
        {
            InitializeComponent();
        }

        #region "Light color change" parameters

        private void PercentageUnit_Click(object sender, RoutedEventArgs e)
        {
            if (Model != null)
            {
                Model.UseByteValue = false;
            }
        }

        private void ByteUnit_Click(object sender, RoutedEventArgs e)
        {
            if (Model != null)
            {
                Model.UseByteValue = true;
            }
        }

        /// <summary>
        /// Pushes the typed text into the bound source as soon as Enter is pressed. Marking the
        /// event handled stops Enter from going any further. The cast throws InvalidCastException
        /// if the sender is not a TextBox, and the null-conditional skips the update when Text has
        /// no binding.
        /// </summary>
        private void ByteValueInput_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                var textBox = (System.Windows.Controls.TextBox)sender;
                textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
                e.Handled = true;
            }
        }
        #endregion

        private void AudioPlayerChannel_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            RefreshAudioPlayerChannels((Telerik.Windows.Controls.RadComboBox)sender);
        }

        private void AudioPlayerChannel_DropDownOpened(object sender, EventArgs e)
        {
            RefreshAudioPlayerChannels((Telerik.Windows.Controls.RadComboBox)sender);
        }

        /// <summary>
        /// Swaps in the model's current channel list, or null when the DataContext is not a
        /// CommandModel, which empties the list. UpdateTarget then reads SelectedItem back from the
        /// source, so the selection is applied again against the new items.
        /// </summary>
        private static void RefreshAudioPlayerChannels(Telerik.Windows.Controls.RadComboBox comboBox)
        {
            comboBox.ItemsSource = (comboBox.DataContext as CommandModel)?.GetAudioPlayerChannels();
            comboBox.GetBindingExpression(System.Windows.Controls.Primitives.Selector.SelectedItemProperty)?.UpdateTarget();
        }

        /// <summary>
        /// A checked box sets Volume, and an unchecked or indeterminate box sets None. A sender
        /// that is not a CheckBox leaves the variable null, so it also maps to None.
        /// </summary>
        private void VolumeCheckBox_Click(object sender, RoutedEventArgs e)
        {
            var radioButton = sender as CheckBox;
            if (Model != null)
            {
                if (radioButton?.IsChecked == true)
                {
                    Model.VolumePropChangeMode = CommandModel.VolumePropChangeModeType.Volume;
                }
                else
                {
                    Model.VolumePropChangeMode = CommandModel.VolumePropChangeModeType.None; 
                }
            }
        }

        /// <summary>
        /// Moves the slider straight to the clicked point instead of stepping toward it. For
        /// example, with an ActualWidth of 200, a click at X 50 gives 0.25, and with Maximum 100
        /// the value becomes 25. The event is not marked handled, so the slider's own handling
        /// still runs.
        /// </summary>
        private void Slider_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is Slider slider)
            {
                var clickPoint = e.GetPosition(slider);
                var percentage = 1.0 / slider.ActualWidth * clickPoint.X;
                var value = slider.Maximum * percentage;
                slider.Value = value;
            }
        }
    }
}
