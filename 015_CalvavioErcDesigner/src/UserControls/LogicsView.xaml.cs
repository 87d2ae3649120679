using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.ViewModels;
using Calvavio.ErcBasicsUi.Helpers;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Controls.Diagrams.Primitives;
using Telerik.Windows.Data;
using Telerik.Windows.Diagrams.Core;
using Telerik.Windows.DragDrop;

namespace Calvavio.ErcDesigner.UserControls
{
    /// <summary>
    /// This UserControl displays logics in a diagram.
    /// </summary>
    public partial class LogicsView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Snapping is set to 5 pixels.
        /// </summary>
        private const int SnapStep = 5;

        /// <summary>
        /// Snapping engine that matches shapes by their centers: the horizontal guides
        /// compare the vertical centers and the vertical guides compare the horizontal centers.
        /// </summary>
        private sealed class CenterSnappingEngine : SnappingEngine
        {
            protected override MatchingInfo GetHorizontalMatchingOverride(SnappingItem first, SnappingItem second)
            {
                return base.GetHorizontalMatchingOverride(AtCenterY(first), AtCenterY(second));
            }

            protected override MatchingInfo GetVerticalMatchingOverride(SnappingItem first, SnappingItem second)
            {
                return base.GetVerticalMatchingOverride(AtCenterX(first), AtCenterX(second));
            }

            private static SnappingItem AtCenterY(SnappingItem item)
            {
                Rect bounds = item.CurrentBounds;
                return new SnappingItem(item.Item, new Rect(bounds.Left, CenterY(bounds), bounds.Width, 0));
            }

            private static SnappingItem AtCenterX(SnappingItem item)
            {
                Rect bounds = item.CurrentBounds;
                return new SnappingItem(item.Item, new Rect(CenterX(bounds), bounds.Top, 0, bounds.Height));
            }
        }

        /// <summary>
        /// The background grid cell size is 20 pixels.
        /// </summary>
        private const int GridCellSize = 20;

        /// <summary>
        /// The room director whose property changes are observed, or null when not subscribed.
        /// </summary>
        private RoomDirector? _publisher;

        /// <summary>
        /// True while the item serializing handler is attached.
        /// </summary>
        private bool _serializationAttached;

        /// <summary>
        /// Constructor of the user control.
        /// </summary>
        public LogicsView()
        {
            InitializeComponent();

            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                return;
            }

            // Subscriptions are attached while the view is loaded and detached when it is unloaded.
            Loaded += (_, _) =>
            {
                AttachPublishers();
                AttachSerialization();
            };

            Unloaded += (_, _) =>
            {
                DetachSerialization();
                DetachPublishers();
                _validation?.Abort();
                _validation = null;
            };

            // Register the drag and drop handlers with the drag drop manager.
            DragDropManager.AddDragInitializeHandler(xListBox, OnDragInitialize);
            DragDropManager.AddPreviewDropHandler(logicDiagram, LogicDiagram_PreviewDrop);
            DragDropManager.AddDropHandler(this, LogicDiagram_DropCompleted, true);

            foreach (var toggle in new[] { snapToGrid, alignmentGuides })
            {
                toggle.Checked += DiagramTool_Changed;
                toggle.Unchecked += DiagramTool_Changed;
            }
            logicDiagram.ServiceLocator.GetService<ISnappingService>().SetSnappingEngine(new CenterSnappingEngine());
            ApplyDiagramTools();
            AttachPublishers();
        }

        /// <summary>
        /// Subscribes to the room director and its room settings once.
        /// </summary>
        private void AttachPublishers()
        {
            if (_publisher != null)
            {
                return;
            }

            _publisher = RoomDirector.Instance;
            PropertyChangedEventManager.AddHandler(_publisher, RoomDirector_PropertyChanged, string.Empty);
            PropertyChangedEventManager.AddHandler(_publisher.RoomSettingsViewModel, RoomSettings_PropertyChanged, string.Empty);
        }

        /// <summary>
        /// Removes only handlers that were actually added.
        /// </summary>
        private void DetachPublishers()
        {
            if (_publisher == null)
            {
                return;
            }

            PropertyChangedEventManager.RemoveHandler(_publisher, RoomDirector_PropertyChanged, string.Empty);
            PropertyChangedEventManager.RemoveHandler(_publisher.RoomSettingsViewModel, RoomSettings_PropertyChanged, string.Empty);
            _publisher = null;
        }

        /// <summary>
        /// Adds the item serializing handler to the shared SerializationService once.
        /// </summary>
        private void AttachSerialization()
        {
            if (_serializationAttached)
            {
                return;
            }

            SerializationService.Default.ItemSerializing += Default_ItemSerializing;
            _serializationAttached = true;
        }

        /// <summary>
        /// Removes the handler from SerializationService.
        /// </summary>
        private void DetachSerialization()
        {
            if (!_serializationAttached)
            {
                return;
            }

            SerializationService.Default.ItemSerializing -= Default_ItemSerializing;
            _serializationAttached = false;
        }

        /// <summary>
        /// When the skill levels change, the arrows must be updated.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RoomSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(RoomDirector.RoomSettingsViewModel.SkillLevels))
            {
                Model?.RefreshArrowSkillLevels();
            }
        }

        /// <summary>
        /// Gets the selected logic component model.
        /// </summary>
        public LogicComponentModel SelectedLogicComponent => (logicDiagram.SelectedItem as RadDiagramShape)?.Content as LogicComponentModel;

        /// <summary>
        /// The logic diagram control.
        /// </summary>
        public RadDiagram LogicDiagram => logicDiagram;

        /// <summary>
        /// Gets the logic component view model instance.
        /// </summary>
        private LogicComponentViewModel Model => DataContext as LogicComponentViewModel;

        /// <summary>
        /// Starts dragging a new shape from the shape palette.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnDragInitialize(object sender, DragInitializeEventArgs args)
        {
            args.AllowedEffects = DragDropEffects.All;

            SerializationInfo info;

            if (args.OriginalSource is RadDiagramShape)
            {
                var sourceCollection = new List<RadDiagramShape>(1) { (args.OriginalSource as RadDiagramShape)! };
                info = SerializationService.Default.SerializeItems(sourceCollection);
            }
            else
            {
                var sourceCollection = new List<RadDiagramContainerShape>(1) { (args.OriginalSource as RadDiagramContainerShape)! };
                info = SerializationService.Default.SerializeItems(sourceCollection);
            }

            args.Data = info;
        }

        private void Default_ItemSerializing(object? sender, SerializationEventArgs<IDiagramItem> e)
        {
            if (e.Entity is RadDiagramShape shape)
            {
                e.SerializationInfo["Tag"] = shape.Tag == null ? string.Empty : shape.Tag.ToString();
            }
        }

        /// <summary>
        /// Shapes present before a drop; the shapes added by the drop are snapped afterwards.
        /// </summary>
        private HashSet<IShape>? _shapesBeforeDrop;
        private DispatcherOperation? _validation;

        private void LogicDiagram_PreviewDrop(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
        {
            // When snap to grid is on, the existing shapes are remembered,
            // so the origin of every dropped shape can be put on the snap grid.
            _shapesBeforeDrop = logicDiagram.IsSnapToGridEnabled && RoomDirector.Instance.LogicEditEnabled
                ? logicDiagram.Shapes.ToHashSet()
                : null;
        }

        private void LogicDiagram_DropCompleted(object sender, Telerik.Windows.DragDrop.DragEventArgs e)
        {
            var previousShapes = _shapesBeforeDrop;
            _shapesBeforeDrop = null;

            if (previousShapes == null)
            {
                return;
            }

            foreach (var shape in logicDiagram.Shapes.Where(shape => !previousShapes.Contains(shape)))
            {
                shape.Position = shape.Position.Snap(SnapStep, SnapStep);
            }
        }

        /// <summary>
        /// Zooms the diagram with the mouse wheel while ctrl is pressed,
        /// otherwise scrolls the diagram vertically.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LogicDiagram_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (logicDiagram.IsZoomEnabled && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (e.Delta > 0)
                {
                    logicDiagram.Zoom += 0.1;
                }
                else
                {
                    logicDiagram.Zoom -= 0.1;
                }
            }
            else
            {
                // Scroll the diagram up or down with the mouse wheel.
                if (e.Delta > 0)
                {
                    if (WpfHelper.FindChild(logicDiagram, "VerticalScrollbar") is ScrollBar scrollBar)
                    {
                        var verticalChange = scrollBar.Value - 10;
                        if (verticalChange < scrollBar.Minimum)
                        {
                            verticalChange = scrollBar.Minimum;
                        }

                        scrollBar.Value = verticalChange;
                    }
                }
                else
                {
                    if (WpfHelper.FindChild(logicDiagram, "VerticalScrollbar") is ScrollBar scrollBar)
                    {
                        var verticalChange = scrollBar.Value + 10;
                        if (verticalChange > scrollBar.Maximum)
                        {
                            verticalChange = scrollBar.Maximum;
                        }

                        scrollBar.Value = verticalChange;
                    }
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Occurs when the selection changes in the logic diagram. Refreshes the selected logic component model.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LogicDiagram_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Align actions need a reference shape and at least one aligned shape.
            alignmentActions.IsEnabled = logicDiagram.SelectedItems.OfType<IShape>().Skip(1).Any();
            Model.CurrentLogicComponent = SelectedLogicComponent;
            Model.SelectArrow(logicDiagram.SelectedItem as RadDiagramConnection);
        }

        /// <summary>
        /// Checkbox of a diagram tool was toggled. Applies the diagram tool settings.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DiagramTool_Changed(object sender, RoutedEventArgs e)
        {
            ApplyDiagramTools();
        }

        /// <summary>
        /// After deserialization all diagram tool settings come back to their defaults,
        /// so they must be applied again.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LogicDiagram_Deserialized(object sender, RadRoutedEventArgs e)
        {
            ApplyDiagramTools();
        }

        /// <summary>
        /// Applies the toolbar settings onto the diagram instance:
        /// the grid is always visible, the other tools follow the checkboxes.
        /// </summary>
        private void ApplyDiagramTools()
        {
            logicDiagram.IsBackgroundSurfaceVisible = true;
            logicDiagram.IsSnapToGridEnabled = snapToGrid.IsChecked ?? false;
            logicDiagram.IsSnapToItemsEnabled = alignmentGuides.IsChecked ?? false;
            logicDiagram.SnapX = SnapStep;
            logicDiagram.SnapY = SnapStep;
            BackgroundGrid.SetCellSize(logicDiagram, new Size(GridCellSize, GridCellSize));
        }

        /// <summary>
        /// Moves the other selected shapes vertically so their vertical centers lie
        /// on the vertical center of the first (reference) shape.
        /// </summary>
        private void AlignHorizontally_Click(object sender, RoutedEventArgs e)
        {
            AlignSelection(horizontally: true);
        }

        /// <summary>
        /// Moves the other selected shapes horizontally so their horizontal centers lie
        /// on the horizontal center of the first (reference) shape.
        /// </summary>
        private void AlignVertically_Click(object sender, RoutedEventArgs e)
        {
            AlignSelection(horizontally: false);
        }

        /// <summary>
        /// Aligns the selected shapes to the first selected (reference) shape.
        /// The move is undo/redo aware.
        /// </summary>
        /// <param name="horizontally">True – line the shapes up in a row, false – line them up in a column.</param>
        private void AlignSelection(bool horizontally)
        {
            if (!RoomDirector.Instance.LogicEditEnabled)
            {
                return;
            }

            var selection = logicDiagram.SelectedItems.OfType<IShape>().ToArray();
            if (selection.Length < 2)
            {
                return;
            }

            var reference = selection[0].Bounds;
            var moves = selection
                .Skip(1)
                .Select(shape =>
                {
                    var bounds = shape.Bounds;
                    var previous = shape.Position;
                    var applied = horizontally
                        ? new Point(previous.X, previous.Y + CenterY(reference) - CenterY(bounds))
                        : new Point(previous.X + CenterX(reference) - CenterX(bounds), previous.Y);
                    return (Shape: shape, Previous: previous, Applied: applied);
                })
                .Where(move => move.Previous != move.Applied)
                .ToArray();

            if (moves.Length != 0)
            {
                logicDiagram.UndoRedoService.ExecuteCommand(new UndoableDelegateCommand(
                    horizontally ? "Align horizontally" : "Align vertically",
                    _ =>
                    {
                        foreach (var move in moves)
                        {
                            move.Shape.Position = move.Applied;
                        }
                    },
                    _ =>
                    {
                        foreach (var move in moves)
                        {
                            move.Shape.Position = move.Previous;
                        }
                    }));
            }

            logicDiagram.Focus();
        }

        private static double CenterX(Rect bounds) => bounds.Left + bounds.Width / 2;

        private static double CenterY(Rect bounds) => bounds.Top + bounds.Height / 2;

        private void LogicDiagram_Loaded(object sender, RoutedEventArgs e)
        {
            // Resets the zoom and applies the edit mode to connector manipulation once the diagram is loaded.
            logicDiagram.Zoom = 1;

            logicDiagram.IsConnectorsManipulationEnabled = RoomDirector.Instance.LogicEditEnabled;
        }

        /// <summary>
        /// When edit mode toggles, block manipulations and editing.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RoomDirector_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(RoomDirector.LogicEditEnabled))
            {
                logicDiagram.IsConnectorsManipulationEnabled = RoomDirector.Instance.LogicEditEnabled;
                logicDiagram.IsEditable = RoomDirector.Instance.LogicEditEnabled;
                logicDiagram.IsManipulationEnabled = RoomDirector.Instance.LogicEditEnabled;
            }
        }

        /// <summary>
        /// The Drag event of logic diagram.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LogicDiagram_PreviewDrag(object sender, DragRoutedEventArgs e)
        {
            if (!RoomDirector.Instance.LogicEditEnabled)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// The Resize event of logic diagram.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LogicDiagram_PreviewResize(object sender, ResizeRoutedEventArgs e)
        {
            if (!RoomDirector.Instance.LogicEditEnabled)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// The KeyDown event of logic diagram.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LogicDiagram_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!RoomDirector.Instance.LogicEditEnabled)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// The ConnectionManipulationCompleted event of logic diagram.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LogicDiagram_ConnectionManipulationCompleted(object sender, ManipulationRoutedEventArgs e)
        {
            QueueValidation();
        }

        /// <summary>
        /// The ItemsChanged event of logic diagram.
        /// </summary>
        private void LogicDiagram_ItemsChanged(object sender, DiagramItemsChangedEventArgs e)
        {
            QueueValidation();
        }

        /// <summary>
        /// Defers the diagram validation to background priority, so a burst of changes
        /// is validated only once, at the end.
        /// </summary>
        private void QueueValidation()
        {
            if (!IsLoaded || _validation != null)
            {
                return;
            }

            _validation = Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                _validation = null;
                if (IsLoaded)
                {
                    Model?.ValidateDiagram();
                }
            });
        }

        /// <summary>
        /// Suppresses double clicks on the logic diagram.
        /// </summary>
        private void LogicDiagram_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Deletes the currently selected logic component.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            Model?.DeleteCurrentLogicComponent();
        }
    }
}
