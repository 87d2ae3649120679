/*
 * Shows an ordered list of object tracks on a shared, zoomable timeline. Each track is drawn as a
 * time bar of trigger pointers plus a function bar, under a tick ruler. Only rows near the
 * vertical viewport get visuals: RealizeTracks places them on two canvases by row index and tears
 * down rows that leave the window, or parks them for reuse during a sequence switch. Model and
 * command changes go through ScheduleUpdate, which queues a single Render-priority FlushUpdates.
 * Nested DeferUpdates scopes hold back both flushing and TrackOrderChanged until the outermost
 * scope closes. Drag and drop either moves an existing track or copies an object from the
 * sequence's object picker into a new track at the row boundary nearest the cursor.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Types;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.UserControls;

/// <summary>
/// Interaction logic for TimeBarList.xaml.
/// </summary>
public partial class TimeBarList : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Ordered track models; a model's index in this list is its row, and every row position, drop
    /// index and move is computed from it.
    /// </summary>
    private readonly List<ObjectTimeBarModel> _objectTimeBarModels = new();
    /// <summary>
    /// Width of one ruler block in pixels; with 0.1 s ticks and 5 ticks per block, a block spans
    /// 0.5 s, giving 120 pixels per second.
    /// </summary>
    private readonly int cBlockSizePixels = 60;
    /// <summary>
    /// Seconds per ruler tick, kept as decimal so the repeated multiply and divide by 10 during
    /// zooming adds no binary rounding.
    /// </summary>
    private decimal _tickSeconds = new decimal(0.1);
    /// <summary>
    /// Zoom steps only ever set this to 2, 5 or 10, and BuildTickerTimeBar draws ticks for exactly
    /// those three values.
    /// </summary>
    private int _tickCountPerBlock = 5;
    /// <summary>
    /// Visuals for the rows that currently have them; the key set is what RealizeTracks compares
    /// against the visible window.
    /// </summary>
    private readonly Dictionary<ObjectTimeBarModel, (ObjectTimeBar Bar, ObjectFunctionBar Functions)> _realized = [];
    /// <summary>
    /// Commands whose PropertyChanged is subscribed; the set makes ObserveCommand and
    /// UnobserveCommand idempotent, so a handler is never attached twice.
    /// </summary>
    private readonly HashSet<CommandModel> _observedCommands = [];
    /// <summary>
    /// Rows kept after a sequence switch ends; the next ReuseRowsForSequenceSwitch moves them into
    /// the switch pool.
    /// </summary>
    private List<RecycledTrack> _spareRows = [];
    /// <summary>
    /// Non-null only while a SequenceSwitchScope is open; released rows are parked here, and
    /// RealizeTracks takes matching rows back out.
    /// </summary>
    private List<RecycledTrack> _switchRows;
    /// <summary>
    /// Depth of open DeferUpdates scopes; while above zero, flushing, realizing and order
    /// notifications are held back.
    /// </summary>
    private int _deferUpdates;
    /// <summary>
    /// Guards against re-entry, since adding children and resizing canvases inside RealizeTracks
    /// can raise SizeChanged or ScrollChanged, which call it again.
    /// </summary>
    private bool _realizing;
    /// <summary>
    /// Set when a track order change was held back by an open defer scope; UpdateScope publishes it
    /// when the last scope closes.
    /// </summary>
    private bool _orderDirty;
    /// <summary>
    /// The queued FlushUpdates, if any; ScheduleUpdate queues at most one while it is still
    /// pending.
    /// </summary>
    private System.Windows.Threading.DispatcherOperation _pendingUpdate;

    // Drag-reorder state: which track drag gesture is in flight, where it started, and
    // when the viewport was last auto-scrolled (throttled).
    private ObjectTimeBarModel _dragTrack;
    private System.Windows.Point _trackDragOrigin;
    private DateTime _lastDragScroll;
    /// <summary>
    /// Half of the trigger pointer width from resources, or zero when the resource is missing; the
    /// ruler, content width and visible boundaries are all offset by it.
    /// </summary>
    private readonly double _pointerHalfWidth;

    public TimeBarList()
    {
        InitializeComponent();

        // Hiding cancels pending work and releases every row visual, so a hidden control holds
        // none; becoming visible rebuilds them at once.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                FlushUpdates();
            }
            else
            {
                _pendingUpdate?.Abort();
                _pendingUpdate = null;
                ReleaseVisuals();
            }
        };
        // Unloading also cancels any pending track drag and hides the drop indicator, besides
        // releasing visuals.
        Unloaded += (_, _) =>
        {
            _pendingUpdate?.Abort();
            _pendingUpdate = null;
            ResetTrackDrag();
            ReleaseVisuals();
        };
        // Function bars take the column's actual width, so resizing the column re-runs realization
        // to resize them.
        objectFunctionBars.SizeChanged += (_, _) => RealizeTracks();

        if (TryFindResource("TriggerPointerWidth") is double pointerWidth)
        {
            _pointerHalfWidth = pointerWidth / 2;
        }
    }

    /// <summary>
    /// Pixels per second is block width over block duration, for example 60 / (0.1 × 5) = 120, or
    /// 60 / (1 × 10) = 6 when zoomed out.
    /// </summary>
    public double ScalePixelsPerSecond => cBlockSizePixels / ((double)_tickSeconds * _tickCountPerBlock);
    public IEnumerable<ObjectTimeBarModel> ObjectTimeBarModels => _objectTimeBarModels;
    public event EventHandler<SelectedCommandChangedArgs> SelectedCommandChanged;
    public event EventHandler<TimeBarListModifiedEventArgs> TimeBarListModified;

    /// <summary>
    /// Raised when tracks are added, removed or reordered, once any enclosing
    /// <see cref="DeferUpdates"/> scope has closed.
    /// </summary>
    public event EventHandler TrackOrderChanged;

    internal ErcDesigner.DataModels.CommandSequenceModel CommandSequenceModel => DataContext as ErcDesigner.DataModels.CommandSequenceModel;

    /// <summary>
    /// Recalculates scale so the full sequence fits the current visible timeline width.
    /// </summary>
    public void ZoomFit()
    {
        // Latest trigger time over all tracks; DefaultIfEmpty makes it 0 when there are no
        // commands.
        double end = _objectTimeBarModels
            .SelectMany(x => x.Commands)
            .Select(command => command.TriggerTimeSeconds)
            .DefaultIfEmpty()
            .Max();
        if (end <= 0)
        {
            // Avoids dividing by zero; a tiny end gives a huge target scale, so the loop below
            // zooms in to the limit.
            end = 0.00001;
        }

        // Scale at which the latest trigger would sit exactly at the scroll bar's right edge.
        double maxWidthPixels = timeBarScrollBar.ActualWidth / end;
        // When the target exceeds the current scale, zoom in until the scale just passes it, then
        // step back once so the content fits; that ZoomOut applies the scale itself. Otherwise
        // zoom out until the scale is at or below the target, then apply. Example: end 10 s, width
        // 600 gives a target of 60; from 120 one step out (0.1 s × 10) reaches 60 and stops.
        if (maxWidthPixels > ScalePixelsPerSecond)
        {
            while (maxWidthPixels > ScalePixelsPerSecond && ZoomIn(false)) ;
            ZoomOut();
            return;
        }
        else
        {
            while (maxWidthPixels < ScalePixelsPerSecond && ZoomOut(false)) ;
        }
        ApplyScale();
    }

    /// <summary>
    /// Zooms out by one step.
    /// </summary>
    /// <returns>true if the scale changed, otherwise false.</returns>
    public bool ZoomOut(bool applyScale = true)
    {
        // Steps 2 → 5 → 10 ticks per block, then multiplies the tick by 10 and restarts at 2, for
        // example 0.1 s×5 → 0.1 s×10 → 1 s×2. Once a tick reaches 100 s, no step is taken and
        // false is returned.
        if (_tickSeconds < 100)
        {
            if (_tickCountPerBlock == 10)
            {
                _tickSeconds *= 10;
                _tickCountPerBlock = 2;
            }
            else if (_tickCountPerBlock == 2)
            {
                _tickCountPerBlock = 5;
            }
            else
            {
                _tickCountPerBlock = 10;
            }
            if (applyScale)
            {
                ApplyScale();
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Zooms in by one step.
    /// </summary>
    /// <returns>true if the scale changed, otherwise false.</returns>
    public bool ZoomIn(bool applyScale = true)
    {
        // Reverse of ZoomOut: 10 → 5 → 2, then divides the tick by 10 and restarts at 10. Once the
        // tick is 0.001 s or less, no step is taken.
        if (_tickSeconds > 0.001m)
        {
            if (_tickCountPerBlock == 2)
            {
                _tickSeconds /= 10;
                _tickCountPerBlock = 10;
            }
            else if (_tickCountPerBlock == 10)
            {
                _tickCountPerBlock = 5;
            }
            else
            {
                _tickCountPerBlock = 2;
            }
            if (applyScale)
            {
                ApplyScale();
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Both enumerate only realized rows, found by walking the canvases' children; tracks scrolled
    /// out of view are not included.
    /// </summary>
    private IEnumerable<ObjectTimeBar> ObjectTimeBars => objectTimeBars.ChildrenOfType<ObjectTimeBar>();
    private IEnumerable<ObjectFunctionBar> ObjectFunctionBars => objectFunctionBars.ChildrenOfType<ObjectFunctionBar>();

    /// <summary>
    /// Number of rows left for reuse after the last sequence switch.
    /// </summary>
    internal int RecycledTrackCount => _spareRows.Count;

    /// <summary>
    /// Moves the spare rows into the switch pool; rows released until the returned scope is
    /// disposed are parked there instead of destroyed. Only one switch may be open at a time.
    /// </summary>
    internal IDisposable ReuseRowsForSequenceSwitch(bool keepUnused)
    {
        if (_switchRows is not null)
        {
            throw new InvalidOperationException("A sequence switch is already in progress.");
        }

        _switchRows = _spareRows;
        _spareRows = [];
        return new SequenceSwitchScope(this, keepUnused);
    }

    // Fixed-row presentation lets one realized viewport serve many logical tracks.
    private double RowHeight => ((GridLength)FindResource("TimeBarTopBarHeight")).Value
        + ((GridLength)FindResource("TimeBarBottomBarHeight")).Value
        + ((Thickness)FindResource("TimeBarRowMargin")).Top + ((Thickness)FindResource("TimeBarRowMargin")).Bottom;

    /// <summary>
    /// Each call increments the depth once; the returned scope decrements it once, even if disposed
    /// more than once.
    /// </summary>
    internal IDisposable DeferUpdates(bool notifyChanges = true)
    {
        _deferUpdates++;
        return new UpdateScope(this, notifyChanges);
    }

    /// <summary>
    /// Coalesces requests into one Render-priority flush. Requests under a defer scope are dropped
    /// because the outermost scope flushes on dispose, and while hidden because showing the control
    /// flushes.
    /// </summary>
    private void ScheduleUpdate()
    {
        if (_deferUpdates > 0 || !IsVisible || _pendingUpdate?.Status is System.Windows.Threading.DispatcherOperationStatus.Pending)
        {
            return;
        }
        _pendingUpdate = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new System.Action(FlushUpdates));
    }

    /// <summary>
    /// Cancels the queued flush, since it is running now. The width is set before realizing so new
    /// rows take the current width, and the ruler is built last, after boundaries exist.
    /// </summary>
    private void FlushUpdates()
    {
        _pendingUpdate?.Abort();
        _pendingUpdate = null;
        if (_deferUpdates > 0)
        {
            return;
        }
        if (!IsVisible)
        {
            return;
        }
        UpdateTimebarsWidth(double.NaN);
        RealizeTracks();
        BuildTickerTimeBar();
    }

    /// <summary>
    /// Subscribes to the track's command collection and to each existing command, so edits and
    /// pointer moves schedule redraws.
    /// </summary>
    public void AddTimeBar(ObjectTimeBarModel timeBarModel)
    {
        _objectTimeBarModels.Add(timeBarModel);
        timeBarModel.Commands.CollectionChanged += TrackCommandsChanged;
        foreach (CommandModel command in timeBarModel.Commands)
        {
            ObserveCommand(command);
        }
        ScheduleUpdate();
        PublishTrackOrder();
    }

    /// <summary>
    /// Publishes a track-order change now, or once the enclosing
    /// <see cref="DeferUpdates"/> scope closes.
    /// </summary>
    private void PublishTrackOrder()
    {
        if (_deferUpdates > 0)
        {
            _orderDirty = true;
            return;
        }
        _orderDirty = false;
        TrackOrderChanged?.Invoke(this, EventArgs.Empty);
    }

    #region KeepCalvavioCode
    /// <summary>
    /// Reset notifications carry no OldItems, so after a reset, any observed command no longer in
    /// any track is unsubscribed by comparing against all current commands.
    /// </summary>
    private void TrackCommandsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (CommandModel command in e.OldItems)
            {
                UnobserveCommand(command);
            }
        }
        if (e.NewItems is not null)
        {
            foreach (CommandModel command in e.NewItems)
            {
                ObserveCommand(command);
            }
        }
        if (e.Action is NotifyCollectionChangedAction.Reset)
        {
            HashSet<CommandModel> remaining = _objectTimeBarModels.SelectMany(model => model.Commands).ToHashSet();
            foreach (CommandModel command in _observedCommands.Except(remaining).ToArray())
            {
                UnobserveCommand(command);
            }
        }
        TimeBarListModified?.Invoke(this, new TimeBarListModifiedEventArgs());
        ScheduleUpdate();
    }

    /// <summary>
    /// Subscribes only when the command was not already observed.
    /// </summary>
    private void ObserveCommand(CommandModel command)
    {
        if (_observedCommands.Add(command))
        {
            command.PropertyChanged += CommandChanged;
        }
    }

    private void UnobserveCommand(CommandModel command)
    {
        if (_observedCommands.Remove(command))
        {
            command.PropertyChanged -= CommandChanged;
        }
    }

    /// <summary>
    /// Only these three property names schedule a redraw; other command property changes are
    /// ignored here.
    /// </summary>
    private void CommandChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CommandModel.TriggerTimeSeconds)
            or nameof(CommandModel.DurationAttribute)
            or nameof(CommandModel.PercentageAttributeApplicable))
        {
            ScheduleUpdate();
        }
    }

    /// <summary>
    /// No-op for a model without visuals.
    /// </summary>
    private void ReleaseTrack(ObjectTimeBarModel model)
    {
        if (!_realized.Remove(model, out (ObjectTimeBar Bar, ObjectFunctionBar Functions) track))
        {
            return;
        }

        // A track whose pointer is captured by a running gesture is not recycled.
        if (_switchRows is not null && !track.Bar.TriggerPointers.Any(pointer => pointer.Captured))
        {
            // During a switch, a row is unbound and parked with the model's command catalogue as
            // its reuse key. Its event handlers stay attached because RealizeTracks rebinds the
            // same bar.
            track.Bar.UnbindForReuse();
            track.Functions.UnbindForReuse();
            _switchRows.Add(new(track.Bar, track.Functions, model.CommandInfoList));
            objectTimeBars.Children.Remove(track.Bar);
            objectFunctionBars.Children.Remove(track.Functions);
            return;
        }

        // Outside a switch, or when a pointer is captured, the bar is disposed, its handlers are
        // detached and both visuals leave the canvases.
        track.Bar.Dispose();
        track.Bar.TriggerPointerSelected -= VisualTimeBar_TriggerPointerSelected;
        track.Bar.TriggerPointerPositionChanged -= VisualTimeBar_TriggerPointerPositionChanged;
        track.Bar.TriggerPointerPositionChanging -= VisualTimeBar_TriggerPointerPositionChanging;
        track.Bar.TriggerPointerLimitReached -= VisualTimeBar_TriggerPointerLimitReached;
        track.Bar.TriggerPointerCaptureChanged -= VisualTimeBar_TriggerPointerCaptureChanged;
        objectTimeBars.Children.Remove(track.Bar);
        objectFunctionBars.Children.Remove(track.Functions);
    }

    /// <summary>
    /// Releases every realized row; during a switch these go to the pool. The spares are then
    /// disposed.
    /// </summary>
    private void ReleaseVisuals()
    {
        foreach (ObjectTimeBarModel model in _realized.Keys.ToArray())
        {
            ReleaseTrack(model);
        }

        foreach (RecycledTrack spare in _spareRows)
        {
            spare.Bar.Dispose();
        }
        _spareRows.Clear();
    }

    private void RealizeTracks()
    {
        // Visuals arrive only here, after geometry changed or tracks are added/removed.
        if (_realizing || _deferUpdates > 0 || !IsVisible)
        {
            return;
        }
        _realizing = true;
        try
        {
        // Canvas height covers every track, so the scroll extent matches the full list even though
        // only a window of rows has visuals.
        double rowHeight = RowHeight;
        objectTimeBars.Height = objectFunctionBars.Height = _objectTimeBarModels.Count * rowHeight;
        double viewport = tracksScrollViewer.ViewportHeight;
        // Before the viewer is measured, its viewport height may be zero or not finite, so the
        // control's own height is used instead.
        if (!double.IsFinite(viewport) || viewport <= 0)
        {
            viewport = ActualHeight;
        }
        // Starts one row above the top visible row; for example, offset 250 with 50-pixel rows
        // gives row 5, so first is 4.
        int first = Math.Max(0, (int)(tracksScrollViewer.VerticalOffset / rowHeight) - 1);
        // Covers the rows that fit the viewport plus three more, clamped to the count; for
        // example, a 200-pixel viewport is 4 rows, so last = 4 + 4 + 3 = 11.
        int last = Math.Min(_objectTimeBarModels.Count, first + Math.Max(1, (int)Math.Ceiling(Math.Max(0, viewport) / rowHeight)) + 3);

        HashSet<ObjectTimeBarModel> visible = _objectTimeBarModels.Skip(first).Take(last - first).ToHashSet();
        // Releases rows outside the window, except ones with a captured pointer, so a drag in
        // progress keeps its visual.
        foreach (ObjectTimeBarModel model in _realized.Keys.ToArray())
        {
            if (!visible.Contains(model) && !_realized[model].Bar.TriggerPointers.Any(pointer => pointer.Captured))
            {
                ReleaseTrack(model);
            }
        }
        for (int index = first; index < last; index++)
        {
            ObjectTimeBarModel model = _objectTimeBarModels[index];
            if (!_realized.TryGetValue(model, out (ObjectTimeBar Bar, ObjectFunctionBar Functions) track))
            {
                // A parked row is reused only when its catalogue matches the model's
                // CommandInfoList element by element; otherwise a new row is built.
                int spare = _switchRows?.FindIndex(candidate => candidate.Catalogue.SequenceEqual(model.CommandInfoList)) ?? -1;
                if (spare >= 0)
                {
                    RecycledTrack recycled = _switchRows[spare];
                    _switchRows.RemoveAt(spare);
                    track = new(recycled.Bar, recycled.Functions);
                    track.Bar.Rebind(model, ScalePixelsPerSecond);
                    track.Functions.Rebind();
                }
                else
                {
                    // New rows get their handlers attached once here; ReleaseTrack detaches them
                    // when the row is destroyed.
                    ObjectTimeBar bar = new(model, ScalePixelsPerSecond);
                    track = new(bar, new ObjectFunctionBar(bar));
                    bar.TriggerPointerSelected += VisualTimeBar_TriggerPointerSelected;
                    bar.TriggerPointerPositionChanged += VisualTimeBar_TriggerPointerPositionChanged;
                    bar.TriggerPointerPositionChanging += VisualTimeBar_TriggerPointerPositionChanging;
                    bar.TriggerPointerLimitReached += VisualTimeBar_TriggerPointerLimitReached;
                    bar.TriggerPointerCaptureChanged += VisualTimeBar_TriggerPointerCaptureChanged;
                }
                _realized.Add(model, track);
                objectTimeBars.Children.Add(track.Bar);
                objectFunctionBars.Children.Add(track.Functions);
            }
            // Sizes are reapplied to every row in the window on each pass, not only new ones,
            // because width and row height can change between passes.
            track.Bar.Width = Math.Max(0, objectTimeBars.Width);
            track.Bar.Height = track.Functions.Height = rowHeight;
            track.Functions.Width = Math.Max(0, objectFunctionBars.ActualWidth);
            // Both visuals of a row sit at the same top, derived from the row index, keeping the
            // two canvases aligned.
            Canvas.SetTop(track.Bar, index * rowHeight);
            Canvas.SetTop(track.Functions, index * rowHeight);
        }
        SetVisibleBoudaries();
        }
        finally { _realizing = false; }
    }

    private void TracksScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // ScrollChanged bubbles from nested scroll viewers too; only the tracks viewer's own
        // scrolling changes the visible window.
        if (e.OriginalSource == tracksScrollViewer)
        {
            RealizeTracks();
        }
    }

    private void VisualTimeBar_TriggerPointerPositionChanging(object sender, TriggerPointerEventArgs e)
    {
        SetRuler(e.TriggerPointer);
    }

    private void VisualTimeBar_TriggerPointerCaptureChanged(object sender, TriggerPointerEventArgs e)
    {
        // Mirrors pointer capture into the sequence's IsDragging flag, which SetRuler checks
        // before moving the ruler line.
        CommandSequenceModel.IsDragging = e.TriggerPointer.Captured;
        SetRuler(e.TriggerPointer);
    }

    /// <summary>
    /// Returns null for a track whose row currently has no visuals.
    /// </summary>
    internal ObjectTimeBar GetTimeBar(ObjectTimeBarModel timeBarModel)
    => ObjectTimeBars.FirstOrDefault(otb => otb.ObjectTimeBarModel == timeBarModel);
    /// <summary>
    /// Scrolls only when the pointer lies outside the visible span, then centres it; for example,
    /// 30 s at 120 px/s is 3600, and a 790-pixel span gives a new offset of 3600 − 395 = 3205.
    /// </summary>
    internal void RevealCommand(CommandModel command)
    {
        double pointer = command.TriggerTimeSeconds * ScalePixelsPerSecond;
        double visible = Math.Max(1, timeBarScrollViewer.ViewportWidth - 2 * _pointerHalfWidth);
        if (pointer < timeBarScrollBar.Value || pointer > timeBarScrollBar.Value + visible)
        {
            timeBarScrollBar.Value = Math.Max(0, pointer - visible / 2);
            timeBarScrollViewer.ScrollToHorizontalOffset(timeBarScrollBar.Value);
            BuildTickerTimeBar();
        }
    }

    private void VisualTimeBar_TriggerPointerPositionChanged(object sender, TriggerPointerEventArgs e)
    {
        // A moved pointer may extend the latest trigger time, so widths and rows are refreshed as
        // well as the ruler.
        ScheduleUpdate();
        BuildTickerTimeBar();
    }

    /// <summary>
    /// clear objectTimeBars and objectFunctionBars
    /// </summary>
    public void Clear()
    {
        // Visuals are released before the list is cleared, because ReleaseTrack looks rows up by
        // model. Subscriptions are removed, selection and drag state reset, and all scroll
        // positions return to zero. No order event is raised.
        _pendingUpdate?.Abort();
        _pendingUpdate = null;
        ReleaseVisuals();
        foreach (ObjectTimeBarModel model in _objectTimeBarModels)
        {
            model.Commands.CollectionChanged -= TrackCommandsChanged;
        }
        foreach (CommandModel command in _observedCommands.ToArray())
        {
            UnobserveCommand(command);
        }
        _objectTimeBarModels.Clear();
        _selectedTimeBarModel = null;
        _orderDirty = false;
        ResetTrackDrag();
        objectTimeBars.Height = objectFunctionBars.Height = 0;
        timeBarScrollBar.Value = 0;
        timeBarScrollViewer.ScrollToHorizontalOffset(0);
        tracksScrollViewer.ScrollToVerticalOffset(0);
    }

    public void DeleteTimeBar(ObjectTimeBarModel model)
    {
        // Deletes only after the user confirms. TimeBarListModified is raised only if the track
        // held commands, while the order change and redraw always follow.
        if (model is not null && RadMessageBox.Show("Are you sure you want to delete this object and assigned effects?", System.Windows.MessageBoxButton.OKCancel) is System.Windows.MessageBoxResult.OK)
        {
            ReleaseTrack(model);
            model.Commands.CollectionChanged -= TrackCommandsChanged;
            foreach (CommandModel command in model.Commands)
            {
                UnobserveCommand(command);
            }
            _objectTimeBarModels.Remove(model);
            if (ReferenceEquals(_selectedTimeBarModel, model))
            {
                _selectedTimeBarModel = null;
            }
            if (model.Commands.Count is not 0)
            {
                TimeBarListModified?.Invoke(this, new TimeBarListModifiedEventArgs());
            }
            PublishTrackOrder();
            ScheduleUpdate();
        }
    }

    private void VisualTimeBar_TriggerPointerSelected(object sender, TriggerPointerEventArgs e)
    {
        SelectCommand(e.TriggerPointer?.CommandModel);
    }

    internal void SelectFirstCommand()
    {
        // Takes the first track with any commands and selects its earliest command, which need not
        // be the earliest command across all tracks.
        if (_objectTimeBarModels
            .FirstOrDefault(track => track.Commands.Count is > 0)
            ?.Commands
            .MinBy(command => command.TriggerTimeSeconds) is CommandModel first)
        {
            SelectCommand(first);
        }
    }

    private void SelectCommand(CommandModel selectedCommand)
    {
        // Exactly one command ends up selected, or none when given null; the event is raised
        // either way.
        foreach (ObjectTimeBarModel timeBarModel in _objectTimeBarModels)
        {
            foreach (CommandModel commandModel in timeBarModel.Commands)
            {
                commandModel.IsSelected = commandModel == selectedCommand;
            }
        }
        SelectedCommandChanged?.Invoke(this, new SelectedCommandChangedArgs { CommandModel = selectedCommand });
    }

    public void BuildTickerTimeBar()
    {
        tickerTimeBar.Children.Clear();
        double height = tickerTimeBar.ActualHeight;
        double width = tickerTimeBar.ActualWidth;
        double scrollbarValue = timeBarScrollBar.Value;
        // Snaps the scroll offset down to a block start; for example, 130 gives 120.
        int firstBlockPositionPixels = (int)scrollbarValue / cBlockSizePixels * cBlockSizePixels;
        // Counts ruler positions in tenths of a block (6 pixels each); 120 gives 20. Multiples of
        // 10 are block starts and get the tallest tick and a label.
        int firstTickCount = firstBlockPositionPixels * 10 / cBlockSizePixels;

        double linePos = 0;
        decimal currentPixelTime = (decimal)PixelsToSeconds(firstBlockPositionPixels);
        // Each step advances by 1, 2 or 5 tenths for 10, 5 or 2 ticks per block, which is one
        // tick, so the time moves by _tickSeconds each pass.
        while (linePos < width)
        {
            int tickHeight = 0;
            int nextTickCount = 0;
            if (_tickCountPerBlock == 10)
            {
                if (firstTickCount % 10 == 0)
                {
                    tickHeight = 17;
                }
                else if (firstTickCount % 5 == 0)
                {
                    tickHeight = 12;
                }
                else
                {
                    tickHeight = 8;
                }
                nextTickCount = firstTickCount + 1;
            }
            else if (_tickCountPerBlock == 5)
            {
                if (firstTickCount % 10 == 0)
                {
                    tickHeight = 17;
                }
                else
                {
                    tickHeight = 12;
                }
                nextTickCount = firstTickCount + 2;
            }
            else if (_tickCountPerBlock == 2)
            {
                if (firstTickCount % 10 == 0)
                {
                    tickHeight = 17;
                }
                else
                {
                    tickHeight = 12;
                }
                nextTickCount = firstTickCount + 5;
            }
            // The x position of a tick is tenths × 6 minus the scroll offset plus the pointer half
            // width; for example, 20 × 6 − 130 + 5 = −5. The loop test runs before this, so one
            // tick past the width is still drawn.
            linePos = firstTickCount * (cBlockSizePixels / 10) - (int)scrollbarValue + _pointerHalfWidth;
            Line line = new Line()
            {
                X1 = linePos,
                X2 = linePos,
                Y1 = height,
                Y2 = height - tickHeight,
                Stroke = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MarkerColor),
                StrokeThickness = 1,
            };
            tickerTimeBar.Children.Add(line);
            if (firstTickCount % 10 == 0)
            {
                TimeSpan time = TimeSpan.FromSeconds((double)currentPixelTime);
                StringBuilder stringBuilder = new StringBuilder();
                bool appendSeconds = false;
                // At an hour or more the label is hh:mm:ss, at a minute or more it is mm:ss, and
                // otherwise it is whole seconds with an "s" suffix.
                if (time.TotalMinutes >= 60)
                {
                    stringBuilder.Append(time.ToString(@"hh\:mm\:ss"));
                }
                else if (time.TotalSeconds >= 60)
                {
                    stringBuilder.Append(time.ToString(@"mm\:ss"));
                }
                else
                {
                    stringBuilder.Append(time.Seconds);
                    appendSeconds = true;
                }
                // Sub-second ticks add a fraction; "FFFF" trims trailing zeros and is empty on
                // whole seconds, so 1.5 s shows "1.5s" and 2 s shows "2.0s".
                if (_tickSeconds < 1)
                {
                    stringBuilder.Append('.');
                    var milliseconds = time.ToString("FFFF");
                    if (string.IsNullOrEmpty(milliseconds))
                    {
                        stringBuilder.Append('0');
                    }
                    else
                    {
                        stringBuilder.Append(milliseconds);
                    }
                }
                if (appendSeconds)
                {
                    stringBuilder.Append('s');
                }
                string timeText = stringBuilder.ToString();
                TextBlock timebarIndicator = new TextBlock()
                {
                    Text = timeText,
                    Width = 40,
                    TextAlignment = TextAlignment.Center,
                    Foreground = new SolidColorBrush(Telerik.Windows.Controls.GreenPalette.Palette.MarkerColor)
                };
                tickerTimeBar.Children.Add(timebarIndicator);
                // The 40-pixel label is shifted 18 pixels left so it sits about centred on its
                // tick.
                Canvas.SetLeft(timebarIndicator, linePos - 18);
            }
            firstTickCount = nextTickCount;
            currentPixelTime += _tickSeconds;
        }
        SetVisibleBoudaries();
    }

    private void TickerTimeBar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        BuildTickerTimeBar();
    }

    /// <summary>
    /// Both conversions are plain scaling by pixels per second; the scale must be non-zero for
    /// PixelsToSeconds.
    /// </summary>
    public static double SecondsToPixels(double seconds, double scale)
    {
        return seconds * scale;
    }

    public static double PixelsToSeconds(double pixels, double scale)
    {
        return pixels / scale;
    }

    private double PixelsToSeconds(double pixels) => PixelsToSeconds(pixels, ScalePixelsPerSecond);
    public void ApplyScale()
    {
        // Only realized rows are rescaled; rows realized later receive ScalePixelsPerSecond when
        // they are built or rebound.
        foreach (ObjectTimeBar timeBar in ObjectTimeBars)
        {
            timeBar.SetScale(ScalePixelsPerSecond);
        }
        UpdateTimebarsWidth();
        BuildTickerTimeBar();
    }

    /// <summary>
    /// Content width is 3 half-widths plus the largest (trigger pixels − half width), for example
    /// 15 + 1200 − 5 = 1210 for 10 s at 120 px/s, or 15 with no commands. The row width is the
    /// larger of this and the available width.
    /// </summary>
    private void UpdateTimebarsWidth(double availableWidth = double.NaN)
    {
        // Widen the rows to the latest trigger time so every pointer stays reachable.
        double contentWidth = _pointerHalfWidth * 3;
        contentWidth += _objectTimeBarModels.SelectMany(model => model.Commands)
            .Select(c => c.TriggerTimeSeconds * ScalePixelsPerSecond - _pointerHalfWidth)
            .DefaultIfEmpty(0)
            .Max();

        // Falls back from the given width to the viewport, the viewer's actual width and then the
        // scroll bar's width, taking the first positive value.
        if (double.IsNaN(availableWidth) || availableWidth <= 0)
        {
            availableWidth = timeBarScrollViewer.ViewportWidth;
        }
        if (double.IsNaN(availableWidth) || availableWidth <= 0)
        {
            availableWidth = timeBarScrollViewer.ActualWidth;
        }
        if (double.IsNaN(availableWidth) || availableWidth <= 0)
        {
            availableWidth = timeBarScrollBar.ActualWidth;
        }

        objectTimeBars.Width = Math.Max(double.IsFinite(availableWidth) ? Math.Max(0, availableWidth) : 0, contentWidth);
        foreach (ObjectTimeBar t in ObjectTimeBars)
        {
            t.Width = objectTimeBars.Width;
        }
    }

    private void ZoomIn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ZoomIn();
    }

    private void ZoomOut_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ZoomOut();
    }

    private void ZoomFit_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ZoomFit();
    }

    private void VisualTimeBar_TriggerPointerLimitReached(object sender, TriggerPointerLimitReachedEventArgs e)
    {
        // Each limit event scrolls 10 pixels, clamped at 0 on the left, then widens content so the
        // bar can move further right.
        if (e.ScrollRequest is not ScrollRequestType.None)
        {
            double newPos = default;
            if (e.ScrollRequest == ScrollRequestType.Left)
            {
                newPos = timeBarScrollBar.Value - 10;
                if (newPos < 0)
                {
                    newPos = 0;
                }
            }
            else
            {
                newPos = timeBarScrollBar.Value + 10;
            }
            timeBarScrollBar.Value = newPos;
            timeBarScrollViewer.ScrollToHorizontalOffset(newPos);
            BuildTickerTimeBar();
            UpdateTimebarsWidth();
        }
    }

    private void TimeBarScrollBar_Scroll(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e)
    {
        // The scroll bar drives the viewer's offset, so the ruler and boundaries are recomputed
        // from its value.
        timeBarScrollViewer.ScrollToHorizontalOffset(timeBarScrollBar.Value);
        BuildTickerTimeBar();
        SetVisibleBoudaries();
    }

    private void SetVisibleBoudaries(double visibleWidth = double.NaN)
    {
        double left = timeBarScrollBar.Value;
        if (double.IsNaN(visibleWidth) || visibleWidth <= 0)
        {
            visibleWidth = timeBarScrollViewer.ViewportWidth;
        }
        if (double.IsNaN(visibleWidth) || visibleWidth <= 0)
        {
            visibleWidth = timeBarScrollViewer.ActualWidth;
        }
        if (double.IsNaN(visibleWidth) || visibleWidth <= 0)
        {
            visibleWidth = timeBarScrollBar.ActualWidth;
        }
        // Right edge is left + width − 2 half-widths, so a pointer drawn at the right boundary
        // still fits inside the viewport.
        double right = visibleWidth + left - 2 * _pointerHalfWidth;
        foreach (ObjectTimeBar timeBar in ObjectTimeBars)
        {
            timeBar.SetVisualBoundaries(left, right);
        }
    }

    internal void ResetVisuals()
    {
        // Returns to the start of the timeline and rebuilds scale, widths, rows and boundaries in
        // that order.
        timeBarScrollBar.Value = 0;
        timeBarScrollViewer.ScrollToHorizontalOffset(0);
        ApplyScale();
        RealizeTracks();
        SetVisibleBoudaries();
    }

    #region Mouse Interactions
    private void Grid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Walks logical parents to the enclosing track row; a click outside any row leaves the
        // model null and clears the track selection.
        FrameworkElement element = e.Source as FrameworkElement;
        ObjectTimeBarModel list = null;
        while (element is not null)
        {
            if (element is ObjectTimeBar timeBar)
            {
                list = timeBar.ObjectTimeBarModel;
                break;
            }
            else if (element is ObjectFunctionBar objectFunctionBar)
            {
                list = objectFunctionBar.ObjectTimeBarModel;
                break;
            }
            element = element.Parent as FrameworkElement;
        }
        if (list != _selectedTimeBarModel)
        {
            _selectedTimeBarModel = list;
            foreach (ObjectTimeBarModel timeBarModel in ObjectTimeBarModels)
            {
                timeBarModel.IsSelected = timeBarModel == _selectedTimeBarModel;
            }
        }
    }

    private void SetRuler(TriggerPointer pointer)
    {
        // Moves the ruler line only during a pointer drag; its x is the pointer's canvas left
        // minus the scroll offset, shifted by the pointer width and 5 pixels, truncated and
        // clamped to the viewer width.
        if (CommandSequenceModel.IsDragging && pointer is not null)
        {
            double newLeft = (int)(Canvas.GetLeft(pointer) + 2 * _pointerHalfWidth - 5 - timeBarScrollBar.Value);
            Canvas.SetLeft(rulerLine, Math.Max(0, Math.Min(timeBarScrollViewer.ActualWidth, newLeft)));
        }
    }
    #endregion

    ObjectTimeBarModel _selectedTimeBarModel;

    internal void FocusTrack(ObjectTimeBarModel track)
    {
        // Ignores tracks not in the list.
        int row = _objectTimeBarModels.IndexOf(track);
        if (row < 0)
        {
            return;
        }
        _selectedTimeBarModel = track;
        foreach (ObjectTimeBarModel model in _objectTimeBarModels)
        {
            model.IsSelected = ReferenceEquals(model, track);
        }
        if (CommandSequenceModel is not null)
        {
            CommandSequenceModel.SelectedTimeBar = track;
        }
        // Flushes first so the target row has visuals, then scrolls only as far as needed to show
        // the whole row, up or down.
        FlushUpdates();
        double top = row * RowHeight;
        double visible = tracksScrollViewer.VerticalOffset;
        if (top < visible)
        {
            tracksScrollViewer.ScrollToVerticalOffset(top);
        }
        else if (top + RowHeight > visible + tracksScrollViewer.ViewportHeight)
        {
            tracksScrollViewer.ScrollToVerticalOffset(Math.Max(0, top + RowHeight - tracksScrollViewer.ViewportHeight));
        }
    }

    private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        FlushUpdates();
    }

    private void TimeBarScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Passes the new width straight through instead of reading it back from the viewer during
        // the resize.
        UpdateTimebarsWidth(e.NewSize.Width);
        BuildTickerTimeBar();
        SetVisibleBoudaries(e.NewSize.Width);
    }

    #region Drag-and-drop
    internal ObjectTimeBarModel AddObject(ObjectModel item, int? insertionIndex = null)
    {
        ErcDesigner.DataModels.CommandSequenceModel sequence = CommandSequenceModel;
        // Accepts only an item that is currently one of the picker's choices, and only while
        // enabled and bound to a sequence; returns null otherwise.
        if (!IsEnabled || item is null || sequence is null
            || !sequence.ObjectPicker.Choices.Any(choice => ReferenceEquals(choice.Item, item)))
        {
            return null;
        }
        ObjectTimeBarModel track;
        // Creation and repositioning run inside one defer scope, so the list flushes and publishes
        // the order once, after the track is in its final row.
        using (DeferUpdates())
        {
            track = sequence.CreateOrGetTimeBar(item);
            if (track is not null && insertionIndex.HasValue)
            {
                _ = MoveTrack(track, insertionIndex.Value);
            }
        }
        if (track is not null)
        {
            FocusTrack(track);
        }
        return track;
    }

    internal bool MoveTrack(ObjectTimeBarModel track, int insertionIndex)
    {
        if (!IsEnabled)
        {
            return false;
        }
        int from = _objectTimeBarModels.IndexOf(track);
        if (from < 0)
        {
            return false;
        }
        // The insertion index is a boundary between rows before removal, so moving down lands one
        // lower; from 1 to boundary 4 gives row 3, and from 2 to boundary 2 or 3 is a no-op.
        int target = Math.Clamp(insertionIndex, 0, _objectTimeBarModels.Count);
        int to = target > from ? target - 1 : target;
        if (from == to)
        {
            return false;
        }
        _objectTimeBarModels.RemoveAt(from);
        _objectTimeBarModels.Insert(to, track);
        PublishTrackOrder();
        ScheduleUpdate();
        return true;
    }

    /// <summary>
    /// Content elements such as text runs are not visuals, so they are walked through their logical
    /// parent.
    /// </summary>
    private static DependencyObject DragParent(DependencyObject source) =>
        source is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(source) : System.Windows.LogicalTreeHelper.GetParent(source);

    private void TrackDrag_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _dragTrack = null;
        // Arms a drag only on a single click in the top bar area of a function bar, and not when
        // the press lands on buttons, text boxes or combo boxes, so those keep their clicks.
        if (!IsEnabled || e.ClickCount != 1)
        {
            return;
        }
        DependencyObject source = e.OriginalSource as DependencyObject;
        while (source is not null and not ObjectFunctionBar)
        {
            if (source is System.Windows.Controls.Primitives.ButtonBase or System.Windows.Controls.Primitives.TextBoxBase or System.Windows.Controls.ComboBox or Telerik.Windows.Controls.RadComboBox)
            {
                return;
            }
            source = DragParent(source);
        }
        if (source is not ObjectFunctionBar functions || e.GetPosition(functions).Y > ((GridLength)FindResource("TimeBarTopBarHeight")).Value)
        {
            return;
        }
        _dragTrack = functions.ObjectTimeBarModel;
        _trackDragOrigin = e.GetPosition(this);
    }

    private void TrackDrag_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) => _dragTrack = null;

    private void TrackDrag_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!IsEnabled || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
        {
            _dragTrack = null;
            return;
        }
        if (_dragTrack is null)
        {
            return;
        }
        // Waits until the mouse passes the system drag threshold on either axis before starting.
        System.Windows.Vector offset = e.GetPosition(this) - _trackDragOrigin;
        if (Math.Abs(offset.X) < System.Windows.SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(offset.Y) < System.Windows.SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        ObjectTimeBarModel track = _dragTrack;
        // Disarmed before DoDragDrop, which blocks until the drop finishes; the drop indicator is
        // hidden afterwards either way.
        _dragTrack = null;
        e.Handled = true;
        try
        {
            _ = System.Windows.DragDrop.DoDragDrop(this, new System.Windows.DataObject(typeof(TimelineTrackDrag), new TimelineTrackDrag(this, track)), System.Windows.DragDropEffects.Move);
        }
        finally
        {
            ResetTrackDrag();
        }
    }

    private void ResetTrackDrag()
    {
        _dragTrack = null;
        trackDropIndicator.Visibility = System.Windows.Visibility.Collapsed;
    }

    internal System.Windows.DragDropEffects GetDropEffect(System.Windows.IDataObject data)
    {
        // Move for a track dragged from this control that is still in its list; Copy for an object
        // from this sequence's picker that is still one of its choices; None otherwise.
        if (!IsEnabled || CommandSequenceModel is null)
        {
            return System.Windows.DragDropEffects.None;
        }
        TimelineTrackDrag track = ReadDrag<TimelineTrackDrag>(data);
        if (track is not null && ReferenceEquals(track.Owner, this) && _objectTimeBarModels.Contains(track.Track))
        {
            return System.Windows.DragDropEffects.Move;
        }
        TimelineObjectDrag drag = ReadDrag<TimelineObjectDrag>(data);
        return drag is not null && ReferenceEquals(drag.Owner, CommandSequenceModel.ObjectPicker)
            && drag.Owner.Choices.Any(choice => ReferenceEquals(choice.Item, drag.Item))
                ? System.Windows.DragDropEffects.Copy
                : System.Windows.DragDropEffects.None;
    }

    /// <summary>
    /// Reads the payload stored under the type's full name, which is the format DataObject(Type,
    /// object) uses, without format conversion.
    /// </summary>
    private static T ReadDrag<T>(System.Windows.IDataObject data) where T : class =>
        data.GetDataPresent(typeof(T).FullName, autoConvert: false) ? data.GetData(typeof(T).FullName, autoConvert: false) as T : null;

    internal bool ApplyTimelineDrop(System.Windows.IDataObject data, int insertionIndex)
    {
        // Re-evaluates the effect at drop time; a move reports success and focuses the track even
        // when its position did not change.
        System.Windows.DragDropEffects effect = GetDropEffect(data);
        if (effect is System.Windows.DragDropEffects.Copy)
        {
            TimelineObjectDrag drag = ReadDrag<TimelineObjectDrag>(data);
            return AddObject(drag.Item, insertionIndex) is not null;
        }
        if (effect is System.Windows.DragDropEffects.Move)
        {
            ObjectTimeBarModel track = ReadDrag<TimelineTrackDrag>(data).Track;
            _ = MoveTrack(track, insertionIndex);
            FocusTrack(track);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Rounds to the nearest row boundary; with 50-pixel rows, y 130 gives boundary 3 and y 120
    /// gives boundary 2.
    /// </summary>
    internal int DropInsertionIndex(double contentY) => Math.Clamp((int)Math.Floor(Math.Max(0, contentY) / RowHeight + 0.5), 0, _objectTimeBarModels.Count);

    private bool InTrackViewport(System.Windows.DragEventArgs e)
    {
        System.Windows.Point viewport = e.GetPosition(tracksScrollViewer);
        return viewport.X >= 0 && viewport.Y >= 0 && viewport.X <= tracksScrollViewer.ActualWidth && viewport.Y <= tracksScrollViewer.ActualHeight;
    }

    private void Timeline_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        // Accepts only inside the tracks viewport and only effects the source allows.
        e.Effects = InTrackViewport(e) ? GetDropEffect(e.Data) & e.AllowedEffects : System.Windows.DragDropEffects.None;
        if (e.Effects is not System.Windows.DragDropEffects.None)
        {
            double viewportY = e.GetPosition(tracksScrollViewer).Y;
            // Within 24 pixels of the top or bottom, auto-scrolls half a row at most every 100 ms.
            if (DateTime.UtcNow - _lastDragScroll > TimeSpan.FromMilliseconds(100))
            {
                if (viewportY < 24)
                {
                    tracksScrollViewer.ScrollToVerticalOffset(tracksScrollViewer.VerticalOffset - RowHeight / 2);
                }
                else if (viewportY > tracksScrollViewer.ActualHeight - 24)
                {
                    tracksScrollViewer.ScrollToVerticalOffset(tracksScrollViewer.VerticalOffset + RowHeight / 2);
                }
                _lastDragScroll = DateTime.UtcNow;
            }
            int index = DropInsertionIndex(e.GetPosition(objectFunctionBars).Y);
            // The indicator is placed at the boundary in viewport coordinates and clamped to stay
            // inside the viewer.
            trackDropIndicator.Margin = new System.Windows.Thickness(0, Math.Clamp(index * RowHeight - tracksScrollViewer.VerticalOffset, 0, Math.Max(0, tracksScrollViewer.ActualHeight - 2)), 0, 0);
            trackDropIndicator.Visibility = System.Windows.Visibility.Visible;
        }
        else
        {
            trackDropIndicator.Visibility = System.Windows.Visibility.Collapsed;
        }
        e.Handled = true;
    }

    private void Timeline_Drop(object sender, System.Windows.DragEventArgs e)
    {
        System.Windows.DragDropEffects effect = GetDropEffect(e.Data) & e.AllowedEffects;
        e.Effects = effect is not System.Windows.DragDropEffects.None && InTrackViewport(e)
            && ApplyTimelineDrop(e.Data, DropInsertionIndex(e.GetPosition(objectFunctionBars).Y)) ? effect : System.Windows.DragDropEffects.None;
        ResetTrackDrag();
        e.Handled = true;
    }

    private void Timeline_DragLeave(object sender, System.Windows.DragEventArgs e) => trackDropIndicator.Visibility = System.Windows.Visibility.Collapsed;
    #endregion

    private void UserControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Delete removes the selected command only when it belongs to the selected track, and not
        // while typing in a text box. The removal reaches TrackCommandsChanged through the
        // collection event.
        if (e.Key == Key.Delete && e.OriginalSource is not System.Windows.Controls.Primitives.TextBoxBase)
        {
            if (CommandSequenceModel?.SelectedItem is CommandModel selectedCommand)
            {
                if (_selectedTimeBarModel?.Commands.Contains(selectedCommand) == true)
                {
                    _selectedTimeBarModel.Commands.Remove(selectedCommand);
                }
            }
        }
    }

    /// <summary>
    /// Ends a sequence switch. Dispose acts once. When unused rows are kept and the control is
    /// loaded and visible, the last 16 pooled rows become spares. Pooled rows that are not kept are
    /// disposed, and the pool is closed.
    /// </summary>
    private sealed class SequenceSwitchScope : IDisposable
    {
        private readonly bool _keepUnused;
        private TimeBarList _owner;

        public SequenceSwitchScope(TimeBarList owner, bool keepUnused)
        {
            _keepUnused = keepUnused;
            _owner = owner;
        }

        public void Dispose()
        {
            TimeBarList owner = _owner;
            _owner = null;
            if (owner is null)
            {
                return;
            }
            if (_keepUnused && owner.IsLoaded && owner.IsVisible)
            {
                owner._spareRows = owner._switchRows.TakeLast(16).ToList();
            }
            foreach (RecycledTrack track in owner._switchRows.Except(owner._spareRows))
            {
                track.Bar.Dispose();
            }
            owner._switchRows = null;
        }
    }

    /// <summary>
    /// A parked row; Catalogue is the command list it was built for and the key RealizeTracks
    /// matches on.
    /// </summary>
    private sealed record RecycledTrack(
        ObjectTimeBar Bar,
        ObjectFunctionBar Functions,
        CommandInfoModel[] Catalogue);

    /// <summary>
    /// Closes one defer level; only the outermost dispose acts. It publishes a pending order
    /// change, or discards it when notifications were turned off, and then flushes.
    /// </summary>
    private sealed class UpdateScope : IDisposable
    {
        private readonly bool _notifyChanges;
        private TimeBarList _owner;

        public UpdateScope(TimeBarList owner, bool notifyChanges)
        {
            _notifyChanges = notifyChanges;
            _owner = owner;
        }

        public void Dispose()
        {
            TimeBarList owner = _owner;
            _owner = null;
            if (owner is null || --owner._deferUpdates != 0)
            {
                return;
            }
            if (!_notifyChanges)
            {
                owner._orderDirty = false;
            }
            else if (owner._orderDirty)
            {
                owner.PublishTrackOrder();
            }
            owner.FlushUpdates();
        }
    }
    #endregion
}
