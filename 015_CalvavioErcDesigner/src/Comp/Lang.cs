/*
 * Markup extension {Comp:Lang Key=...} of RoomOverviewViewer.xaml. No language file ships with the
 * Designer, so the text shown is the key itself.
 */
using System.Windows.Markup;

namespace Calvavio.ErcBasics.Comp;

[MarkupExtensionReturnType(typeof(string))]
public sealed class Lang : MarkupExtension
{
    public string Key { get; set; } = "";

    public override object ProvideValue(IServiceProvider serviceProvider) => Key;
}
