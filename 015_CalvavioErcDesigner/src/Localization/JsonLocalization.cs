/*
 * Markup extension {localization:JsonLocalization Key} of the Designer's XAML. No language file ships
 * with the Designer, so the text shown is the key itself.
 */
using System.Windows.Markup;

namespace Calvavio.ErcDesigner.Localization;

[MarkupExtensionReturnType(typeof(string))]
public sealed class JsonLocalization : MarkupExtension
{
    public JsonLocalization() { }

    public JsonLocalization(string key) => Key = key;

    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    public override object ProvideValue(IServiceProvider serviceProvider) => Key;
}
