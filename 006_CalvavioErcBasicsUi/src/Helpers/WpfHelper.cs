/*
 * Helpers that search the WPF visual tree, downward for a named element and upward for an ancestor
 * of a given type.
 */
using System.Windows;
using System.Windows.Media;

namespace Calvavio.ErcBasicsUi.Helpers
{
    public static class WpfHelper
    {
        /// <summary>
        /// Searches depth-first in child order and returns the first FrameworkElement whose Name
        /// matches, or null. The parent itself is never tested, and the loop stops as soon as a
        /// recursive call finds a match.
        /// </summary>
        public static object? FindChild(DependencyObject parent, string childName)
        {
            object? foundChild = null;
            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < childrenCount && foundChild == null; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is FrameworkElement fe && fe.Name == childName)
                {
                    foundChild = child;
                }
                else
                {
                    foundChild = FindChild(child, childName);
                }
            }
            return foundChild;
        }

        /// <summary>
        /// Walks up the visual tree and returns the nearest ancestor of type T, or null if there is none.
        /// </summary>
        public static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            // The search starts at the parent, so the child is never returned even when it is
            // itself of type T.
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null && parent is not T)
                parent = VisualTreeHelper.GetParent(parent);
            return parent as T;
        }
    }
}
