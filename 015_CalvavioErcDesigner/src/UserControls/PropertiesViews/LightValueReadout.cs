/*
 * The scene value readout of DmxSceneLightPropertiesView.xaml: the swatch and text of the
 * DmxSceneLightModel it inherits as DataContext.
 */
using System.Windows;
using System.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls.PropertiesViews;

public sealed class LightValueReadout : UserControl
{
    public LightValueReadout()
    {
        var swatch = new Border { Width = 16, Height = 16, Margin = new Thickness(0, 0, 6, 0) };
        swatch.SetBinding(Border.BackgroundProperty, "StatusSwatch");
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        text.SetBinding(TextBlock.TextProperty, "StatusText");
        Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { swatch, text } };
    }
}
