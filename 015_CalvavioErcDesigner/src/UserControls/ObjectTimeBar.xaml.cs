/*
 * Draws one object's row on a timeline: a draggable pointer for each command at its trigger time,
 * and behind the pointers an effect strip whose look depends on the object's resource type.
 * Changes to the model's command collection or to command properties mark a sorted index and the
 * drawing dirty, recompute transition durations, and schedule one render-priority dispatcher
 * refresh. That refresh realizes pointers only for the visible range and rebuilds the strip. The
 * strip is built by filling a detached canvas with shapes, laying it out, handing it to
 * effectSurface.Capture and then emptying the canvas again. Dragging a pointer turns pixels into
 * seconds, writes the trigger time back to the command and raises events so the host can follow
 * and scroll. Rebind and UnbindForReuse move one instance between models and reuse pooled
 * pointers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Converters;
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Types;
using GreenPalette = Telerik.Windows.Controls.GreenPalette;

namespace Calvavio.ErcDesigner.UserControls
{
    /// <summary>
    /// Interaction logic for ObjectTimeBar.xaml
    /// </summary>
    public partial class ObjectTimeBar
    {
        /// <summary>
        /// Set on label mouse-down, by SelectCommand and by RealizePointers for a selected command.
        /// It is cleared when its pointer is removed while not captured.
        /// </summary>
        public TriggerPointer SelectedPointer => _selectedPointer;

        /// <summary>
        /// Yields only realized pointers, so commands outside the visible range have none here. The
        /// cast expects every child of timeBar to be a TriggerPointer.
        /// </summary>
        public IEnumerable<TriggerPointer> TriggerPointers => timeBar.Children.Cast<TriggerPointer>();

        public ObjectTimeBarModel ObjectTimeBarModel => _objectTimeBarModel;

        /// <summary>
        /// Pixels per second of timeline. Pointer positions are seconds times this value, so a
        /// trigger at 2.5 s with a scale of 40 sits at 100 px.
        /// </summary>
        public double ScalePixelsPerSecond => _scalePixelsPerSecond;

        /// <summary>
        /// Raised on label mouse-down and by SelectCommand when a pointer exists for the command.
        /// </summary>
        public event EventHandler<TriggerPointerEventArgs> TriggerPointerSelected;
        /// <summary>
        /// Raised on mouse-up only when the press turned into a drag, after the final trigger time
        /// has been written.
        /// </summary>
        public event EventHandler<TriggerPointerEventArgs> TriggerPointerPositionChanged;
        /// <summary>
        /// Raised on every label mouse move, including moves still inside the drag threshold.
        /// </summary>
        public event EventHandler<TriggerPointerEventArgs> TriggerPointerPositionChanging;
        /// <summary>
        /// Raised on label mouse-down, on mouse-up, and when a captured pointer is removed, so the
        /// host can track capture state.
        /// </summary>
        public event EventHandler<TriggerPointerEventArgs> TriggerPointerCaptureChanged;
        /// <summary>
        /// Raised during a drag whenever the mouse x lies outside the visible pixel range, carrying
        /// the direction to scroll.
        /// </summary>
        public event EventHandler<TriggerPointerLimitReachedEventArgs> TriggerPointerLimitReached;

        private ObjectTimeBarModel _objectTimeBarModel;
        /// <summary>
        /// Half the pointer width, taken from the TriggerPointerWidth resource. Pointers are
        /// shifted left by it so their centre sits on the trigger time. It stays 0 when the
        /// resource is absent.
        /// </summary>
        private readonly double _barOffset;
        private TriggerPointer _selectedPointer;
        /// <summary>
        /// Mouse x at the label press, clamped to 0. The move handler measures the drag threshold
        /// from it.
        /// </summary>
        private double _mouseDownXPos;
        private bool _isDragging;
        private double _scalePixelsPerSecond;
        /// <summary>
        /// Visible pixel range set by SetVisualBoundaries. The large default right edge means that,
        /// before the host reports bounds, pointers up to a million pixels are realized.
        /// </summary>
        private double _visibleLeftX;
        private double _visibleRightX = 1_000_000;
        /// <summary>
        /// Last scroll direction worked out during a drag; None while the mouse is inside the
        /// visible range.
        /// </summary>
        private ScrollRequestType _scrollRequest;
        /// <summary>
        /// Offscreen canvas that the strip builders fill with shapes. It has no parent, so
        /// UpdateEffectBar measures, arranges and configures it by hand before capturing it.
        /// </summary>
        private readonly Canvas effectBar = new Canvas();
        /// <summary>
        /// Command to realized pointer. It holds only commands in or near the visible range, plus
        /// any pointer still captured by a drag.
        /// </summary>
        private readonly Dictionary<CommandModel, TriggerPointer> _pointers = new();
        /// <summary>
        /// Pointers kept for reuse after recycling. RemovePointer caps it at 64 entries; Dispose
        /// empties it.
        /// </summary>
        private readonly Stack<TriggerPointer> _pointerPool = new();
        /// <summary>
        /// Commands whose PropertyChanged is hooked. SyncSubscriptions keeps it equal to the set of
        /// commands in the model.
        /// </summary>
        private readonly HashSet<CommandModel> _subscribed = new();
        /// <summary>
        /// Commands sorted by trigger time. RealizePointers binary-searches it, and the output,
        /// variable and audio-input strips walk it in order.
        /// </summary>
        private CommandModel[] _byTime = Array.Empty<CommandModel>();
        /// <summary>
        /// Commands sorted by start point in time, used by the light, audio/video, task and static
        /// media strips.
        /// </summary>
        private CommandModel[] _byStart = Array.Empty<CommandModel>();
        /// <summary>
        /// Index of each command in the model collection, used as the pointer Z order so later
        /// commands draw above earlier ones.
        /// </summary>
        private readonly Dictionary<CommandModel, int> _commandOrder = new();
        /// <summary>
        /// Set whenever the collection or a sort-relevant property changes; EnsureIndex rebuilds
        /// the three index fields only while it is set.
        /// </summary>
        private bool _indexDirty = true;
        /// <summary>
        /// Set by every refresh request and size change. UpdateEffectBar skips rebuilding while it
        /// is clear and the size is unchanged.
        /// </summary>
        private bool _drawingDirty = true;
        private bool _updatingDurations;   // re-entrancy guard
        private bool _disposed;
        /// <summary>
        /// The pending dispatcher refresh, if any. It lets repeated requests collapse into one and
        /// lets hiding, unbinding or disposing cancel it.
        /// </summary>
        private System.Windows.Threading.DispatcherOperation _refresh;

        public ObjectTimeBar(ObjectTimeBarModel objectTimeBarModel, double initialScale)
        {
            // The model and its CollectionChanged hook are set before InitializeComponent, and
            // DataContext too, so bindings created there see the model at once.
            _scalePixelsPerSecond = initialScale;
            _objectTimeBarModel = objectTimeBarModel;
            _objectTimeBarModel.Commands.CollectionChanged += Commands_CollectionChanged;

            DataContext = _objectTimeBarModel;
            InitializeComponent();

            ThemeManager.ThemeChanged += ThemeChanged;
            SyncSubscriptions();
            // RequestRefresh does nothing while the control is hidden, so a refresh is requested
            // again when it becomes visible. Hiding cancels any pending refresh; the drawing stays
            // marked dirty until shown.
            IsVisibleChanged += (_, _) =>
            {
                if (IsVisible)
                    RequestRefresh();
                else
                {
                    _refresh?.Abort();
                    _refresh = null;
                }
            };

            // The offset is only set when the resource resolves to a double. Otherwise pointers
            // and the bar container keep a zero offset.
            if (TryFindResource("TriggerPointerWidth") is double pointerWidth)
            {
                _barOffset = pointerWidth / 2;
                timeBarContainer.Margin = new Thickness(_barOffset, 0, 0, 0);
            }
        }

        /// <summary>
        /// Builds the strip once layout has run; UpdateEffectBar returns early if the sizes are
        /// still zero.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e) => UpdateEffectBar();

        internal int DrawingBuildCount { get; private set; }
        internal DrawingGroup EffectDrawing => effectSurface.Drawing;

        /// <summary>
        /// Strip colours are read from ThemeManager while drawing, so a theme change only needs a
        /// redraw.
        /// </summary>
        private void ThemeChanged(object sender, EventArgs e) => RequestRefresh();
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi) { base.OnDpiChanged(oldDpi, newDpi); RequestRefresh(); }

        /// <summary>
        /// The order matters: subscriptions sync first so pointers of removed commands go away, and
        /// the index is marked dirty before UpdateAllTransitionDurations calls EnsureIndex, so
        /// durations use the new order.
        /// </summary>
        private void Commands_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SyncSubscriptions();
            _indexDirty = true;
            UpdateAllTransitionDurations();
            RequestRefresh();
        }

        /// <summary>
        /// Diffs the hooked set against the current collection. A command listed twice in the
        /// collection is hooked once. Pointers of removed commands are dropped without being
        /// returned to the pool.
        /// </summary>
        private void SyncSubscriptions()
        {
            var current = ObjectTimeBarModel.Commands.ToHashSet();
            // Unhook removed commands and drop their pointers.
            foreach (var removed in _subscribed.Except(current).ToArray())
            {
                removed.PropertyChanged -= Command_PropertyChanged;
                _subscribed.Remove(removed);
                if (_pointers.Remove(removed, out var pointer))
                {
                    RemovePointer(pointer);
                }
            }

            foreach (var added in current.Except(_subscribed))
            {
                added.PropertyChanged += Command_PropertyChanged;
                _subscribed.Add(added);
            }
        }

        /// <summary>Rebinds this editor to another object with minimal allocation.</summary>
        internal void Rebind(ObjectTimeBarModel model, double scale)
        {
            UnbindForReuse();
            _objectTimeBarModel = model;
            _scalePixelsPerSecond = scale;
            _indexDirty = _drawingDirty = true;
            DataContext = model;
            model.Commands.CollectionChanged += Commands_CollectionChanged;
            SyncSubscriptions();
            RequestRefresh();
        }

        /// <summary>
        /// Works with a null model. Pointers are recycled up to the pool cap, and every index and
        /// the captured drawing are emptied. Both dirty flags are set so the next bind rebuilds
        /// everything.
        /// </summary>
        internal void UnbindForReuse()
        {
            if (ObjectTimeBarModel != null) ObjectTimeBarModel.Commands.CollectionChanged -= Commands_CollectionChanged;
            foreach (var command in _subscribed) command.PropertyChanged -= Command_PropertyChanged;
            _subscribed.Clear();
            foreach (var pointer in _pointers.Values.ToArray()) RemovePointer(pointer, true);
            _pointers.Clear(); _commandOrder.Clear();
            _byTime = _byStart = Array.Empty<CommandModel>();
            _selectedPointer = null; _refresh?.Abort(); _refresh = null;
            effectBar.Children.Clear(); effectSurface.Clear();
            _objectTimeBarModel = null; _indexDirty = _drawingDirty = true;
            DataContext = null;
        }

        /// <summary>
        /// Rebuilds the index only when marked dirty. OrderBy is stable, so commands with equal
        /// keys keep collection order. For example, A at 2 s, B at 1 s and C at 2 s give _byTime B,
        /// A, C and _commandOrder A=0, B=1, C=2. A command listed twice keeps its last index.
        /// </summary>
        private void EnsureIndex()
        {
            if (ObjectTimeBarModel == null || !_indexDirty) return;
            _commandOrder.Clear(); for (var i = 0; i < ObjectTimeBarModel.Commands.Count; i++) _commandOrder[ObjectTimeBarModel.Commands[i]] = i;
            _byTime = ObjectTimeBarModel.Commands.OrderBy(c => c.TriggerTimeSeconds).ToArray();
            _byStart = ObjectTimeBarModel.Commands.OrderBy(c => c.CommandPointInTime).ToArray();
            _indexDirty = false;
        }

        /// <summary>
        /// The drawing is always marked dirty, even when no refresh can be scheduled, so a later
        /// request or UpdateEffectBar still rebuilds. At most one operation is pending. The
        /// callback clears _refresh before drawing, so a request made during drawing schedules a
        /// new one.
        /// </summary>
        private void RequestRefresh()
        {
            _drawingDirty = true;
            if (_disposed || ObjectTimeBarModel == null || !IsVisible || _refresh?.Status == System.Windows.Threading.DispatcherOperationStatus.Pending) return;
            _refresh = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () => { _refresh = null; if (!_disposed && IsVisible) { RealizePointers(); UpdateEffectBar(); } });
        }

        /// <summary>
        /// Selection toggles cause no refresh at all. The listed properties change sort keys or
        /// duration inputs, so the index is marked dirty and durations recomputed. While
        /// UpdateAllTransitionDurations is itself writing durations, the guard stops it from
        /// re-entering. Any other property only triggers a redraw.
        /// </summary>
        private void Command_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CommandModel.IsSelected)) return; // ignore selection toggles
            if (e.PropertyName is nameof(CommandModel.TriggerTimeSeconds)
                or nameof(CommandModel.DurationAttribute)
                or nameof(CommandModel.CommandPointInTime)
                or nameof(CommandModel.DurationFromPrevious)
                or nameof(CommandModel.VolumePropChangeMode)
                or nameof(CommandModel.CommandInfo))
            { _indexDirty = true; if (!_updatingDurations) UpdateAllTransitionDurations(); }
            RequestRefresh();
        }

        /// <summary>
        /// A captured pointer has its capture cancelled and the host is told before the pointer is
        /// detached. Its handlers are unhooked so a pooled pointer raises nothing here until it is
        /// realized again. Bind(null) detaches it from its command.
        /// </summary>
        private void RemovePointer(TriggerPointer pointer, bool recycle = false)
        {
            if (pointer.Captured)
            {
                pointer.CancelCapture();
                TriggerPointerCaptureChanged?.Invoke(this, new() { TriggerPointer = pointer });
            }

            pointer.OnLabelMouseDown -= Pointer_OnLabelMouseDown;
            pointer.OnLabelMouseUp -= Pointer_OnLabelMouseUp;
            pointer.OnLabelMouseMove -= Pointer_OnLabelMouseMove;
            timeBar.Children.Remove(pointer);
            if (ReferenceEquals(_selectedPointer, pointer) && !pointer.Captured) _selectedPointer = null;
            pointer.Bind(null);
            if (recycle && _pointerPool.Count < 64) _pointerPool.Push(pointer);
        }

        /// <summary>
        /// The visible window is widened on each side by the pointer width, at least 70 px, then
        /// converted to seconds. For example, bounds 0 to 800 px at 100 px/s give lo = -0.7 s and
        /// hi = 8.7 s. The binary search finds the first command at or after lo, and the loop takes
        /// commands up to hi.
        /// </summary>
        private void RealizePointers()
        {
            EnsureIndex();
            var pointerWidth = Math.Max(70, _barOffset * 2);
            var lo = (_visibleLeftX - pointerWidth) / _scalePixelsPerSecond;
            var hi = (_visibleRightX + pointerWidth) / _scalePixelsPerSecond;
            var a = 0; var b = _byTime.Length;
            while (a < b) { var m = (a + b) / 2; if (_byTime[m].TriggerTimeSeconds < lo) a = m + 1; else b = m; }
            var needed = new HashSet<CommandModel>();
            for (var i = a; i < _byTime.Length && _byTime[i].TriggerTimeSeconds <= hi; i++) needed.Add(_byTime[i]);
            // Pointers no longer in range are recycled, except a captured one, so a pointer being
            // dragged past the visible edge keeps its capture.
            foreach (var pair in _pointers.ToArray())
            {
                if (needed.Contains(pair.Key) || pair.Value.Captured) continue;
                _pointers.Remove(pair.Key); RemovePointer(pair.Value, true);
            }
            foreach (var command in needed)
            {
                if (!_pointers.TryGetValue(command, out var pointer))
                {
                    // A pooled pointer is rebound to the new command; a new one is built only when
                    // the pool is empty. Handlers are hooked only for newly realized pointers, so
                    // reused entries are not subscribed twice.
                    if (_pointerPool.TryPop(out pointer)) pointer.Bind(command); else pointer = new TriggerPointer(command);
                    _pointers.Add(command, pointer); timeBar.Children.Add(pointer);
                    pointer.OnLabelMouseDown += Pointer_OnLabelMouseDown;
                    pointer.OnLabelMouseUp += Pointer_OnLabelMouseUp;
                    pointer.OnLabelMouseMove += Pointer_OnLabelMouseMove;
                }
                // Positions are refreshed for every needed pointer, not only new ones, so a scale
                // change moves existing pointers too.
                Canvas.SetLeft(pointer, command.TriggerTimeSeconds * _scalePixelsPerSecond - _barOffset);
                Panel.SetZIndex(pointer, _commandOrder[command]);
                if (command.IsSelected) _selectedPointer = pointer;
            }
        }
        /// <summary>
        /// Safe to call twice: the second call returns at once. Unlike UnbindForReuse, it also
        /// drops the ThemeManager hook, does not recycle pointers and empties the pool. Afterwards
        /// RequestRefresh, UpdateEffectBar and SetVisualBoundaries do nothing.
        /// </summary>
        internal void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _refresh?.Abort(); _refresh = null;
            if (ObjectTimeBarModel != null) ObjectTimeBarModel.Commands.CollectionChanged -= Commands_CollectionChanged;
            ThemeManager.ThemeChanged -= ThemeChanged;
            foreach (var command in _subscribed) command.PropertyChanged -= Command_PropertyChanged;
            _subscribed.Clear();
            foreach (var p in _pointers.Values.ToArray()) RemovePointer(p);
            _pointers.Clear(); _pointerPool.Clear(); _commandOrder.Clear();
            _byTime = _byStart = Array.Empty<CommandModel>();
            effectBar.Children.Clear(); effectSurface.Clear(); _objectTimeBarModel = null;
            DataContext = null;
        }

        /// <summary>
        /// Called with the raw mouse x before it is clamped to 0, so a drag left of the timeline
        /// start still asks to scroll left.
        /// </summary>
        private void DetermineScrollRequest(double xPos)
        {
            if (xPos < _visibleLeftX)
            {
                _scrollRequest = ScrollRequestType.Left;
            }
            else if (xPos > _visibleRightX)
            {
                _scrollRequest = ScrollRequestType.Right;
            }
            else
            {
                _scrollRequest = ScrollRequestType.None;
            }
        }

        /// <summary>
        /// A press only selects and records the start x; a drag begins in the move handler once the
        /// threshold is passed.
        /// </summary>
        private void Pointer_OnLabelMouseDown(object sender, MouseButtonEventArgs e)
        {
            var pointer = sender as TriggerPointer;
            var xPos = e.GetPosition(effectSurface).X;
            if (xPos < 0) xPos = 0;
            _selectedPointer = pointer;
            _mouseDownXPos = xPos;
            TriggerPointerSelected?.Invoke(this, new() { TriggerPointer = pointer });
            TriggerPointerCaptureChanged?.Invoke(this, new() { TriggerPointer = pointer });
        }

        private void Pointer_OnLabelMouseMove(object sender, MouseEventArgs e)
        {
            var pointer = sender as TriggerPointer;
            var xPos = e.GetPosition(effectSurface).X; // Relative to timeline start (x=0).

            const double dragThresholdPx = 4.0;
            // Once dragging, every move repositions the pointer. Before that, the mouse must move
            // more than 4 px from the press: a press at 100 and a move to 103 does nothing, while
            // a move to 105 starts the drag.
            if (_isDragging || Math.Abs(_mouseDownXPos - xPos) > dragThresholdPx)
            {
                DetermineScrollRequest(xPos);
                if (xPos < 0) xPos = 0;
                _isDragging = true;
                SetPosition(pointer, xPos);

                if (_scrollRequest != ScrollRequestType.None)
                {
                    TriggerPointerLimitReached?.Invoke(this, new TriggerPointerLimitReachedEventArgs
                    { ScrollRequest = _scrollRequest });
                }
            }

            TriggerPointerPositionChanging?.Invoke(this, new() { TriggerPointer = pointer });
        }

        private void Pointer_OnLabelMouseUp(object sender, MouseButtonEventArgs e)
        {
            var pointer = sender as TriggerPointer;
            var xPos = e.GetPosition(effectSurface).X; // Relative to timeline start (x=0).

            if (xPos < 0) xPos = 0;

            // A click without a drag leaves the trigger time unchanged and only reports the
            // capture change.
            if (_isDragging)
            {
                _isDragging = false;
                SetPosition(pointer, xPos);
                TriggerPointerPositionChanged?.Invoke(this, new() { TriggerPointer = pointer });
            }

            TriggerPointerCaptureChanged?.Invoke(this, new() { TriggerPointer = pointer });
        }

        /// <summary>
        /// All writes run inside a deferral scope from the nearest TimeBarList's command sequence
        /// model. When no such ancestor is found the using gets null and no scope is applied. The
        /// pointer moves at once; the index and strip catch up through the property change and the
        /// refresh.
        /// </summary>
        private void SetPosition(TriggerPointer triggerPointer, double xPos)
        {
            using (WpfHelper.FindParent<TimeBarList>(this)?.CommandSequenceModel?.DeferCommandUpdates())
            {
                Canvas.SetLeft(triggerPointer, xPos - _barOffset);

                var timeInSeconds = TimeBarList.PixelsToSeconds(xPos, _scalePixelsPerSecond);
                // Commands that use a completion time and have a positive duration are kept at
                // 0.005 s or later, so dropping such a pointer at x = 0 stores 0.005 s instead of
                // 0.
                if (timeInSeconds <= 0.005 && triggerPointer.CommandModel.UsesCompletionTime &&
                    triggerPointer.CommandModel.DurationAttribute > 0)
                {
                    timeInSeconds = 0.005;
                }

                triggerPointer.CommandModel.TriggerTimeSeconds = timeInSeconds;

                // A moved trigger changes the gaps between groups of trigger times, so dependent
                // durations are recomputed before the redraw.
                UpdateAllTransitionDurations();
                RequestRefresh();
            }
        }

        /// <summary>
        /// Realizes pointers right away instead of waiting for a refresh, so scrolling shows
        /// pointers at once. The strip spans the full width and is not rebuilt here.
        /// </summary>
        public void SetVisualBoundaries(double leftX, double rightX)
        {
            _visibleLeftX = leftX;
            _visibleRightX = rightX;
            if (!_disposed) RealizePointers();
        }

        /// <summary>
        /// Exact equality skips the work when the scale is unchanged.
        /// </summary>
        public void SetScale(double pixelsPerSecond)
        {
            if (_scalePixelsPerSecond != pixelsPerSecond)
            {
                _scalePixelsPerSecond = pixelsPerSecond;
                ApplyScale();
            }
        }

        /// <summary>
        /// Pointers move right away; the strip is rebuilt on the next dispatcher refresh.
        /// </summary>
        public void ApplyScale()
        {
            RealizePointers();
            RequestRefresh();
        }

        /// <summary>
        /// Takes the largest pointer left edge over all commands, realized or not. For example, a
        /// last trigger at 12 s at 50 px/s with an offset of 10 gives 590. With no commands the
        /// result is 0.
        /// </summary>
        public double GetXPosMax() =>
            ObjectTimeBarModel.Commands.Select(c => c.TriggerTimeSeconds * _scalePixelsPerSecond - _barOffset)
                .DefaultIfEmpty(0).Max();

        /// <summary>
        /// For each self-completing command that counts from the previous one, sets its duration to the gap
        /// between its trigger time and the previous trigger time, less a small inset. Commands that share a
        /// trigger time are all measured against the same previous trigger time.
        /// </summary>
        private void UpdateAllTransitionDurations()
        {
            // Prevent re-entrancy from Command_PropertyChanged
            if (_updatingDurations) return;

            // The deferral scope wraps every duration written below, so they reach the command
            // sequence as one batch when an ancestor provides it.
            using (WpfHelper.FindParent<TimeBarList>(this)?.CommandSequenceModel?.DeferCommandUpdates())
            {
                // Writing DurationAttribute raises PropertyChanged and reaches
                // Command_PropertyChanged, which marks the index dirty but sees this flag and does
                // not recurse. The finally clears it even if a setter throws.
                _updatingDurations = true;
                try
                {
                    const double endpointInset = 0.001;
                    EnsureIndex();
                    var previousGroupTime = 0.0;
                    // Walks _byTime in groups of equal trigger time. The first group is measured
                    // from 0. For triggers 1, 1 and 3, both commands at 1 s get 0.999 and the one
                    // at 3 s gets 1.999. The array is not rebuilt mid-loop even though the index
                    // gets marked dirty.
                    for (var i = 0; i < _byTime.Length;)
                    {
                        var next = i + 1;
                        var trigger = _byTime[i].TriggerTimeSeconds;
                        while (next < _byTime.Length && _byTime[next].TriggerTimeSeconds == trigger) next++;
                        var next0 = previousGroupTime;
                        for (var j = i; j < next; j++)
                            if (_byTime[j].UsesCompletionTime && _byTime[j].DurationFromPrevious)
                                _byTime[j].DurationAttribute = trigger - next0 - endpointInset;
                        previousGroupTime = trigger; i = next;
                    }
                }
                finally { _updatingDurations = false; }
            }
        }

        /// <summary>
        /// A pending refresh is cancelled because this call does the work now. Nothing is drawn
        /// until both sizes are positive, and nothing is rebuilt when the drawing is clean and the
        /// size matches the last build.
        /// </summary>
        public void UpdateEffectBar()
        {
            if (_disposed || ObjectTimeBarModel == null) return;
            _refresh?.Abort(); _refresh = null;

            var fullWidth = timeBar.ActualWidth;
            var fullHeight = effectSurface.ActualHeight;
            if (fullHeight <= 0 || fullWidth <= 0) return;
            if (!_drawingDirty && effectBar.Width == fullWidth && effectBar.Height == fullHeight) return;

            EnsureIndex(); RealizePointers();
            // The detached canvas has no parent to inherit from, so DPI, rounding, flow direction,
            // language, text modes and font settings are copied from this control. Text and shapes
            // then render as if hosted here.
            VisualTreeHelper.SetRootDpi(effectBar, VisualTreeHelper.GetDpi(this));
            effectBar.UseLayoutRounding = UseLayoutRounding;
            effectBar.SnapsToDevicePixels = SnapsToDevicePixels;
            effectBar.FlowDirection = FlowDirection;
            effectBar.Language = Language;
            TextOptions.SetTextFormattingMode(effectBar, TextOptions.GetTextFormattingMode(this));
            TextOptions.SetTextRenderingMode(effectBar, TextOptions.GetTextRenderingMode(this));
            effectBar.Width = fullWidth; effectBar.Height = fullHeight;
            TextElement.SetFontFamily(effectBar, FontFamily);
            TextElement.SetFontSize(effectBar, FontSize);
            TextElement.SetFontWeight(effectBar, FontWeight);
            TextElement.SetFontStyle(effectBar, FontStyle);
            TextElement.SetFontStretch(effectBar, FontStretch);
            TextElement.SetForeground(effectBar, Foreground);
            // Laid out before the builders run so effectBar.ActualHeight holds the full height;
            // the builders size their shapes from it.
            effectBar.Measure(new Size(fullWidth, fullHeight)); effectBar.Arrange(new Rect(0, 0, fullWidth, fullHeight));
            effectBar.Children.Clear();

            // A NaN width passes the <= 0 test above, so it is filtered here. Resource types not
            // listed leave the strip empty.
            if (!double.IsNaN(fullWidth))
            {
                switch (ObjectTimeBarModel.ObjectModel.ResourceType)
                {
                    case ResourceType.Output:
                        UpdateOutputEffectBar(fullWidth);
                        break;
                    case ResourceType.Light:
                        UpdateLightEffectBar(fullWidth);
                        break;
                    // Actuators are drawn only for ControlObjectModel objects, and smart objects
                    // only for ExternalObjectModel objects. Smart object types not listed draw
                    // nothing.
                    case ResourceType.Actuator
                        when ObjectTimeBarModel.ObjectModel is ControlObjectModel:
                        UpdateAudioVideoEffectBar(fullWidth);
                        break;
                    case ResourceType.SmartObject
                        when ObjectTimeBarModel.ObjectModel is ExternalObjectModel externalObject:
                        switch (externalObject.ObjectType)
                        {
                            case SmartObjectType.AudioInput:
                                UpdateAudioInputEffectBar(fullWidth);
                                break;
                            case SmartObjectType.AudioOutput:
                                UpdateAudioVideoEffectBar(fullWidth);
                                break;
                            case SmartObjectType.VideoPlayer:
                            case SmartObjectType.ImageViewer:
                                UpdateStaticMediaEffectBar(fullWidth);
                                break;
                        }
                        break;
                    case ResourceType.InternalObject:
                        UpdateVariableEffectBar(fullWidth);
                        break;
                    case ResourceType.LogicComponentSwitch:
                    case ResourceType.LogicComponentLock:
                    case ResourceType.LogicComponentOperation:
                        UpdateTaskControl(fullWidth);
                        break;
                }
            }
            // Laid out again so the new children have sizes before capture. The canvas is then
            // emptied so the shapes are not kept alive between builds.
            effectBar.Measure(new Size(fullWidth, fullHeight)); effectBar.Arrange(new Rect(0, 0, fullWidth, fullHeight)); effectBar.UpdateLayout();
            effectSurface.Capture(effectBar);
            effectBar.Children.Clear(); DrawingBuildCount++; _drawingDirty = false;
        }

        /// <summary>
        /// Walks commands in start order and carries colour, brightness, temperature and colour
        /// mode through ref parameters, so each bar shows the state after its command. Each bar
        /// runs from its start to the right edge, and later bars are added on top, giving a step
        /// view. The first state is the palette's alternative colour at brightness 50 with no
        /// temperature.
        /// </summary>
        private void UpdateLightEffectBar(double fullWidth)
        {
            var ordered = _byStart;
            var rgbColor = GreenPalette.Palette.AlternativeColor;
            var realBrightness = 50.0;
            var realTemperature = -1.0;
            var temperatureMode = false;
            foreach (var command in ordered)
            {
                var xPos = TimeBarList.SecondsToPixels(command.CommandPointInTime.TotalSeconds, _scalePixelsPerSecond);
                var pulsePattern = false;
                var bar = new Rectangle { Height = effectBar.ActualHeight, Width = Math.Max(0, fullWidth - xPos) };
                switch (command.CommandInfo.CommandType)
                {
                    case CommandType.SetValues:
                        bar.Fill = new SolidColorBrush(command.GetResultingColor(ref rgbColor, ref realBrightness, ref realTemperature));
                        UpdateLightColorMode(command, ref temperatureMode);
                        break;
                    // The gradient goes from transparent at the bar's left edge to the full colour
                    // at the fade's share of the bar width. A 2 s fade at 50 px/s on a 400 px bar
                    // puts the stop at 0.25.
                    case CommandType.Fade:
                        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
                        var percentage = TimeBarList.SecondsToPixels(command.DurationAttribute, _scalePixelsPerSecond) /
                                         bar.Width;
                        var color = command.GetResultingColor(ref rgbColor, ref realBrightness, ref realTemperature);
                        UpdateLightColorMode(command, ref temperatureMode);
                        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0));
                        brush.GradientStops.Add(new GradientStop(color, percentage));
                        brush.GradientStops.Add(new GradientStop(color, 1));
                        bar.Fill = brush;
                        break;
                    // A looping pattern shows the state reached so far. A non-looping one applies
                    // the pattern's final frame to the running state, so later commands start from
                    // it.
                    case CommandType.PlayLightPattern:
                        var currentColor = command.LoopMediaAttribute
                            ? GetCurrentLightColor(rgbColor, realBrightness, realTemperature, temperatureMode)
                            : ApplyPatternFinalFrame(command,
                                (ObjectTimeBarModel.ObjectModel as LightModel)?.LightType, ref rgbColor,
                                ref realBrightness, ref realTemperature, ref temperatureMode);
                        bar.Fill = new SolidColorBrush(currentColor);
                        pulsePattern = true;
                        break;
                }

                effectBar.Children.Add(bar);
                Canvas.SetLeft(bar, xPos);
                if (!pulsePattern) continue;

                // The labelled block covers the pattern duration, or the rest of the strip when
                // looping, and is at least 1 px wide.
                var duration = command.LoopMediaAttribute
                    ? fullWidth - xPos
                    : TimeBarList.SecondsToPixels(command.PatternDuration.TotalSeconds, _scalePixelsPerSecond);
                var text = new Border
                {
                    Height = effectBar.ActualHeight,
                    Width = Math.Max(1, duration),
                    Background = new SolidColorBrush(ThemeManager.TimeBarBlockColor),
                    BorderBrush = new SolidColorBrush(GreenPalette.Palette.AccentLowColor),
                    BorderThickness = new Thickness(1, 0, 1, 0),
                    ClipToBounds = true,
                    Child = new TextBlock
                    {
                        Margin = new Thickness(3, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Text = Services.LightEffectFileService.GetEffectName(command.PatternFileAttribute),
                        Foreground = new SolidColorBrush(GreenPalette.Palette.MarkerColor)
                    }
                };
                effectBar.Children.Add(text);
                Canvas.SetLeft(text, xPos);
            }
        }

        /// <summary>
        /// Brightness-only changes keep the mode. RGB-CCT devices follow their mode flag, RGB
        /// devices switch to colour mode, and other device types keep the previous mode.
        /// </summary>
        private static void UpdateLightColorMode(CommandModel model, ref bool usesTemperature)
        {
            if (model.ColorPropChangeMode == CommandModel.ColorPropChangeModeType.Brightness)
                return;

            if (model.IsDmxTypeRgbCct)
            {
                usesTemperature = !model.RgbCctModeIsColor;
            }
            else if (model.IsDmxTypeRgb)
            {
                usesTemperature = false;
            }
        }

        /// <summary>
        /// Without a final frame the state is left as it was. Frame intensity is scaled by the
        /// command percentage. A frame temperature becomes an RGB colour for the four listed light
        /// types and a temperature value for any other type, including a null one. A colour string
        /// is used only when there is no temperature, the type is not HueWhite and parsing
        /// succeeds.
        /// </summary>
        private static Color ApplyPatternFinalFrame(CommandModel model, LightType? lightType, ref Color actualColor,
            ref double actualBrightness, ref double actualTemperature, ref bool usesTemperature)
        {
            if (model.PatternFinalFrame is not { } frame)
                return GetCurrentLightColor(actualColor, actualBrightness, actualTemperature, usesTemperature);

            if (frame.Intensity.HasValue) actualBrightness = frame.Intensity.Value * model.PercentageAttribute;
            const LightType colorOnlyTemperature = LightType.HueWhite;
            if (frame.Temperature.HasValue)
            {
                usesTemperature = lightType is not (LightType.Hue or LightType.HueGradient or LightType.HueWhite or LightType.RgbCct);
                if (usesTemperature)
                    actualTemperature = frame.Temperature.Value * 100d;
                else
                    actualColor = Calvavio.ErcBasics.Helpers.ColorHelper
                        .ColorFromLightTemperature(frame.Temperature.Value).ToMediaColor();
            }
            else if (!string.IsNullOrWhiteSpace(frame.Color) && lightType != colorOnlyTemperature &&
                     Calvavio.ErcBasics.Helpers.ColorHelper.TryParse(frame.Color, out var color))
            {
                actualColor = color.ToMediaColor();
                usesTemperature = false;
            }

            return GetCurrentLightColor(actualColor, actualBrightness, actualTemperature, usesTemperature);
        }

        /// <summary>
        /// In temperature mode the base colour is a linear mix from ColorWarm at 0 to ColorCool at
        /// 100; the initial -1 clamps to 0, giving the warm colour. Brightness is a percentage that
        /// scales each channel while alpha is kept: 50 turns (200, 100, 0) into (100, 50, 0).
        /// </summary>
        private static Color GetCurrentLightColor(Color actualColor, double actualBrightness,
            double actualTemperature, bool usesTemperature)
        {
            var baseColor = actualColor;
            if (usesTemperature)
            {
                var temperature = Math.Clamp(actualTemperature / 100.0, 0.0, 1.0);
                baseColor = Color.FromRgb(
                    (byte)(CommandModel.ColorWarm.R +
                           (CommandModel.ColorCool.R - CommandModel.ColorWarm.R) * temperature),
                    (byte)(CommandModel.ColorWarm.G +
                           (CommandModel.ColorCool.G - CommandModel.ColorWarm.G) * temperature),
                    (byte)(CommandModel.ColorWarm.B +
                           (CommandModel.ColorCool.B - CommandModel.ColorWarm.B) * temperature));
            }

            var brightness = Math.Clamp(actualBrightness / 100.0, 0.0, 1.0);
            return Color.FromArgb(baseColor.A, (byte)(baseColor.R * brightness), (byte)(baseColor.G * brightness),
                (byte)(baseColor.B * brightness));
        }

        /// <summary>
        /// Draws a step graph in trigger order. Each command adds a block from its x to the right
        /// edge, and later blocks cover earlier ones. Active states draw a top line and inactive
        /// ones a bottom line. A left edge is drawn only where the state differs from the previous
        /// block, which currentlyActive tracks inside the local function.
        /// </summary>
        private void UpdateOutputEffectBar(double fullWidth)
        {
            if (effectBar.ActualHeight == 0) return;

            var ordered = _byTime;
            bool? currentlyActive = null;
            void AddGridAndTextBlock(string text, bool active, double xPos)
            {
                var thickness = 0;
                var topThickness = active ? 1 : 0;
                var bottomThickness = !active ? 1 : 0;
                if (currentlyActive == null || currentlyActive != active)
                {
                    thickness = 1;
                }

                var border = new Border
                {
                    Height = effectBar.ActualHeight - 3,
                    Width = Math.Max(0, fullWidth - xPos),
                    BorderThickness = new Thickness(thickness, topThickness, 0, bottomThickness),
                    Background = new SolidColorBrush(GreenPalette.Palette.AlternativeColor),
                    BorderBrush = new SolidColorBrush(ThemeManager.TimeBarLineColor),
                    Margin = new Thickness(0, 2, 0, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };

                effectBar.Children.Add(border);

                var textBlock = new TextBlock
                {
                    Text = text,
                    Margin = new Thickness(3, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                border.Child = textBlock;
                textBlock.Foreground = new SolidColorBrush(GreenPalette.Palette.MarkerColor);
                Canvas.SetLeft(border, xPos);

                currentlyActive = active;
            }

            currentlyActive = null;
            for (var i = 0; i < ordered.Length; i++)
            {
                var command = ordered[i];
                var xPos = TimeBarList.SecondsToPixels(command.TriggerTimeSeconds, _scalePixelsPerSecond);
                switch (command.CommandInfo.CommandType)
                {
                    // SetValue counts as active only for values above zero, but its label shows
                    // the value itself.
                    case CommandType.SetValue:
                        var value = command.ValueAttribute;
                        AddGridAndTextBlock(value.ToString(), command.ValueAttribute > 0, xPos);
                        break;
                    case CommandType.On:
                        AddGridAndTextBlock("1", true, xPos);
                        break;
                    case CommandType.Off:
                        AddGridAndTextBlock("0", false, xPos);
                        break;
                    // A pulse adds an active block at the trigger and an inactive block at trigger
                    // plus duration.
                    case CommandType.Pulse:
                        AddGridAndTextBlock("1", true, xPos);
                        var closedXPos = TimeBarList.SecondsToPixels(command.TriggerTimeSeconds + command.DurationAttribute, _scalePixelsPerSecond);
                        AddGridAndTextBlock("0", false, closedXPos);
                        break;
                    // The pulse block ends at the next command's trigger, capped at the strip
                    // width, and its fill pattern comes from the on and off widths at the current
                    // device pixel ratio. The "Pulse train" label is added only when the helper
                    // summarizes the pattern and the block is at least 80 px wide. Clearing
                    // currentlyActive makes the next block draw its left edge.
                    case CommandType.PulseOutputRepeating:
                        var endPos = i + 1 < ordered.Length
                            ? Math.Min(fullWidth,
                                TimeBarList.SecondsToPixels(ordered[i + 1].TriggerTimeSeconds, _scalePixelsPerSecond))
                            : fullWidth;
                        var height = Math.Max(0, effectBar.ActualHeight - 3);
                        var onWidth = command.DurationAttribute * _scalePixelsPerSecond;
                        var offWidth = command.DurationAttribute2 * _scalePixelsPerSecond;
                        var devicePixelRatio = VisualTreeHelper.GetDpi(this).DpiScaleX;
                        var summarize = Helpers.OutputPulseDrawing.ShouldSummarize(onWidth, offWidth, devicePixelRatio);
                        var block = new Rectangle
                        {
                            Width = Math.Max(0, endPos - xPos),
                            Height = height,
                            Margin = new Thickness(0, 2, 0, 0),
                            Fill = Helpers.OutputPulseDrawing.CreateBrush(onWidth, offWidth, height, devicePixelRatio),
                            ToolTip = $"Pulse train: {command.DurationAttribute}s on / {command.DurationAttribute2}s off"
                        };
                        effectBar.Children.Add(block);
                        Canvas.SetLeft(block, xPos);
                        if (summarize && block.Width >= 80)
                        {
                            var label = new TextBlock {Text = "Pulse train", IsHitTestVisible = false, Foreground = new SolidColorBrush(GreenPalette.Palette.MarkerColor), Height = height, Width = block.Width - 6, TextTrimming = TextTrimming.CharacterEllipsis};
                            effectBar.Children.Add(label);
                            Canvas.SetLeft(label, xPos + 3);
                            Canvas.SetTop(label, 2);
                        }
                        currentlyActive = null;
                        break;
                }
            }
        }

        /// <summary>
        /// Same step style as the output strip, but every block has top and bottom lines and only
        /// SetValue commands are drawn. A left edge marks each change of value text; the first
        /// block always gets one because currentValue starts null.
        /// </summary>
        private void UpdateVariableEffectBar(double fullWidth)
        {
            if (effectBar.ActualHeight == 0) return;

            var ordered = _byTime;
            string currentValue = null;
            void AddGridAndTextBlock(string text, double xPos)
            {
                var thickness = 0;
                if (currentValue != text)
                {
                    thickness = 1;
                }

                var border = new Border
                {
                    Height = effectBar.ActualHeight - 3,
                    Width = Math.Max(0, fullWidth - xPos),
                    BorderThickness = new Thickness(thickness, 1, 0, 1),
                    Background = new SolidColorBrush(GreenPalette.Palette.AlternativeColor),
                    BorderBrush = new SolidColorBrush(ThemeManager.TimeBarLineColor),
                    Margin = new Thickness(0, 2, 0, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };

                effectBar.Children.Add(border);

                var textBlock = new TextBlock
                {
                    Text = text,
                    Margin = new Thickness(3, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                border.Child = textBlock;
                textBlock.Foreground = new SolidColorBrush(GreenPalette.Palette.MarkerColor);
                Canvas.SetLeft(border, xPos);

                currentValue = text;
            }

            for (var i = 0; i < ordered.Length; i++)
            {
                var command = ordered[i];
                var xPos = TimeBarList.SecondsToPixels(command.TriggerTimeSeconds, _scalePixelsPerSecond);
                if (command.CommandInfo.CommandType == CommandType.SetValue)
                {
                    AddGridAndTextBlock(command.ValueAttribute.ToString(), xPos);
                }
            }
        }

        /// <summary>
        /// Each command adds a background from its x to the right edge. Open-channel commands draw
        /// a bottom-aligned level block whose height is the level fraction of the strip height less
        /// 4, so 0.5 on a 30 px strip gives 13 px. Closing draws level 0, which keeps the previous
        /// height but drops the top line. A left edge marks each level change.
        /// </summary>
        private void UpdateAudioInputEffectBar(double fullWidth)
        {
            if (effectBar.ActualHeight == 0) return;

            var ordered = _byTime;

            double? currentLevel = null;
            void AddGridLine(double level, double xPos)
            {
                var thickness = 0.0;
                var line = level > 0 ? 1 : 0;
                var height = level > 0 ? level : currentLevel.GetValueOrDefault();
                if (currentLevel == null || currentLevel.Value != level)
                {
                    thickness = 1;
                }

                var grid = new Grid {Height = effectBar.ActualHeight};
                var border = new Border
                {
                    Height = Math.Max((effectBar.ActualHeight - 4) * height, 0),
                    Width = Math.Max(0, fullWidth - xPos),
                    BorderThickness = new Thickness(thickness, line, 0, 0),
                    BorderBrush = new SolidColorBrush(ThemeManager.TimeBarLineColor),
                    Margin = new Thickness(0, 0, 0, 1),
                    VerticalAlignment = VerticalAlignment.Bottom
                };

                grid.Children.Add(border);
                effectBar.Children.Add(grid);
                Canvas.SetLeft(grid, xPos);
                currentLevel = level;
            }

            currentLevel = null;
            for (var i = 0; i < ordered.Length; i++)
            {
                var command = ordered[i];
                var xPos = TimeBarList.SecondsToPixels(command.TriggerTimeSeconds, _scalePixelsPerSecond);
                var block = new Rectangle {Height = effectBar.ActualHeight, Width = Math.Max(0, fullWidth - xPos)};
                block.Fill = new SolidColorBrush(GreenPalette.Palette.AlternativeColor);
                effectBar.Children.Add(block);
                Canvas.SetLeft(block, xPos);
                switch (command.CommandInfo.CommandType)
                {
                    case CommandType.SimpleAudioOpenChannel:
                        var percentage = command.PercentageAttributeApplicable
                            ? command.PercentageAttribute / 100
                            : 0;
                        AddGridLine(percentage, xPos);
                        break;
                    case CommandType.SimpleAudioCloseChannel:
                        AddGridLine(0, xPos);
                        break;
                }
            }
        }

        /// <summary>
        /// Walks commands in start order. Each command other than audio or video off adds a
        /// background and a block. For a volume fade the block runs from fade start to trigger;
        /// looping media runs to the right edge; other media run the media duration less the start
        /// position. A volume envelope is built from points whose y is height times one minus the
        /// level, so full volume is at the top.
        /// </summary>
        private void UpdateAudioVideoEffectBar(double fullWidth)
        {
            var oldPercentage = 0.0;
            var slide = 0.0;
            var volumePoints = new List<Point>();

            var blockColor = new SolidColorBrush(ThemeManager.TimeBarBlockColor);
            var ordered = _byStart;
            if (ordered.Length == 0) return;
            
            foreach (var command in ordered)
            {
                var xPos = TimeBarList.SecondsToPixels(command.TriggerTimeSeconds, _scalePixelsPerSecond);
                var isVolumeFade = command.CommandInfo.CommandType == CommandType.SetRelativeOutputProp;
                var timedVolumeFade = isVolumeFade && command.PercentageAttributeApplicable && double.IsFinite(command.DurationAttribute) && command.DurationAttribute > 0;
                var fadeStart = TimeBarList.SecondsToPixels(command.CommandPointInTime.TotalSeconds, _scalePixelsPerSecond);
                if (command.CommandInfo.CommandType != CommandType.AudioOff &&
                    command.CommandInfo.CommandType != CommandType.VideoOff)
                {
                    var background = new Rectangle {Height = effectBar.ActualHeight, Width = Math.Max(0, fullWidth - xPos)};
                    background.Fill = new SolidColorBrush(GreenPalette.Palette.AlternativeColor);
                    effectBar.Children.Add(background);
                    Canvas.SetLeft(background, xPos);

                    double width;
                    if (isVolumeFade)
                    {
                        width = xPos - fadeStart;
                    }
                    else if (command.LoopMediaAttribute)
                    {
                        width = fullWidth - xPos;
                    }
                    else
                    {
                        width = TimeBarList.SecondsToPixels(command.MediaDuration.TotalSeconds -
                                                            command.PositionAttribute, _scalePixelsPerSecond);
                    }
                    var block = new Border
                    {
                        Height = effectBar.ActualHeight, Width = Math.Max(1, width), Background = blockColor,
                        BorderBrush = new SolidColorBrush(GreenPalette.Palette.AccentLowColor),
                        BorderThickness = new Thickness(1, 0, 1, 0),
                    };
                    effectBar.Children.Add(block);
                    Canvas.SetLeft(block, isVolumeFade ? fadeStart : xPos);

                    if (command.CommandInfo.CommandType == CommandType.PlayMedia)
                    {
                        var grid = new Grid {Height = effectBar.ActualHeight};
                        var textBlock = new TextBlock
                        {
                            Margin = new Thickness(3, 0, 0, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            Text = command.MediaFileAttribute,
                            Foreground = new SolidColorBrush(GreenPalette.Palette.MarkerColor)
                        };
                        grid.Children.Add(textBlock);
                        effectBar.Children.Add(grid);
                        Canvas.SetLeft(grid, xPos);
                    }
                }

                // A fade slide sets a factor that reduces every later envelope level; 40 makes
                // later levels 60 percent of their value.
                if (command.CommandInfo.CommandType == CommandType.AudioFadeSlide)
                {
                    slide = command.Percentage2Attribute / 100;
                }

                if ((isVolumeFade || command.PercentageAttributeApplicable ||
                     command.CommandInfo.CommandType == CommandType.AudioFadeSlide))
                {
                    var height = effectBar.ActualHeight - 4;
                    // With no envelope yet, a timed fade draws a ramp triangle to its reduced
                    // level, and any other command draws one only when its trigger differs from
                    // its start.
                    if (volumePoints.Count == 0)
                    {
                        if (timedVolumeFade) DrawVolumeTriangle(command, xPos, height, command.PercentageAttribute * (1 - slide));
                        else if (command.TriggerTimeSeconds != command.CommandPointInTime.TotalSeconds)
                            DrawVolumeTriangle(command, xPos, height);
                    }
                    else
                    {
                        // Otherwise a point is inserted at the command's start, interpolated on
                        // the envelope so far, so the line ramps from there to the trigger. With
                        // points (100, 20) and (300, 10), a start at 200 gives 15. When nothing
                        // lies right of the start, the last point's y is used.
                        var startPos = TimeBarList.SecondsToPixels(command.CommandPointInTime.TotalSeconds, _scalePixelsPerSecond);
                        var startsAt = volumePoints.LastOrDefault(point => point.X <= startPos);
                        var endsAt = volumePoints.FirstOrDefault(point => point.X > startPos);
                        var interpolatedValue = endsAt.X > startPos && endsAt.X > startsAt.X
                            ? startsAt.Y + (endsAt.Y - startsAt.Y) * (startPos - startsAt.X) / (endsAt.X - startsAt.X)
                            : volumePoints.Last().Y;
                        AddVolumePoint(new Point(startPos, interpolatedValue), ref volumePoints);
                    }

                    // Untimed volume fades go to 0, commands with an applicable percentage set the
                    // level to it as a fraction, and others keep the previous level.
                    oldPercentage = isVolumeFade && !timedVolumeFade ? 0
                        : command.PercentageAttributeApplicable ? command.PercentageAttribute / 100
                        : oldPercentage;

                    var percentageReducedOrRestored = oldPercentage * (1 - slide);
                    AddVolumePoint(new Point(xPos, height * (1 - percentageReducedOrRestored)), ref volumePoints);

                    // After a volume fade reaches its level, a second point at the same x drops
                    // the envelope to the bottom, and the carried level is reset to 0.
                    if (isVolumeFade)
                    {
                        if (percentageReducedOrRestored != 0)
                        {
                            AddVolumePoint(new Point(xPos, height), ref volumePoints);
                        }
                      
                        oldPercentage = 0;
                    }
                }
            }

            // A final point carries the last level to the right edge. Each point gets a dot, and
            // each pair gets a line placed at the earlier point's x, with y values measured from
            // the top of the strip.
            if (volumePoints.Count != 0)
            {
                AddVolumePoint(new Point(fullWidth, volumePoints.Last().Y), ref volumePoints);
                Point? last = null;
                foreach (var point in volumePoints)
                {
                    var volumePoint = new Ellipse {Width = 4, Height = 4};
                    volumePoint.Fill = new SolidColorBrush(ThemeManager.TimeBarLineColor);
                    effectBar.Children.Add(volumePoint);
                    Canvas.SetLeft(volumePoint, point.X - 1);
                    Canvas.SetTop(volumePoint, point.Y);

                    if (last != null)
                    {
                        var line = new Line {X1 = 0, Y1 = last.Value.Y};
                        line.X2 = point.X - last.Value.X;
                        line.Y2 = point.Y;
                        line.Stroke = new SolidColorBrush(ThemeManager.TimeBarLineColor);
                        line.StrokeThickness = 1;
                        effectBar.Children.Add(line);
                        Canvas.SetLeft(line, last.Value.X);
                        Canvas.SetTop(line, 2);
                    }
                    last = point;
                }
            }
        }

        /// <summary>
        /// Builds a thin wedge from a full-height edge at the command's start to a narrow tip at
        /// xPos on the target level. The level is height times (100 minus percent) / 100, so height
        /// 26 at 50 percent gives 13. The fill fades from faint to opaque line colour, left to
        /// right across the shape's bounds.
        /// </summary>
        private void DrawVolumeTriangle(CommandModel model, double xPos, double height, double? endPercentage = null)
        {
            var circumflex = new Polygon();
            var x1 = TimeBarList.SecondsToPixels(model.CommandPointInTime.TotalSeconds, _scalePixelsPerSecond);
            var y1 = (height * (100 - (endPercentage ?? model.PercentageAttribute)) / 100);

            circumflex.Points = new PointCollection
            {
                new Point(x1, 1),
                new Point(x1, height + 3),
                new Point(xPos + 2, y1 + 2.5),
                new Point(xPos + 2, y1 + 1.5)
            };

            circumflex.Fill = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(
                        Color.FromArgb(20, ThemeManager.TimeBarLineColor.R, ThemeManager.TimeBarLineColor.G,
                            ThemeManager.TimeBarLineColor.B), 0),
                    new GradientStop(
                        Color.FromArgb(255, ThemeManager.TimeBarLineColor.R, ThemeManager.TimeBarLineColor.G,
                            ThemeManager.TimeBarLineColor.B), 1)
                }
            };

            circumflex.StrokeThickness = 0;
            effectBar.Children.Add(circumflex);
        }

        /// <summary>
        /// Removes points strictly right of the new x and then appends, so the list stays ordered
        /// by x. A later point at a smaller x cuts the envelope back, while an equal x is kept,
        /// which allows vertical steps.
        /// </summary>
        private static void AddVolumePoint(Point point, ref List<Point> volumePoints)
        {
            foreach (var item in volumePoints.Where(p => p.X > point.X).ToArray())
                volumePoints.Remove(item);
            volumePoints.Add(point);
        }

        /// <summary>
        /// Each command adds a background from its trigger to the right edge and a block starting
        /// at the trigger; Math.Max keeps the block at least 1 px wide.
        /// </summary>
        private void UpdateTaskControl(double fullWidth)
        {
            var blockColor = new SolidColorBrush(ThemeManager.TimeBarBlockColor);
            var ordered = _byStart;

            if (ordered.Length == 0) return;
            foreach (var command in ordered)
            {
                var xPos = TimeBarList.SecondsToPixels(command.TriggerTimeSeconds, _scalePixelsPerSecond);

                var durationSpan = TimeSpan.Zero;
                var background = new Rectangle {Height = effectBar.ActualHeight, Width = Math.Max(0, fullWidth - xPos)};
                background.Fill = new SolidColorBrush(GreenPalette.Palette.AlternativeColor);
                effectBar.Children.Add(background);
                Canvas.SetLeft(background, xPos);
                var durationPx = TimeBarList.SecondsToPixels(durationSpan.TotalSeconds - command.PositionAttribute,
                    _scalePixelsPerSecond);
                var block = new Border
                {
                    Height = effectBar.ActualHeight, Width = Math.Max(1, durationPx),
                    Background = blockColor, 
                    BorderBrush = new SolidColorBrush(GreenPalette.Palette.AccentLowColor),
                    BorderThickness = new Thickness(1, 0, 1, 0),
                };
                effectBar.Children.Add(block);
                Canvas.SetLeft(block, xPos);
            }
        }

        /// <summary>
        /// Each command adds a background and a block to the right edge; Transition commands get
        /// only a 1 px block.
        /// </summary>
        private void UpdateStaticMediaEffectBar(double fullWidth)
        {
            var blockColor = new SolidColorBrush(ThemeManager.TimeBarBlockColor);
            var ordered = _byStart;
            if (ordered.Length == 0) return;

            foreach (var model in ordered)
            {
                var xPos = TimeBarList.SecondsToPixels(model.TriggerTimeSeconds, _scalePixelsPerSecond);

                var background = new Rectangle {Height = effectBar.ActualHeight, Width = Math.Max(0, fullWidth - xPos)};
                background.Fill = new SolidColorBrush(GreenPalette.Palette.AlternativeColor);
                effectBar.Children.Add(background);
                Canvas.SetLeft(background, xPos);

                var width = 0.0;
                if (model.CommandInfo.CommandType != CommandType.Transition)
                {
                    width = fullWidth - xPos;
                }

                var block = new Border
                {
                    Height = effectBar.ActualHeight, Width = Math.Max(1, width),
                    Background = blockColor,
                    BorderBrush = new SolidColorBrush(GreenPalette.Palette.AccentLowColor),
                    BorderThickness = new Thickness(1, 0, 1, 0)
                };
              
                effectBar.Children.Add(block);
                Canvas.SetLeft(block, xPos);

                // Media commands show their file name. Scene commands show the name of the device
                // scene whose id text equals ParamAttribute, or no text if none matches. Other
                // commands show ParamAttribute.
                var textToDisplay = model.CommandInfo.CommandType switch
                {
                    CommandType.PlayMedia or CommandType.ShowImage => model.MediaFileAttribute,
                    CommandType.PlayScene => model.Device?.HueScenes?.FirstOrDefault(sc => sc.Id.ToString() == model.ParamAttribute)?.Name,
                    _ => model.ParamAttribute
                };
                var grid = new Grid {Height = effectBar.ActualHeight};
                var textBlock = new TextBlock
                {
                    Margin = new Thickness(3, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Text = textToDisplay,
                    Foreground = new SolidColorBrush(GreenPalette.Palette.MarkerColor)
                };
                grid.Children.Add(textBlock);
                effectBar.Children.Add(grid);
                Canvas.SetLeft(grid, xPos);
            }
        }

        /// <summary>
        /// Null is ignored. The ancestor TimeBarList is asked to reveal the command first, then
        /// pointers are realized so one exists if the command now falls in range. If none exists,
        /// the selection becomes null and no event is raised.
        /// </summary>
        internal void SelectCommand(CommandModel model)
        {
            if (model == null) return;
            WpfHelper.FindParent<TimeBarList>(this)?.RevealCommand(model);
            RealizePointers();
            var triggerPointer = TriggerPointers.FirstOrDefault(tp => tp.CommandModel == model);
            _selectedPointer = triggerPointer;
            if (triggerPointer != null)
                TriggerPointerSelected?.Invoke(this, new() { TriggerPointer = triggerPointer });
        }

        /// <summary>
        /// The drawing is marked dirty explicitly, and UpdateEffectBar also compares sizes, so a
        /// resize always rebuilds the strip.
        /// </summary>
        private void TimeBar_SizeChanged(object sender, SizeChangedEventArgs e) { _drawingDirty = true; RequestRefresh(); }
    }
}
