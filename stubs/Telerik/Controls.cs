// Stands in for Telerik UI for WPF: buttons, lists, combo box, tabs, numeric input, glyph, busy and progress indicators.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Data;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    public class RadButton : Button { }

    public class RadToggleButton : ToggleButton { }

    public class RadRadioButton : RadioButton
    {
        /// <summary>Attached in cell styles; kept as a plain value.</summary>
        public static readonly DependencyProperty TriggerModeProperty = DependencyProperty.RegisterAttached(
            "TriggerMode", typeof(object), typeof(RadRadioButton), new PropertyMetadata(null));

        public static object GetTriggerMode(DependencyObject element) => element.GetValue(TriggerModeProperty);
        public static void SetTriggerMode(DependencyObject element, object value) => element.SetValue(TriggerModeProperty, value);
    }

    /// <summary>A toggle button that opens its DropDownContent in a popup.</summary>
    public class RadDropDownButton : ToggleButton
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            nameof(IsOpen), typeof(bool), typeof(RadDropDownButton),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        private readonly Popup _popup;

        public RadDropDownButton()
        {
            _popup = new Popup { PlacementTarget = this, StaysOpen = false };
            _popup.SetBinding(Popup.IsOpenProperty, new Binding(nameof(IsOpen)) { Source = this, Mode = BindingMode.TwoWay });
            SetBinding(IsCheckedProperty, new Binding(nameof(IsOpen)) { Source = this, Mode = BindingMode.TwoWay });
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public object DropDownContent
        {
            get => _popup.Child;
            set => _popup.Child = value as UIElement ?? new ContentPresenter { Content = value };
        }

        public PlacementMode DropDownPlacement
        {
            get => _popup.Placement;
            set => _popup.Placement = value;
        }
    }

    /// <summary>A combo box that shows EmptyText (greyed) while nothing is selected.</summary>
    public class RadComboBox : ComboBox
    {
        public static readonly DependencyProperty EmptyTextProperty = DependencyProperty.Register(
            nameof(EmptyText), typeof(string), typeof(RadComboBox), new PropertyMetadata(null, (d, _) => ((RadComboBox)d).UpdateEmptyText()));

        private EmptyTextAdorner _adorner;

        public RadComboBox()
        {
            Loaded += (_, _) => UpdateEmptyText();
        }

        public string EmptyText
        {
            get => (string)GetValue(EmptyTextProperty);
            set => SetValue(EmptyTextProperty, value);
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            UpdateEmptyText();
        }

        private void UpdateEmptyText()
        {
            if (AdornerLayer.GetAdornerLayer(this) is not { } layer)
                return;
            bool show = SelectedItem == null && !string.IsNullOrEmpty(EmptyText);
            if (show && _adorner == null)
                layer.Add(_adorner = new EmptyTextAdorner(this));
            else if (!show && _adorner != null)
            {
                layer.Remove(_adorner);
                _adorner = null;
            }
            _adorner?.InvalidateVisual();
        }

        private sealed class EmptyTextAdorner(RadComboBox owner) : Adorner(owner)
        {
            protected override void OnRender(DrawingContext drawingContext)
            {
                var text = new FormattedText(owner.EmptyText ?? string.Empty, System.Globalization.CultureInfo.CurrentUICulture,
                    owner.FlowDirection, new Typeface(owner.FontFamily, owner.FontStyle, owner.FontWeight, owner.FontStretch),
                    owner.FontSize, Brushes.Gray, VisualTreeHelper.GetDpi(owner).PixelsPerDip);
                drawingContext.DrawText(text, new System.Windows.Point(owner.Padding.Left + 4, (owner.ActualHeight - text.Height) / 2));
            }
        }
    }

    public class RadListBox : ListBox
    {
        protected override DependencyObject GetContainerForItemOverride() => new RadListBoxItem();
        protected override bool IsItemItsOwnContainerOverride(object item) => item is RadListBoxItem;
    }

    public class RadListBoxItem : ListBoxItem { }

    public class RadTabControl : TabControl { }

    public class RadTabItem : TabItem { }

    public class RadTreeViewItem : TreeViewItem { }

    /// <summary>Shows one character of the symbol font as an icon.</summary>
    public class RadGlyph : TextBlock
    {
        public RadGlyph()
        {
            // Telerik's RadGlyph draws from its own TelerikWebUI icon font by default. This stub
            // uses Segoe MDL2 Assets, so a glyph code meant for the Telerik font shows a different
            // symbol or none.
            FontFamily = new FontFamily("Segoe MDL2 Assets");
        }

        public string Glyph
        {
            get => Text;
            set => Text = value;
        }
    }

    /// <summary>Shows its content (through BusyContentTemplate) only while IsBusy is true.</summary>
    public class RadBusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
            nameof(IsBusy), typeof(bool), typeof(RadBusyIndicator),
            new PropertyMetadata(false, (d, e) => ((UIElement)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        /// <summary>
        /// Telerik's busy indicator keeps its content visible and lays the busy overlay over it
        /// while IsBusy is true. This stub hides the whole control, content included, whenever
        /// IsBusy is false.
        /// </summary>
        public RadBusyIndicator()
        {
            Visibility = Visibility.Collapsed;
        }

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        /// <summary>
        /// This has no effect in this stub. Telerik's indicator uses it to switch its progress
        /// animation.
        /// </summary>
        public bool IsIndeterminate { get; set; }

        public DataTemplate BusyContentTemplate
        {
            get => ContentTemplate;
            set => ContentTemplate = value;
        }
    }

    public class RadProgressBar : ProgressBar { }
}

namespace Telerik.Windows.Controls.Input
{
    /// <summary>A text box holding a number, stepped by Interval with the arrow keys, never below Minimum.</summary>
    public class RadNumericUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double?), typeof(RadNumericUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((RadNumericUpDown)d).ShowValue(), (d, v) => ((RadNumericUpDown)d).Coerce((double?)v)));

        public double? Value
        {
            get => (double?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>
        /// Only Minimum is enforced. This stub has no Maximum, unlike Telerik's control, which
        /// clamps the value to both bounds.
        /// </summary>
        public double Minimum { get; set; } = double.MinValue;

        public double Interval { get; set; } = 1;

        private object Coerce(double? value) => value is { } v && v < Minimum ? Minimum : value;

        private void ShowValue()
        {
            string text = Value?.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
            if (Text != text)
                Text = text;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (string.IsNullOrWhiteSpace(Text))
                SetCurrentValue(ValueProperty, null);
            else if (double.TryParse(Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double value) && value != Value)
                SetCurrentValue(ValueProperty, value);
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            ShowValue();
        }

        /// <summary>
        /// Here the value steps only with the Up and Down keys. Telerik's control also shows
        /// increase and decrease buttons.
        /// </summary>
        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key is System.Windows.Input.Key.Up or System.Windows.Input.Key.Down)
            {
                SetCurrentValue(ValueProperty, (Value ?? 0) + (e.Key == System.Windows.Input.Key.Up ? Interval : -Interval));
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
