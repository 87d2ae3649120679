/*
 * Turns the bound logic component into a list of flow steps for the flowSteps items control, and
 * sends clicks on those steps to dialogs and to the view model's editors. Setting Component moves
 * weak subscriptions to its Events collection and IsVirtual property from the old model to the new
 * one, then rebuilds the steps. Later changes to either of those, and toggles of ShowReactions,
 * rebuild them again. RefreshSteps builds one of two lists: a fixed entry, condition, wait and
 * effects sequence chosen by presentation type, or, when ShowReactions is set, a pair of steps for
 * each OnCondition event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.EditorDialogs;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;
using PresentationType = Calvavio.ErcBasics.Types.PresentationType;

namespace Calvavio.ErcDesigner.UserControls
{
    public partial class LogicFlowView : UserControl
    {
        /// <summary>
        /// The change callback hands both the old and the new value to ChangeComponent, so the
        /// subscriptions follow whichever model is bound.
        /// </summary>
        public static readonly DependencyProperty ComponentProperty = DependencyProperty.Register(nameof(Component),
                                                                                            typeof(LogicComponentModel),
                                                                                            typeof(LogicFlowView),
                                                                                            new PropertyMetadata(null, (sender, args) =>
                                                                                                                       ((LogicFlowView)sender).ChangeComponent((LogicComponentModel)args.OldValue, (LogicComponentModel)args.NewValue)));

        /// <summary>
        /// The flowSteps null check skips the rebuild while the named element does not exist yet,
        /// such as when the property is set before InitializeComponent has run.
        /// </summary>
        public static readonly DependencyProperty ShowReactionsProperty = DependencyProperty.Register(nameof(ShowReactions),
                                                                                                 typeof(bool),
                                                                                                 typeof(LogicFlowView),
                                                                                                 new PropertyMetadata(false, (sender, _) =>
                                                                                                                              {
                                                                                                                                  var view = (LogicFlowView)sender;
                                                                                                                                  if (view.flowSteps != null)
                                                                                                                                      view.RefreshSteps();
                                                                                                                              }));

        public LogicComponentModel Component
        {
            get => (LogicComponentModel)GetValue(ComponentProperty);
            set => SetValue(ComponentProperty, value);
        }

        public bool ShowReactions
        {
            get => (bool)GetValue(ShowReactionsProperty);
            set => SetValue(ShowReactionsProperty, value);
        }

        public LogicFlowView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// In reaction mode this focuses the ReactionCondition step of the given event, falling
        /// back to the first step; otherwise it ignores effectEvent and focuses the first Condition
        /// step. If no step or container is found, the control itself takes focus instead.
        /// </summary>
        internal void FocusStep(EventModel effectEvent)
        {
            if (!IsVisible)
                return;

            // Forces a layout pass so that containers for a freshly assigned ItemsSource exist
            // before ContainerFromItem is asked for them.
            UpdateLayout();
            var steps = flowSteps.Items.OfType<FlowStep>();
            var step = ShowReactions ? steps.FirstOrDefault(item => item.Kind == FlowStepKind.ReactionCondition && item.Event == effectEvent) ?? steps.FirstOrDefault() : steps.FirstOrDefault(item => item.Kind == FlowStepKind.Condition);
            if (step != null && flowSteps.ItemContainerGenerator.ContainerFromItem(step) is FrameworkElement container)
            {
                container.BringIntoView();
                // Focus only succeeds on focusable elements, so the container, or the view below,
                // is made focusable first.
                container.Focusable = true;
                container.Focus();
            }
            else
            {
                Focusable = true;
                Focus();
            }
        }

        /// <summary>
        /// Weak event managers keep the model from holding the view alive. Handlers are removed
        /// from the old model first, so the view no longer rebuilds on its changes. The refresh
        /// runs even when current is null, and in that case it clears the list.
        /// </summary>
        void ChangeComponent(LogicComponentModel previous, LogicComponentModel current)
        {
            if (previous != null)
            {
                System.Collections.Specialized.CollectionChangedEventManager.RemoveHandler(previous.Events, EventsChanged);
                System.ComponentModel.PropertyChangedEventManager.RemoveHandler(previous, VirtualModeChanged, nameof(LogicComponentModel.IsVirtual));
            }
            if (current != null)
            {
                System.Collections.Specialized.CollectionChangedEventManager.AddHandler(current.Events, EventsChanged);
                System.ComponentModel.PropertyChangedEventManager.AddHandler(current, VirtualModeChanged, nameof(LogicComponentModel.IsVirtual));
            }
            RefreshSteps();
        }

        void EventsChanged(object sender, EventArgs args) => RefreshSteps();

        void VirtualModeChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args) => RefreshSteps();

        /// <summary>
        /// Acts only when the clicked step carries an event and its component is the same instance
        /// the view model is editing. A step left over from another component therefore opens
        /// nothing. Unlike the other handlers, this one does not check LogicEditEnabled.
        /// </summary>
        void EditEffects_Click(object sender, RoutedEventArgs args)
        {
            if (sender is FrameworkElement source && source.DataContext is FlowStep { Event:{} effectEvent, Component: var component } &&
                DataContext is LogicComponentViewModel model && ReferenceEquals(model.CurrentLogicComponent, component))
                model.OpenEffectSequence(effectEvent);
        }

        void EditSolvedConditions_Click(object sender, RoutedEventArgs args)
        {
            // Only interactive tasks that use neither manual completion nor a custom script get
            // the completion-conditions dialog.
            if (RoomDirector.Instance.LogicEditEnabled && Component is { IsInteractiveTask: true, ManualCompletion: false, UseCustomScript: false } target)
            {
                var dialog = new EditConditionsDialog(target)
                {
                    Owner = Window.GetWindow(this)
                };
                dialog.ShowDialog();
            }
        }

        void EditScript_Click(object sender, RoutedEventArgs args)
        {
            if (RoomDirector.Instance.LogicEditEnabled && sender is FrameworkElement source && source.DataContext is FlowStep { Component: var component } &&
                DataContext is LogicComponentViewModel model && ReferenceEquals(model.CurrentLogicComponent, component))
                model.OpenScriptEditor();
        }

        /// <summary>
        /// The new OnCondition event is edited first. It is added to Events only if it ends up with
        /// at least one condition, so a reaction left empty is dropped. Adding it raises
        /// EventsChanged, which rebuilds the steps.
        /// </summary>
        void NewReaction_Click(object sender, RoutedEventArgs args)
        {
            if (RoomDirector.Instance.LogicEditEnabled && Component is { PresentationType: PresentationType.GPAC or PresentationType.Puzzle } target)
            {
                var reaction = target.CreateOnConditionEvent();
                EditReactionConditions(reaction);
                if (reaction.Conditions.Count > 0)
                    target.Events.Add(reaction);
            }
        }

        void EditReaction_Click(object sender, RoutedEventArgs args)
        {
            if (!TryGetReaction(sender, out LogicComponentModel component, out EventModel reaction))
                return;

            // A reaction whose conditions were all removed in the dialog is deleted, so every
            // listed reaction keeps at least one condition.
            EditReactionConditions(reaction);
            if (reaction.Conditions.Count == 0)
                RemoveReaction(component, reaction);
        }

        void DeleteReaction_Click(object sender, RoutedEventArgs args)
        {
            if (TryGetReaction(sender, out LogicComponentModel component, out EventModel reaction) &&
                MessageBox.Show(Window.GetWindow(this), "Delete these conditions and their effect sequence?", "Delete conditional effect", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                RemoveReaction(component, reaction);
        }

        /// <summary>
        /// component is always set to Component, even on failure. reaction is null unless the
        /// sender's step belongs to that same component. The result is true only when editing is
        /// enabled, the event is OnCondition and it is still in the component's Events.
        /// </summary>
        bool TryGetReaction(object sender, out LogicComponentModel component, out EventModel reaction)
        {
            component = Component;
            reaction = sender is FrameworkElement source && source.DataContext is FlowStep step && ReferenceEquals(step.Component, component) ? step.Event : null;
            return RoomDirector.Instance.LogicEditEnabled && reaction?.EventType == EventType.OnCondition && component.Events.Contains(reaction);
        }

        static void RemoveReaction(LogicComponentModel component, EventModel reaction)
        {
            // CurrentEvent is cleared before removal so the component never points at an event
            // that is no longer in its list.
            if (ReferenceEquals(component.CurrentEvent, reaction))
                component.CurrentEvent = null;
            component.Events.Remove(reaction);
        }

        void EditReactionConditions(EventModel reaction)
        {
            var dialog = new EditConditionsDialog(reaction)
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Local helpers share the captured component. Step resolves its icon resource as
        /// "LogicFlow" + glyph + "Icon", so "Sequence" becomes "LogicFlowSequenceIcon", and
        /// FindResource throws if that key is missing. When a type is given, the step's event is
        /// the first event of that type, or null if there is none. FlowEntry is an Effect with the
        /// Entry glyph, Above 2 and a leading arrow.
        /// </summary>
        void RefreshSteps()
        {
            var component = Component;
            if (component == null)
            {
                flowSteps.ItemsSource = null;
                return;
            }
            FlowStep Effect(EventType type, string glyph, int above = 0, int below = 0, bool startsWithArrow = false, bool endsWithArrow = false) =>
                Step(LogicPropertiesPresentation.EffectLabel(component.PresentationType, type), glyph, type, above, below, startsWithArrow: startsWithArrow, endsWithArrow: endsWithArrow);
            FlowStep FlowEntry(EventType type, int below, bool endsWithArrow = false) =>
                Effect(type, "Entry", 2, below, startsWithArrow: true, endsWithArrow: endsWithArrow);
            EventModel CurrentEvent(EventType type) =>
                component.Events.FirstOrDefault(item => item.EventType == type);
            FlowStep Step(string title, string glyph, EventType? type = null, int above = 0, int below = 0, FlowStepKind kind = FlowStepKind.Effects, bool startsWithArrow = false, bool endsWithArrow = false) =>
                new(title,
                    (System.Windows.Media.Geometry)FindResource($"LogicFlow{glyph}Icon"),
                    component,
                    type.HasValue ? CurrentEvent(type.Value) : null,
                    kind,
                    above,
                    below,
                    startsWithArrow,
                    endsWithArrow);
            if (ShowReactions)
            {
                var conditionIcon = (System.Windows.Media.Geometry)FindResource("LogicFlowReactionConditionIcon");
                var effectsIcon = (System.Windows.Media.Geometry)FindResource("LogicFlowSequenceIcon");
                // Only GPAC and Puzzle components list reactions; every other type gets an empty
                // array. Each OnCondition event yields a condition step (Below 10) and an effects
                // step (Above 13). Both carry the same event, so clicks on either resolve to it.
                flowSteps.ItemsSource = component.PresentationType is PresentationType.GPAC or PresentationType.Puzzle
                    ? component.Events.Where(item => item.EventType == EventType.OnCondition).SelectMany(item => new[]
                    {
                        new FlowStep(LogicPropertiesPresentation.ConditionalEffectLabel(item), conditionIcon, component, item, FlowStepKind.ReactionCondition, 0, 10, false, false),
                        new FlowStep("THEN do Effects", effectsIcon, component, item, FlowStepKind.Effects, 13, 0, false, false),
                    }).ToArray()
                    : Array.Empty<FlowStep>();
                return;
            }
            var steps = new List<FlowStep>();
            switch (component.PresentationType)
            {
                case PresentationType.GShow:
                case PresentationType.GPAC:
                    // GShow and GPAC share a three-step flow: entry (Above 2, Below 13),
                    // completion condition (1/1) and task sequence (13/13, ending in an arrow).
                    // GPAC then adds a Reset step, whose Event is null when no OnClear event
                    // exists.
                    var shortEvent = component.PresentationType == PresentationType.GPAC;
                    steps.Add(FlowEntry(EventType.OnExecute, 13));
                    steps.Add(Step(LogicPropertiesPresentation.CompletionLabel(component), "Condition", below: 1, above: 1, kind: FlowStepKind.Condition));
                    steps.Add(Effect(EventType.OnTask, "Sequence", 13, 13, endsWithArrow: true));
                    if (shortEvent)
                        steps.Add(Effect(EventType.OnClear, "Reset"));
                    break;
                case PresentationType.Timer:
                    // Timer: the entry step, then a Wait step that ends in an arrow.
                    steps.Add(FlowEntry(EventType.OnExecute, 13));
                    steps.Add(Step("Wait", "Wait", above: 1, below: 11, kind: FlowStepKind.Wait, endsWithArrow: true));
                    break;
                case PresentationType.Avatar:
                    steps.Add(FlowEntry(EventType.OnExecute, 13, endsWithArrow: true));
                    // Unlike GPAC, Avatar adds the Reset step only when an OnClear event exists.
                    if (CurrentEvent(EventType.OnClear) != null)
                        steps.Add(Effect(EventType.OnClear, "Reset"));
                    break;
                case PresentationType.GEvents:
                    steps.Add(Effect(EventType.On, "Sequence"));
                    break;
                case PresentationType.GEnv:
                    // Non-virtual GEnv and GSound components get an empty list. This is why a
                    // change to IsVirtual triggers a rebuild.
                    if (component.IsVirtual)
                    {
                        steps.Add(Effect(EventType.On, "Sequence"));
                        steps.Add(Effect(EventType.Off, "Sequence"));
                    }
                    break;
                case PresentationType.GSound:
                    if (component.IsVirtual)
                    {
                        steps.Add(Effect(EventType.On, "Sequence"));
                        steps.Add(Effect(EventType.Off, "Sequence"));
                    }
                    break;
                default:
                    // The types the Designer creates (Puzzle, Action, Lock, Operation, ...) hold other events than the
                    // cases above name: their completion conditions and one effects step per event they hold.
                    if (component.IsInteractiveTask)
                        steps.Add(Step(LogicPropertiesPresentation.CompletionLabel(component), "Condition", kind: FlowStepKind.Condition));
                    // One effects step for each non-OnCondition event, titled by the event's Title
                    // or its type name. Step looks the event up again by type, so it binds to the
                    // first event of that type.
                    steps.AddRange(component.Events.Where(item => item.EventType != EventType.OnCondition)
                        .Select(item => Step(item.Title ?? item.EventType.ToString(), "Sequence", item.EventType)));
                    break;
            }
            flowSteps.ItemsSource = steps;
        }

        /// <summary>
        /// Kind decides which step FocusStep targets and whether a step offers effects editing.
        /// </summary>
        enum FlowStepKind { Effects, Condition, Wait, ReactionCondition }

        /// <summary>
        /// Above and Below are connector lengths that become negative margins. For example, Above
        /// 13 with StartsWithArrow gives an IncomingMargin of (0, 10, 0, -13), and Below 13 with
        /// EndsWithArrow gives an OutgoingMargin of (0, -13, 0, 10).
        /// </summary>
        sealed record FlowStep(string Title,
                               System.Windows.Media.Geometry Icon,
                               LogicComponentModel Component,
                               EventModel Event,
                               FlowStepKind Kind,
                               int Above,
                               int Below,
                               bool StartsWithArrow,
                               bool EndsWithArrow)
        {
            const int EndPadding = 10;

            /// <summary>
            /// A step with an arrow at either end gets a minimum height of 72 instead of 60.
            /// </summary>
            public int MinimumHeight => StartsWithArrow || EndsWithArrow ? 72 : 60;

            public bool ConnectAbove => Above > 0;

            public bool ConnectBelow => Below > 0;

            /// <summary>
            /// Only Effects steps bound to an existing event can be edited. Condition, Wait and
            /// ReactionCondition steps, and effect steps with no matching event, cannot.
            /// </summary>
            public bool CanEditEffects => Kind == FlowStepKind.Effects && Event != null;

            /// <summary>
            /// For an OnCondition event this reads "Edit effects for" plus its conditional label;
            /// otherwise it reads "Edit" plus the step title.
            /// </summary>
            public string EditEffectsLabel => $"Edit {(Event?.EventType == EventType.OnCondition ? $"effects for {LogicPropertiesPresentation.ConditionalEffectLabel(Event)}" : Title)}";

            public Thickness IncomingMargin => new(0, StartsWithArrow ? EndPadding : 0, 0, -Above);

            public Thickness OutgoingMargin => new(0, -Below, 0, EndsWithArrow ? EndPadding : 0);
        }
    }
}
