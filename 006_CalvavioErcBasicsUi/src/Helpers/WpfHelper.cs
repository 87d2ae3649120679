using System.Windows;
using System.Windows.Media;

namespace Calvavio.ErcBasicsUi.Helpers
{
    public static class WpfHelper
    {
        /// <summary>
        /// Depth-first search of the visual tree returning the first element with that name;
        /// returns null if none is found or the tree is not yet built.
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
                    // Recursing sets foundChild, which stops the loop once a match is found
                    // deeper.
                    foundChild = FindChild(child, childName);
                }
            }
            return foundChild;
        }
    }
}
