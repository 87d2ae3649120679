/*
 * Marker control whose ThresholdHeight dependency property defaults to 20 and can be bound or
 * styled from XAML.
 */
using System.Windows;
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace Calvavio.ErcDesigner.UserControls;
/// <summary>
/// Interaction logic for ThresholdMarker.xaml
/// </summary>
public partial class ThresholdMarker : UserControl
{
    public ThresholdMarker()
    {
        InitializeComponent();
    }
    public double ThresholdHeight
    {
        // Returns 0 instead of reading the property store while the registration field is still
        // null.
        get => ThresholdHeightProperty == null ? 0 : (double)GetValue(ThresholdHeightProperty);
        set => SetValue(ThresholdHeightProperty, value);
    }

    public static readonly DependencyProperty ThresholdHeightProperty =
        DependencyProperty.Register(
            nameof(ThresholdHeight),
            typeof(double),
            typeof(ThresholdMarker),
            new PropertyMetadata(20.0));
}
