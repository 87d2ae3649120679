/*
 * Attached properties {Comp:TextBlock.*} of RoomOverviewViewer.xaml: the group name is shown with
 * every occurrence of the search text (BoldMultiple) in bold.
 */
using System.Windows;
using System.Windows.Documents;

namespace Calvavio.ErcBasics.Comp;

public static class TextBlock
{
    public static readonly DependencyProperty InlineOptionProperty = DependencyProperty.RegisterAttached(
        "InlineOption", typeof(string), typeof(TextBlock));

    public static readonly DependencyProperty BoldMultipleProperty = DependencyProperty.RegisterAttached(
        "BoldMultiple", typeof(string), typeof(TextBlock), new PropertyMetadata(null, (d, _) => Apply(d)));

    public static readonly DependencyProperty BoldMultipleLimitProperty = DependencyProperty.RegisterAttached(
        "BoldMultipleLimit", typeof(bool), typeof(TextBlock));

    public static string GetInlineOption(DependencyObject d) => (string)d.GetValue(InlineOptionProperty);
    public static void SetInlineOption(DependencyObject d, string value) => d.SetValue(InlineOptionProperty, value);
    public static string GetBoldMultiple(DependencyObject d) => (string)d.GetValue(BoldMultipleProperty);
    public static void SetBoldMultiple(DependencyObject d, string value) => d.SetValue(BoldMultipleProperty, value);
    public static bool GetBoldMultipleLimit(DependencyObject d) => (bool)d.GetValue(BoldMultipleLimitProperty);
    public static void SetBoldMultipleLimit(DependencyObject d, bool value) => d.SetValue(BoldMultipleLimitProperty, value);

    private static void Apply(DependencyObject d)
    {
        if (d is not System.Windows.Controls.TextBlock block)
            return;
        var text = block.Text ?? string.Empty;
        var find = GetBoldMultiple(d);
        block.Inlines.Clear();
        var start = 0;
        for (var at = string.IsNullOrEmpty(find) ? -1 : text.IndexOf(find, StringComparison.OrdinalIgnoreCase);
             at >= 0; at = text.IndexOf(find, start, StringComparison.OrdinalIgnoreCase))
        {
            block.Inlines.Add(new Run(text[start..at]));
            block.Inlines.Add(new Bold(new Run(text.Substring(at, find.Length))));
            start = at + find.Length;
        }
        block.Inlines.Add(new Run(text[start..]));
    }
}
