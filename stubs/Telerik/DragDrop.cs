// Stands in for Telerik UI for WPF: DragDropManager and its event arguments, on WPF drag and drop.
using System.Windows;
using System.Windows.Input;

namespace Telerik.Windows.DragDrop
{
    public class DragInitializeEventArgs : RoutedEventArgs
    {
        internal DragInitializeEventArgs(object originalSource)
        {
            OriginalSourceItem = originalSource;
        }

        internal object OriginalSourceItem { get; }

        /// <summary>The element the drag started on.</summary>
        public new object OriginalSource => OriginalSourceItem;

        public DragDropEffects AllowedEffects { get; set; }
        public object Data { get; set; }
    }

    public class DragEventArgs : RoutedEventArgs
    {
        internal DragEventArgs(System.Windows.DragEventArgs inner)
        {
            Inner = inner;
        }

        internal System.Windows.DragEventArgs Inner { get; }

        public IDataObject Data => Inner.Data;
    }

    /// <summary>Starts WPF drags from elements and forwards WPF drop events.</summary>
    public static class DragDropManager
    {
        /// <summary>A left-button drag beyond the system distance on the element asks the handler for the data, then drags it.</summary>
        public static void AddDragInitializeHandler(UIElement element, EventHandler<DragInitializeEventArgs> handler)
        {
            Point? start = null;
            DependencyObject source = null;
            element.PreviewMouseLeftButtonDown += (_, e) => { start = e.GetPosition(element); source = e.OriginalSource as DependencyObject; };
            element.PreviewMouseLeftButtonUp += (_, _) => start = null;
            element.PreviewMouseMove += (_, e) =>
            {
                if (start is not { } from || e.LeftButton != MouseButtonState.Pressed)
                    return;
                Vector moved = e.GetPosition(element) - from;
                if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                    return;
                start = null;
                var args = new DragInitializeEventArgs(ItemUnder(source, element));
                handler(element, args);
                if (args.Data != null)
                    System.Windows.DragDrop.DoDragDrop(element, args.Data, args.AllowedEffects);
            };
        }

        public static void AddPreviewDropHandler(UIElement element, EventHandler<DragEventArgs> handler) =>
            element.PreviewDrop += (sender, e) => handler(sender, new DragEventArgs(e));

        public static void AddDropHandler(UIElement element, EventHandler<DragEventArgs> handler, bool handledEventsToo) =>
            element.AddHandler(UIElement.DropEvent, new System.Windows.DragEventHandler((sender, e) => handler(sender, new DragEventArgs(e))), handledEventsToo);

        /// <summary>The direct child of the element that holds the source (the dragged item), or the source itself.</summary>
        private static object ItemUnder(DependencyObject source, UIElement element)
        {
            for (var current = source; current is System.Windows.Media.Visual; current = System.Windows.Media.VisualTreeHelper.GetParent(current))
            {
                if (System.Windows.Media.VisualTreeHelper.GetParent(current) == element)
                    return current;
            }
            return source;
        }
    }
}
