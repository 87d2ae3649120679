/*
 * Walks the visual tree depth-first from a root, pushing each editable TextBox's text into its
 * bound source, and reports whether every visited box is free of validation errors afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Calvavio.ErcDesigner.Helpers;

/// <summary>
/// Publishes unfocused Effects-pane text edits before the dialog can read properties.
/// </summary>
internal static class PendingEffectEdits
{
    internal static bool TryCommit(System.Windows.DependencyObject root)
    {
        // Hidden or collapsed branches are skipped entirely and count as valid.
        if (root is UIElement element && element.Visibility != System.Windows.Visibility.Visible)
        {
            return true;
        }
        var valid = true;
        if (root is TextBox { IsEnabled: true, IsReadOnly: false } box)
        {
            var binding = box.GetBindingExpression(TextBox.TextProperty);
            // OneTime and OneWay bindings never write back, so only bindings that push to their
            // source are updated.
            if (binding is not null && binding.ParentBinding.Mode is not BindingMode.OneTime and not BindingMode.OneWay)
            {
                binding.UpdateSource();
            }
            valid = !Validation.GetHasError(box);
        }

        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            // Using &= instead of && keeps visiting later children after a failure, so every
            // visible box is still committed.
            valid &= TryCommit(VisualTreeHelper.GetChild(root, i));
        }
        return valid;
    }
}
