// Stands in for Telerik UI for WPF: RadDiagram with its shapes, connections, serialization, snapping and undo, on a WPF ListBox over a Canvas.
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Linq;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Controls.Diagrams.Primitives;
using Telerik.Windows.Diagrams.Core;

namespace Telerik.Windows
{
    public class RadRoutedEventArgs : RoutedEventArgs { }
}

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A selectable surface of shapes and connections. Shapes are moved by dragging them (snapped to the grid
    /// or to other shapes when enabled); a drag with Shift held draws a connection from one shape to another.
    /// Delete removes the selection, Ctrl+Z / Ctrl+Y undo and redo, a dropped SerializationInfo adds its shapes.
    /// Save and Load write and read the diagram as XML.
    /// </summary>
    public class RadDiagram : ListBox
    {
        public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register(
            nameof(Zoom), typeof(double), typeof(RadDiagram), new PropertyMetadata(1.0, (d, _) => ((RadDiagram)d).ApplyZoom()));

        private readonly SnappingService _snapping = new SnappingService();
        private DiagramCanvas _canvas;
        private RadDiagramShape _dragShape;
        private Point _dragStart, _dragOrigin;
        private bool _connecting;
        private bool _isBackgroundSurfaceVisible;

        public RadDiagram()
        {
            SelectionMode = SelectionMode.Extended;
            AllowDrop = true;
            Focusable = true;
            ServiceLocator = new ServiceLocator();
            ServiceLocator.Register<ISnappingService>(_snapping);
            var panel = new FrameworkElementFactory(typeof(DiagramCanvas));
            panel.AddHandler(LoadedEvent, new RoutedEventHandler((s, _) => { _canvas = (DiagramCanvas)s; ApplyZoom(); }));
            ItemsPanel = new ItemsPanelTemplate(panel);
            ScrollViewer.SetHorizontalScrollBarVisibility(this, ScrollBarVisibility.Auto);
        }

        public double Zoom
        {
            get => (double)GetValue(ZoomProperty);
            set => SetValue(ZoomProperty, value);
        }

        public bool IsSnapToGridEnabled { get; set; }
        public bool IsSnapToItemsEnabled { get; set; }
        public double SnapX { get; set; } = 10;
        public double SnapY { get; set; } = 10;
        public bool IsConnectorsManipulationEnabled { get; set; } = true;
        /// <summary>
        /// This value is only stored: the stub has no zooming with the mouse wheel, unlike Telerik,
        /// where the wheel zooms the diagram while it is enabled.
        /// </summary>
        public bool IsZoomEnabled { get; set; } = true;
        public bool IsEditable { get; set; } = true;
        public bool IsManipulationEnabled { get; set; } = true;

        public bool IsBackgroundSurfaceVisible
        {
            get => _isBackgroundSurfaceVisible;
            set { _isBackgroundSurfaceVisible = value; ApplyBackground(); }
        }

        public ServiceLocator ServiceLocator { get; }

        public UndoRedoService UndoRedoService { get; } = new UndoRedoService();

        public new IEnumerable<object> Items => base.Items.Cast<object>();

        public IEnumerable<IShape> Shapes => base.Items.OfType<IShape>();

        public IEnumerable<IConnection> Connections => base.Items.OfType<IConnection>();

        /// <summary>The visible part of the diagram, in diagram coordinates.</summary>
        public Rect Viewport
        {
            get
            {
                var viewer = FindScrollViewer();
                return viewer == null
                    ? new Rect(0, 0, ActualWidth / Zoom, ActualHeight / Zoom)
                    : new Rect(viewer.HorizontalOffset / Zoom, viewer.VerticalOffset / Zoom, viewer.ViewportWidth / Zoom, viewer.ViewportHeight / Zoom);
            }
        }

        public event EventHandler<DiagramItemsChangedEventArgs> ItemsChanged;
        public event EventHandler<ShapeSerializationRoutedEventArgs> ShapeSerialized;
        public event EventHandler<ShapeSerializationRoutedEventArgs> ShapeDeserialized;
        public event EventHandler<ConnectionSerializationRoutedEventArgs> ConnectionSerialized;
        public event EventHandler<ConnectionSerializationRoutedEventArgs> ConnectionDeserialized;
        public event EventHandler<DiagramSerializationRoutedEventArgs> MetadataSerialized;
        public event EventHandler<DiagramSerializationRoutedEventArgs> MetadataDeserialized;
        public event EventHandler<RadRoutedEventArgs> Serialized;
        public event EventHandler<RadRoutedEventArgs> Deserialized;
        public event EventHandler<DragRoutedEventArgs> PreviewDrag;
        /// <summary>
        /// This stub never raises this event because it has no resizing, unlike Telerik, where
        /// shapes are resized by dragging their resize handles.
        /// </summary>
        public event EventHandler<ResizeRoutedEventArgs> PreviewResize;
        public event EventHandler<ManipulationRoutedEventArgs> ConnectionManipulationCompleted;

        /// <summary>
        /// The shapeType and useUndoRedo arguments are ignored in this stub: adding a shape records
        /// no undo step and leaves the shape's geometry unchanged. In Telerik, useUndoRedo puts the
        /// addition on the undo stack.
        /// </summary>
        public void AddShape(IShape shape, CommonShapeType shapeType, Point? position, bool useUndoRedo)
        {
            if (position is { } at)
                shape.Position = at;
            base.Items.Add(shape);
        }

        /// <summary>
        /// useUndoRedo is ignored in this stub, so removing a shape and its attached connections
        /// cannot be undone. In Telerik, the removal is recorded for undo when the argument is
        /// true.
        /// </summary>
        public void RemoveShape(IShape shape, bool useUndoRedo)
        {
            foreach (var connection in Connections.Where(c => c.Source == shape || c.Target == shape).ToList())
                base.Items.Remove(connection);
            base.Items.Remove(shape);
        }

        /// <summary>
        /// useUndoRedo is ignored here as well, so a removed connection cannot be brought back by
        /// Ctrl+Z, unlike Telerik, where the removal goes on the undo stack.
        /// </summary>
        public void RemoveConnection(IConnection connection, bool useUndoRedo) => base.Items.Remove(connection);

        public void Clear() => base.Items.Clear();

        /// <summary>Sets the zoom and scrolls so that the given diagram point is at the top left.</summary>
        public void BringIntoView(Point topLeft, double zoom, bool animate)
        {
            // The animate argument is ignored in this stub, so the zoom and scroll change at once.
            // In Telerik, passing true animates the move.
            Zoom = zoom;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                var viewer = FindScrollViewer();
                viewer?.ScrollToHorizontalOffset(topLeft.X * Zoom);
                viewer?.ScrollToVerticalOffset(topLeft.Y * Zoom);
            }));
        }

        /// <summary>Writes shapes, connections and metadata as XML; handlers add their own values.</summary>
        public string Save()
        {
            var shapes = Shapes.ToList();
            var root = new XElement("Diagram");
            var metadata = new SerializationInfo { ["Zoom"] = Zoom.ToString(CultureInfo.InvariantCulture) };
            MetadataSerialized?.Invoke(this, new DiagramSerializationRoutedEventArgs(metadata));
            root.Add(metadata.ToXml("Metadata"));
            foreach (var shape in shapes)
            {
                var info = ShapeInfo(shape);
                info["Id"] = shapes.IndexOf(shape).ToString(CultureInfo.InvariantCulture);
                ShapeSerialized?.Invoke(this, new ShapeSerializationRoutedEventArgs(shape, info));
                root.Add(info.ToXml("Shape"));
            }
            foreach (var connection in Connections)
            {
                var info = new SerializationInfo
                {
                    ["Source"] = shapes.IndexOf(connection.Source).ToString(CultureInfo.InvariantCulture),
                    ["Target"] = shapes.IndexOf(connection.Target).ToString(CultureInfo.InvariantCulture)
                };
                ConnectionSerialized?.Invoke(this, new ConnectionSerializationRoutedEventArgs(connection, info));
                root.Add(info.ToXml("Connection"));
            }
            Serialized?.Invoke(this, new RadRoutedEventArgs());
            return root.ToString();
        }

        /// <summary>Replaces the content with the diagram written by Save.</summary>
        public void Load(string xml)
        {
            Clear();
            var root = XElement.Parse(xml);
            var shapes = new Dictionary<string, IShape>();
            foreach (var element in root.Elements("Shape"))
            {
                var info = SerializationInfo.FromXml(element);
                var shape = CreateShape(info);
                ShapeDeserialized?.Invoke(this, new ShapeSerializationRoutedEventArgs(shape, info));
                shapes[(string)info["Id"] ?? string.Empty] = shape;
                base.Items.Add(shape);
            }
            foreach (var element in root.Elements("Connection"))
            {
                var info = SerializationInfo.FromXml(element);
                if (!shapes.TryGetValue((string)info["Source"] ?? string.Empty, out var source) || !shapes.TryGetValue((string)info["Target"] ?? string.Empty, out var target))
                    continue;
                var connection = new RadDiagramConnection { Source = source, Target = target };
                ConnectionDeserialized?.Invoke(this, new ConnectionSerializationRoutedEventArgs(connection, info));
                base.Items.Add(connection);
            }
            if (root.Element("Metadata") is { } meta)
                MetadataDeserialized?.Invoke(this, new DiagramSerializationRoutedEventArgs(SerializationInfo.FromXml(meta)));
            Deserialized?.Invoke(this, new RadRoutedEventArgs());
        }

        internal static SerializationInfo ShapeInfo(IShape shape)
        {
            var info = new SerializationInfo
            {
                ["Position"] = shape.Position.ToInvariant(),
                ["Width"] = ((FrameworkElement)shape).Width.ToString(CultureInfo.InvariantCulture),
                ["Height"] = ((FrameworkElement)shape).Height.ToString(CultureInfo.InvariantCulture)
            };
            if (shape.Content is string text)
                info["Content"] = text;
            return info;
        }

        private static RadDiagramShape CreateShape(SerializationInfo info)
        {
            var shape = new RadDiagramShape { Position = Utils.ToPoint((string)info["Position"]) ?? default(Point) };
            if (double.TryParse((string)info["Width"], NumberStyles.Float, CultureInfo.InvariantCulture, out double width))
                shape.Width = width;
            if (double.TryParse((string)info["Height"], NumberStyles.Float, CultureInfo.InvariantCulture, out double height))
                shape.Height = height;
            if (info["Content"] is string content)
                shape.Content = content;
            return shape;
        }

        protected override bool IsItemItsOwnContainerOverride(object item) => item is RadDiagramItem;

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            foreach (var item in e.NewItems?.OfType<RadDiagramItem>() ?? [])
                item.Diagram = this;
            RefreshConnections();
            ItemsChanged?.Invoke(this, new DiagramItemsChangedEventArgs(e.Action, e.NewItems ?? Array.Empty<object>(), e.OldItems ?? Array.Empty<object>()));
        }

        internal void RefreshConnections()
        {
            foreach (var connection in Connections.OfType<RadDiagramConnection>())
                connection.Update();
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            _dragShape = ShapeAt(e.OriginalSource as DependencyObject);
            if (_dragShape == null)
                return;
            _dragStart = e.GetPosition(_canvas);
            _dragOrigin = _dragShape.Position;
            // This stub draws a connection when the user drags with Shift held from one shape and
            // releases over another. In Telerik, a connection is dragged out from a shape's
            // connectors.
            _connecting = IsConnectorsManipulationEnabled && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            if (_dragShape == null || _connecting || e.LeftButton != MouseButtonState.Pressed || !IsManipulationEnabled || _canvas == null)
                return;
            Vector delta = e.GetPosition(_canvas) - _dragStart;
            var args = new DragRoutedEventArgs();
            PreviewDrag?.Invoke(this, args);
            if (args.Handled)
                return;
            Point position = _dragOrigin + delta;
            if (IsSnapToGridEnabled)
                position = position.Snap(SnapX, SnapY);
            if (IsSnapToItemsEnabled)
                position = _snapping.Snap(_dragShape, position, Shapes.Where(s => s != _dragShape));
            _dragShape.Position = position;
            CaptureMouse();
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);
            if (IsMouseCaptured)
                ReleaseMouseCapture();
            if (_dragShape != null && !_connecting && _dragShape.Position != _dragOrigin)
            {
                var (shape, from, to) = (_dragShape, _dragOrigin, _dragShape.Position);
                UndoRedoService.Push(new UndoableDelegateCommand("Move", _ => shape.Position = to, _ => shape.Position = from));
            }
            if (_dragShape != null && _connecting && IsEditable)
            {
                var target = ShapeAt(InputHitTest(e.GetPosition(this)) as DependencyObject);
                if (target != null && target != _dragShape)
                {
                    base.Items.Add(new RadDiagramConnection { Source = _dragShape, Target = target });
                    ConnectionManipulationCompleted?.Invoke(this, new ManipulationRoutedEventArgs());
                }
            }
            _dragShape = null;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled)
                return;
            if (e.Key == Key.Delete && IsEditable)
            {
                foreach (var item in SelectedItems.OfType<RadDiagramItem>().Where(i => i.AllowDelete).ToList())
                {
                    if (item is IShape shape)
                        RemoveShape(shape, true);
                    else if (item is IConnection connection)
                        RemoveConnection(connection, true);
                }
                e.Handled = true;
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key is Key.Z or Key.Y)
            {
                e.Handled = e.Key == Key.Z ? UndoRedoService.Undo() : UndoRedoService.Redo();
            }
        }

        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            if (!IsEditable || e.Data.GetData(typeof(SerializationInfo)) is not SerializationInfo info || _canvas == null)
                return;
            Point at = e.GetPosition(_canvas);
            foreach (var itemInfo in info.Items)
            {
                var shape = CreateShape(itemInfo);
                shape.Position = at;
                ShapeDeserialized?.Invoke(this, new ShapeSerializationRoutedEventArgs(shape, itemInfo));
                base.Items.Add(shape);
                at.Offset(SnapX, SnapY);
            }
            e.Handled = true;
        }

        private static RadDiagramShape ShapeAt(DependencyObject element)
        {
            for (; element != null; element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
            {
                if (element is RadDiagramShape shape)
                    return shape;
            }
            return null;
        }

        private ScrollViewer FindScrollViewer() => ChildrenOfTypeExtensions.ChildrenOfType<ScrollViewer>(this).FirstOrDefault();

        private void ApplyZoom()
        {
            if (_canvas != null)
                _canvas.LayoutTransform = new ScaleTransform(Zoom, Zoom);
        }

        internal void ApplyBackground()
        {
            if (!_isBackgroundSurfaceVisible)
            {
                ClearValue(BackgroundProperty);
                return;
            }
            Size cell = BackgroundGrid.GetCellSize(this);
            var lines = new GeometryDrawing(null, new Pen(Brushes.LightGray, 0.5),
                new PathGeometry(new[] { new PathFigure(new Point(0, cell.Height), new[] { new LineSegment(new Point(0, 0), true), new LineSegment(new Point(cell.Width, 0), true) }, false) }));
            Background = new DrawingBrush(lines)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, cell.Width * Zoom, cell.Height * Zoom),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, cell.Width, cell.Height),
                ViewboxUnits = BrushMappingMode.Absolute
            };
        }

        /// <summary>A canvas whose size is the extent of its children, so the diagram scrolls.</summary>
        private sealed class DiagramCanvas : Canvas
        {
            protected override Size MeasureOverride(Size constraint)
            {
                base.MeasureOverride(constraint);
                double width = 0, height = 0;
                foreach (UIElement child in InternalChildren)
                {
                    width = Math.Max(width, GetLeft(child).OrZero() + child.DesiredSize.Width);
                    height = Math.Max(height, GetTop(child).OrZero() + child.DesiredSize.Height);
                }
                return new Size(width, height);
            }
        }
    }

    /// <summary>Base of the diagram's shapes and connections: a selectable item holding Content.</summary>
    public abstract class RadDiagramItem : ListBoxItem, IDiagramItem
    {
        internal RadDiagram Diagram { get; set; }

        /// <summary>
        /// These flags are only stored in this stub, which has no copy, cut or paste, unlike
        /// Telerik, where Ctrl+C, Ctrl+X and Ctrl+V act on items that allow it. AllowDelete is the
        /// only one the stub reads.
        /// </summary>
        public bool AllowCopy { get; set; } = true;
        public bool AllowCut { get; set; } = true;
        public bool AllowPaste { get; set; } = true;
        public bool AllowDelete { get; set; } = true;
    }

    /// <summary>A shape placed at Position on the diagram.</summary>
    public class RadDiagramShape : RadDiagramItem, IShape
    {
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(
            nameof(Position), typeof(Point), typeof(RadDiagramShape), new PropertyMetadata(default(Point), OnPositionChanged));

        public RadDiagramShape()
        {
            BorderBrush = Brushes.Gray;
            BorderThickness = new Thickness(1);
            HorizontalContentAlignment = HorizontalAlignment.Center;
            VerticalContentAlignment = VerticalAlignment.Center;
            SizeChanged += (_, _) => Diagram?.RefreshConnections();
        }

        public Point Position
        {
            get => (Point)GetValue(PositionProperty);
            set => SetValue(PositionProperty, value);
        }

        public Rect Bounds => new Rect(Position, new Size(ActualWidth, ActualHeight));

        public Geometry Geometry { get; set; }

        private static void OnPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var shape = (RadDiagramShape)d;
            var position = (Point)e.NewValue;
            Canvas.SetLeft(shape, position.X);
            Canvas.SetTop(shape, position.Y);
            shape.Diagram?.RefreshConnections();
        }
    }

    public class RadDiagramContainerShape : RadDiagramShape { }

    /// <summary>An arrow from the centre of Source to the centre of Target, straight or as a Bezier curve.</summary>
    public class RadDiagramConnection : RadDiagramItem, IConnection
    {
        private readonly Path _path = new Path { Stroke = Brushes.DimGray, StrokeThickness = 2 };

        public RadDiagramConnection()
        {
            Content = _path;
            Padding = new Thickness(0);
            BorderThickness = new Thickness(0);
            Background = Brushes.Transparent;
        }

        public IShape Source { get; set; }
        public IShape Target { get; set; }
        public ConnectionType ConnectionType { get; set; }
        public double BezierTension { get; set; } = 0.5;

        internal void Update()
        {
            if (Source == null || Target == null)
                return;
            Point from = Center(Source.Bounds), to = Center(Target.Bounds);
            var figure = new PathFigure { StartPoint = from };
            if (ConnectionType == ConnectionType.Bezier)
            {
                double bend = (to.X - from.X) * BezierTension / 2;
                figure.Segments.Add(new BezierSegment(new Point(from.X + bend, from.Y), new Point(to.X - bend, to.Y), to, true));
            }
            else
            {
                figure.Segments.Add(new LineSegment(to, true));
            }
            Vector back = from - to;
            if (back.Length > 0)
            {
                back.Normalize();
                back *= 10;
                var side = new Vector(-back.Y, back.X) / 2;
                figure.Segments.Add(new LineSegment(to + back + side, true));
                figure.Segments.Add(new LineSegment(to, false));
                figure.Segments.Add(new LineSegment(to + back - side, true));
            }
            _path.Data = new PathGeometry(new[] { figure });
        }

        private static Point Center(Rect bounds) => new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
    }
}

namespace Telerik.Windows.Controls.Diagrams
{
    public enum CommonShapeType { Default, RectangleShape }

    public static class ShapeFactory
    {
        /// <summary>
        /// This stub returns the same unit rectangle for any shape type, unlike Telerik, which
        /// returns the outline of the requested shape type.
        /// </summary>
        public static Geometry GetShapeGeometry(CommonShapeType shapeType) => new RectangleGeometry(new Rect(0, 0, 1, 1));
    }

    public class DiagramItemsChangedEventArgs(NotifyCollectionChangedAction action, IList newItems, IList oldItems) : EventArgs
    {
        public NotifyCollectionChangedAction Action { get; } = action;
        public IList NewItems { get; } = newItems;
        public IList OldItems { get; } = oldItems;
    }

    public class DiagramSerializationRoutedEventArgs(SerializationInfo info) : RadRoutedEventArgs
    {
        public SerializationInfo SerializationInfo { get; } = info;
    }

    public class ShapeSerializationRoutedEventArgs(IShape shape, SerializationInfo info) : DiagramSerializationRoutedEventArgs(info)
    {
        public IShape Shape { get; } = shape;
    }

    public class ConnectionSerializationRoutedEventArgs(IConnection connection, SerializationInfo info) : DiagramSerializationRoutedEventArgs(info)
    {
        public IConnection Connection { get; } = connection;
    }

    public class DragRoutedEventArgs : RadRoutedEventArgs { }

    public class ResizeRoutedEventArgs : RadRoutedEventArgs { }

    public class ManipulationRoutedEventArgs : RadRoutedEventArgs { }

    /// <summary>An item's bounds while it is being moved.</summary>
    public class SnappingItem(IDiagramItem item, Rect currentBounds)
    {
        public IDiagramItem Item { get; } = item;
        public Rect CurrentBounds { get; } = currentBounds;
    }

    /// <summary>How far the first item must move to line up with the second.</summary>
    public class MatchingInfo(double offset)
    {
        public double Offset { get; } = offset;
    }

    /// <summary>
    /// Lines items up: horizontally when their tops are within Tolerance of each other, vertically when their
    /// left edges are.
    /// </summary>
    public class SnappingEngine
    {
        public double Tolerance { get; set; } = 5;

        protected virtual MatchingInfo GetHorizontalMatchingOverride(SnappingItem first, SnappingItem second)
        {
            double offset = second.CurrentBounds.Top - first.CurrentBounds.Top;
            return Math.Abs(offset) <= Tolerance ? new MatchingInfo(offset) : null;
        }

        protected virtual MatchingInfo GetVerticalMatchingOverride(SnappingItem first, SnappingItem second)
        {
            double offset = second.CurrentBounds.Left - first.CurrentBounds.Left;
            return Math.Abs(offset) <= Tolerance ? new MatchingInfo(offset) : null;
        }

        internal Point Snap(IShape moving, Point position, IEnumerable<IShape> others)
        {
            var first = new SnappingItem(moving, new Rect(position, moving.Bounds.Size));
            double? dy = null, dx = null;
            foreach (var other in others)
            {
                var second = new SnappingItem(other, other.Bounds);
                dy ??= GetHorizontalMatchingOverride(first, second)?.Offset;
                dx ??= GetVerticalMatchingOverride(first, second)?.Offset;
            }
            return new Point(position.X + (dx ?? 0), position.Y + (dy ?? 0));
        }
    }

    internal sealed class SnappingService : ISnappingService
    {
        private SnappingEngine _engine = new SnappingEngine();

        public void SetSnappingEngine(SnappingEngine engine) => _engine = engine ?? new SnappingEngine();

        internal Point Snap(IShape moving, Point position, IEnumerable<IShape> others) => _engine.Snap(moving, position, others);
    }

    /// <summary>The diagram's services, looked up by type.</summary>
    public class ServiceLocator
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        internal void Register<T>(T service) => _services[typeof(T)] = service;

        public T GetService<T>() => _services.TryGetValue(typeof(T), out var service) ? (T)service : default;
    }

    /// <summary>Runs undoable commands and keeps them for undo and redo.</summary>
    public class UndoRedoService
    {
        private readonly Stack<UndoableDelegateCommand> _undo = new Stack<UndoableDelegateCommand>();
        private readonly Stack<UndoableDelegateCommand> _redo = new Stack<UndoableDelegateCommand>();

        public void ExecuteCommand(UndoableDelegateCommand command)
        {
            command.Execute();
            Push(command);
        }

        internal void Push(UndoableDelegateCommand command)
        {
            _undo.Push(command);
            _redo.Clear();
        }

        internal bool Undo()
        {
            if (!_undo.TryPop(out var command))
                return false;
            command.Undo();
            _redo.Push(command);
            return true;
        }

        internal bool Redo()
        {
            if (!_redo.TryPop(out var command))
                return false;
            command.Execute();
            _undo.Push(command);
            return true;
        }
    }
}

namespace Telerik.Windows.Controls.Diagrams.Primitives
{
    /// <summary>The cell size of the diagram's background grid.</summary>
    public static class BackgroundGrid
    {
        public static readonly DependencyProperty CellSizeProperty = DependencyProperty.RegisterAttached(
            "CellSize", typeof(Size), typeof(BackgroundGrid), new PropertyMetadata(new Size(20, 20),
                (d, _) => (d as RadDiagram)?.ApplyBackground()));

        public static Size GetCellSize(DependencyObject element) => (Size)element.GetValue(CellSizeProperty);
        public static void SetCellSize(DependencyObject element, Size value) => element.SetValue(CellSizeProperty, value);
    }
}

namespace Telerik.Windows.Controls.Diagrams.Extensions
{
    /// <summary>A named group of gallery items.</summary>
    public class Gallery : IDisposable
    {
        public object Header { get; set; }
        public List<GalleryItem> Items { get; } = new List<GalleryItem>();
        public void Dispose() { }
    }

    /// <summary>A shape offered for dragging onto a diagram.</summary>
    public class GalleryItem(string header, RadDiagramShape shape, string itemType)
    {
        public string Header { get; } = header;
        public RadDiagramShape Shape { get; } = shape;
        public string ItemType { get; } = itemType;
    }
}

namespace Telerik.Windows.Diagrams.Core
{
    public interface IDiagramItem
    {
        object Content { get; set; }
    }

    public interface IShape : IDiagramItem
    {
        Point Position { get; set; }
        Rect Bounds { get; }
    }

    public interface IConnection : IDiagramItem
    {
        IShape Source { get; set; }
        IShape Target { get; set; }
    }

    public enum ConnectionType { Polyline, Bezier }

    public interface ISnappingService
    {
        void SetSnappingEngine(SnappingEngine engine);
    }

    /// <summary>A named action with its undo.</summary>
    public class UndoableDelegateCommand(string name, Action<object> execute, Action<object> undo)
    {
        public string Name { get; } = name;
        internal void Execute() => execute(null);
        internal void Undo() => undo(null);
    }

    /// <summary>Named values written for one diagram item (or the diagram); Items holds the items of a drag.</summary>
    public class SerializationInfo
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public object this[string key]
        {
            get => _values.TryGetValue(key, out var value) ? value : null;
            set => _values[key] = value;
        }

        internal List<SerializationInfo> Items { get; } = new List<SerializationInfo>();

        internal XElement ToXml(string name) =>
            new XElement(name, _values.Where(v => v.Value != null).Select(v => new XElement("Value", new XAttribute("Key", v.Key), v.Value.ToString())));

        internal static SerializationInfo FromXml(XElement element)
        {
            var info = new SerializationInfo();
            foreach (var value in element.Elements("Value"))
                info[(string)value.Attribute("Key")] = value.Value;
            return info;
        }
    }

    public class SerializationEventArgs<T>(T entity, SerializationInfo info) : EventArgs
    {
        public T Entity { get; } = entity;
        public SerializationInfo SerializationInfo { get; } = info;
    }

    /// <summary>Writes diagram items into a SerializationInfo (e.g. as drag data), raising ItemSerializing for each.</summary>
    public class SerializationService
    {
        public static SerializationService Default { get; } = new SerializationService();

        public event EventHandler<SerializationEventArgs<IDiagramItem>> ItemSerializing;

        public SerializationInfo SerializeItems(IEnumerable<IDiagramItem> items)
        {
            var result = new SerializationInfo();
            foreach (var item in items)
            {
                var info = item is IShape shape ? Telerik.Windows.Controls.RadDiagram.ShapeInfo(shape) : new SerializationInfo();
                ItemSerializing?.Invoke(this, new SerializationEventArgs<IDiagramItem>(item, info));
                result.Items.Add(info);
            }
            return result;
        }
    }

    public static class Utils
    {
        public static string ToInvariant(this Point point) =>
            point.X.ToString(CultureInfo.InvariantCulture) + ";" + point.Y.ToString(CultureInfo.InvariantCulture);

        public static Point? ToPoint(string text)
        {
            var parts = text?.Split(';');
            return parts is { Length: 2 } &&
                   double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) &&
                   double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y)
                ? new Point(x, y)
                : null;
        }

        /// <summary>The point moved to the nearest multiple of the steps.</summary>
        public static Point Snap(this Point point, double stepX, double stepY) =>
            new Point(stepX > 0 ? Math.Round(point.X / stepX) * stepX : point.X, stepY > 0 ? Math.Round(point.Y / stepY) * stepY : point.Y);

        internal static double OrZero(this double value) => double.IsNaN(value) ? 0 : value;
    }
}
