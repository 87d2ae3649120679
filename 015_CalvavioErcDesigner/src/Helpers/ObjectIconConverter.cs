/*
 * Maps a bound object and an optional theme to an icon resource for WPF multi-bindings. The first
 * bound value picks an icon name: logic components by presentation type, objects and resource
 * types through TypeIcon, and picker entries by name first, falling back to their resource type.
 * The second value chooses the Light or Dark variant. The combined key is looked up among
 * application resources, and converting back is not supported.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Globalization;
using System.Linq;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Types;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.Helpers;

internal sealed class ObjectIconConverter : IMultiValueConverter
{
    public object? Convert(object[] values, Type targetType, Object? parameter, CultureInfo culture)
    {
        // Only the first binding value decides the icon; an empty values array gives null and so
        // no icon.
        var value = values.FirstOrDefault();
        string? iconName = value switch
        {
            LogicComponentModel componentModel => componentModel.PresentationType switch
            {
                PresentationType.Lock => "Lock",
                PresentationType.Switch => "Switch",
                PresentationType.Operation => "Operation",
                PresentationType.Puzzle => "Puzzle",
                PresentationType.Action => "Action",
                PresentationType.Experience => "Experience",
                _ => null,
            },
            ObjectModel model => TypeIcon(model.ResourceType),
            ObjectPickerType pickerType => pickerType.Name switch
            {
                nameof(PresentationType.Puzzle) => "Puzzle",
                nameof(PresentationType.Action) => "Action",
                nameof(PresentationType.Experience) => "Experience",
                _ => TypeIcon(pickerType.Value),
            },
            ResourceType type => TypeIcon(type),
            _ => null,
        };
        // Anything other than ThemeType.Light in the second slot, including a missing slot,
        // selects the Dark icons.
        var theme = values.Length > 1 && values[1] is Calvavio.ErcDesigner.Types.ThemeType.Light
            ? "Light"
            : "Dark";

        // The key joins prefix, theme and name, so a Switch component in the light theme looks up
        // ObjectIconLightSwitch; an unmapped type or a missing resource yields null.
        return iconName is not null
            ? Application.Current?.TryFindResource("ObjectIcon" + theme + iconName)
            : null;
    }

    /// <summary>
    /// Resource types without an entry here map to null, so no icon is shown for them.
    /// </summary>
    private static string? TypeIcon(ResourceType type) => type switch
    {
        ResourceType.Input => "Input",
        ResourceType.Output => "Output",
        ResourceType.Light => "Light",
        ResourceType.Actuator => "Actuator",
        ResourceType.RfidReader => "RFID",
        ResourceType.Sensor => "Sensor",
        ResourceType.TextInput => "TextInput",
        ResourceType.SmartObject => "SmartObject",
        ResourceType.InternalObject => "Variable",
        ResourceType.LogicComponentLock => "Lock",
        ResourceType.LogicComponentSwitch => "Switch",
        ResourceType.LogicComponentOperation => "Operation",
        _ => null,
    };

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
