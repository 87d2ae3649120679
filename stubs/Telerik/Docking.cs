// Stands in for Telerik UI for WPF: RadDocking, its split containers, pane groups and panes, on WPF panels and tabs.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Telerik.Windows.Controls.Docking;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// Lays out its split containers at their InitialPosition around the DocumentHost, which fills the rest.
    /// The pane last selected is the ActivePane. Panes stay in place (no floating windows).
    /// </summary>
    public class RadDocking : DockPanel
    {
        private object _documentHost;

        public RadDocking()
        {
            AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(OnGroupSelectionChanged));
            AddHandler(Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnFocusChanged));
        }

        public object DocumentHost
        {
            get => _documentHost;
            set
            {
                if (_documentHost is UIElement old)
                    Children.Remove(old);
                _documentHost = value;
                if (value is UIElement element)
                    Children.Add(element);
            }
        }

        /// <summary>
        /// Callers can only read ActivePane here. In Telerik it can also be set, which activates a
        /// pane.
        /// </summary>
        public RadPane ActivePane { get; private set; }

        public IEnumerable<RadPane> Panes => Descendants(this).OfType<RadPane>();

        public IEnumerable<RadSplitContainer> SplitContainers => Children.OfType<RadSplitContainer>();

        public event EventHandler<ActivePangeChangedEventArgs> ActivePaneChanged;
        public event EventHandler<StateChangeEventArgs> PreviewClose;
        public event EventHandler<StateChangeEventArgs> Close;

        /// <summary>Raised for each floating tool window; panes do not float here, so it is never raised.</summary>
        public event EventHandler<ElementCreatedEventArgs> ToolWindowCreated;

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            LastChildFill = true;
            foreach (var container in SplitContainers)
                SetDock(container, container.InitialPosition switch
                {
                    DockState.DockedLeft => Dock.Left,
                    DockState.DockedTop => Dock.Top,
                    DockState.DockedBottom => Dock.Bottom,
                    _ => Dock.Right
                });
            if (_documentHost is UIElement host)
            {
                Children.Remove(host);
                Children.Add(host);
            }
        }

        /// <summary>Closes (hides) a pane, unless a PreviewClose handler marks the event handled.</summary>
        internal void ClosePane(RadPane pane)
        {
            var args = new StateChangeEventArgs(new[] { pane });
            PreviewClose?.Invoke(this, args);
            if (args.Handled)
                return;
            pane.IsHidden = true;
            Close?.Invoke(this, new StateChangeEventArgs(new[] { pane }));
        }

        private void OnGroupSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource is RadPaneGroup && e.AddedItems.OfType<RadPane>().FirstOrDefault() is { } pane)
                SetActivePane(pane);
        }

        private void OnFocusChanged(object sender, KeyboardFocusChangedEventArgs e)
        {
            for (var element = e.NewFocus as DependencyObject; element != null && element != this; element = LogicalTreeHelper.GetParent(element) ?? (element is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(element) : null))
            {
                if (element is RadPane pane)
                {
                    SetActivePane(pane);
                    return;
                }
            }
        }

        private void SetActivePane(RadPane pane)
        {
            if (ActivePane == pane)
                return;
            ActivePane = pane;
            ActivePaneChanged?.Invoke(this, new ActivePangeChangedEventArgs());
        }

        private static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
            {
                yield return child;
                foreach (var inner in Descendants(child))
                    yield return inner;
            }
        }
    }

    /// <summary>Holds pane groups side by side; the last one fills.</summary>
    public class RadSplitContainer : DockPanel
    {
        public DockState InitialPosition { get; set; } = DockState.DockedLeft;
    }

    /// <summary>Shows its panes as tabs.</summary>
    public class RadPaneGroup : TabControl
    {
        protected override DependencyObject GetContainerForItemOverride() => new RadPane();
        protected override bool IsItemItsOwnContainerOverride(object item) => item is RadPane;
    }

    /// <summary>A tab of a pane group; a hidden pane is collapsed, and its header has a close button.</summary>
    public class RadPane : TabItem
    {
        public static readonly DependencyProperty IsHiddenProperty = DependencyProperty.Register(
            nameof(IsHidden), typeof(bool), typeof(RadPane), new PropertyMetadata(false, OnIsHiddenChanged));

        public RadPane()
        {
            var header = new FrameworkElementFactory(typeof(DockPanel));
            var close = new FrameworkElementFactory(typeof(Button));
            close.SetValue(ContentControl.ContentProperty, "×");
            close.SetValue(DockPanel.DockProperty, Dock.Right);
            close.SetValue(MarginProperty, new Thickness(6, 0, 0, 0));
            close.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler((s, _) =>
                DockingLogicalTreeHelper.GetParentDocking(this)?.ClosePane(this)));
            header.AppendChild(close);
            var text = new FrameworkElementFactory(typeof(ContentPresenter));
            text.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding());
            header.AppendChild(text);
            HeaderTemplate = new DataTemplate { VisualTree = header };
        }

        public bool IsHidden
        {
            get => (bool)GetValue(IsHiddenProperty);
            set => SetValue(IsHiddenProperty, value);
        }

        private static void OnIsHiddenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pane = (RadPane)d;
            pane.Visibility = (bool)e.NewValue ? Visibility.Collapsed : Visibility.Visible;
            if ((bool)e.NewValue && pane.IsSelected && ItemsControl.ItemsControlFromItemContainer(pane) is RadPaneGroup group)
            {
                var next = group.Items.OfType<RadPane>().FirstOrDefault(p => p != pane && !p.IsHidden);
                if (next != null)
                    next.IsSelected = true;
            }
        }
    }
}

namespace Telerik.Windows.Controls.Docking
{
    /// <summary>
    /// This enum lacks Telerik's FloatingDockable and FloatingOnly states, since no pane floats in
    /// this stub.
    /// </summary>
    public enum DockState { DockedLeft, DockedRight, DockedTop, DockedBottom }

    /// <summary>
    /// These event args carry no data in this stub. Telerik's version gives the OldPane and NewPane
    /// of the change.
    /// </summary>
    public class ActivePangeChangedEventArgs : EventArgs { }

    /// <summary>The panes a close concerns; Handled stops a close in PreviewClose.</summary>
    public class StateChangeEventArgs(IEnumerable<RadPane> panes) : EventArgs
    {
        public IEnumerable<RadPane> Panes { get; } = panes;
        public bool Handled { get; set; }
    }

    public class ElementCreatedEventArgs : EventArgs
    {
        public DependencyObject CreatedElement { get; init; }
    }

    /// <summary>A window holding floating panes.</summary>
    public class ToolWindow : Window { }

    public static class DockingPanel
    {
        public static readonly DependencyProperty InitialSizeProperty = DependencyProperty.RegisterAttached(
            "InitialSize", typeof(Size), typeof(DockingPanel), new PropertyMetadata(Size.Empty));

        /// <summary>The size set for the element, or else its current rendered size.</summary>
        public static Size GetInitialSize(DependencyObject element)
        {
            var size = (Size)element.GetValue(InitialSizeProperty);
            return !size.IsEmpty || element is not FrameworkElement fe ? size : new Size(fe.ActualWidth, fe.ActualHeight);
        }

        public static void SetInitialSize(DependencyObject element, Size value) => element.SetValue(InitialSizeProperty, value);
    }

    public static class DockingLogicalTreeHelper
    {
        public static RadDocking GetParentDocking(DependencyObject element) => Ancestor<RadDocking>(element);

        public static ToolWindow GetParentToolWindow(DependencyObject element) => Window.GetWindow(element) as ToolWindow;

        private static T Ancestor<T>(DependencyObject element) where T : DependencyObject
        {
            for (var parent = element; parent != null; parent = LogicalTreeHelper.GetParent(parent) ?? (parent is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(parent) : null))
            {
                if (parent is T match)
                    return match;
            }
            return null;
        }
    }
}
