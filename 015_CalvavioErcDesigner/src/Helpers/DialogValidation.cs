using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Calvavio.ErcDesigner.Helpers;

/// <summary>
/// Detects whether any element in the visual tree reports a validation error, so the OK button
/// of a dialog can be disabled. Returns true on the first error found; the traversal then stops.
/// </summary>
internal static class DialogValidation
{
    internal static bool HasErrors(DependencyObject element)
    {
        if (Validation.GetHasError(element))
            return true;

        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(element); index++)
        {
            if (HasErrors(VisualTreeHelper.GetChild(element, index)))
                return true;
        }

        return false;
    }
}
