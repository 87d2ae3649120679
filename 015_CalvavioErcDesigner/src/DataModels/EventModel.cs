/*
 * Models one event handler: a fixed event type, an optional condition id, a list of conditions
 * with a match mode, and the command sequence to run. The Title shown for the handler is derived
 * from the type, the condition id and the component's type, and is recomputed whenever these
 * change. Replacing the command sequence asks the shared connection service to schedule an effect
 * sequence update.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;

namespace Calvavio.ErcDesigner.DataModels
{
    public class EventModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The collection instance never changes; conditions are added and removed in place, and
        /// the collection raises its own change notifications.
        /// </summary>
        private readonly ObservableCollection<ConditionModel> _conditions = [];
        private CommandSequenceModel _commandSequenceModel = new();
        private ConditionMatch _conditionMatch;
        // Private member for _eventType
        private EventType _eventType;
        private PresentationType _presentationType;
        private string _title;
        private string? _conditionId;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new(propertyName));
        }

        public ObservableCollection<ConditionModel> Conditions
        {
            get { return _conditions; }
        }

        public ConditionMatch ConditionMatch
        {
            get => _conditionMatch;
            set
            {
                if (_conditionMatch == value)
                {
                    return;
                }

                _conditionMatch = value;
                NotifyPropertyChanged(nameof(ConditionMatch));
            }
        }

        public string? ConditionId
        {
            get { return _conditionId; }
        }

        public EventType EventType
        {
            get { return _eventType; }
        }

        public EventModel(EventType eventType, string? conditionId = null)
        {
            _eventType = eventType;
            _conditionId = conditionId;
            // Computing the title here means Title is never left unset after construction.
            UpdateTitle();
        }

        /// <summary>
        /// NoEvent marks a placeholder handler with nothing to react to.
        /// </summary>
        public bool IsEmpty => _eventType == EventType.NoEvent;

        public CommandSequenceModel CommandSequenceModel
        {
            get => _commandSequenceModel;
            set
            {
                // Reference comparison: assigning the same instance neither notifies nor schedules
                // an update.
                if (value != _commandSequenceModel)
                {
                    _commandSequenceModel = value;
                    NotifyPropertyChanged(nameof(CommandSequenceModel));
                    ConnectionService.Instance.ScheduleEffectSequenceUpdate();
                }
            }
        }

        public string Title
        {
            get { return _title; }
            private set
            {
                if (value != _title)
                {
                    _title = value;
                    NotifyPropertyChanged(nameof(Title));
                }
            }
        }

        internal void SetConditionId(string? conditionId)
        {
            // Only Condition events (the Designer's OnCondition) carry an id; for any other type, or an
            // unchanged id, this does nothing.
            if (_eventType is not (EventType.Condition or EventType.OnCondition) || _conditionId == conditionId)
            {
                return;
            }

            _conditionId = conditionId;
            NotifyPropertyChanged(nameof(ConditionId));
            UpdateTitle();
        }

        /// <summary>
        /// The component's type names what a LockOpened/LockClosed event means (a lock's unlock, a
        /// switch's turning on, an operation's run).
        /// </summary>
        internal void SetPresentationType(PresentationType presentationType)
        {
            _presentationType = presentationType;
            UpdateTitle();
        }

        private void UpdateTitle()
        {
            // For example, a Condition event with id "Door" gives "On Condition (Door)", while a
            // blank or whitespace id gives "On Condition".
            Title = EventType switch
            {
                EventType.Deactivated => "On Reset",
                EventType.Activated => "On Activate",
                EventType.Completed => "On Completed",
                EventType.Started => "On Start",
                EventType.Stopped => "On Stop",
                EventType.TaskStarted => "On Activate",
                EventType.TaskEnded => "On Completed",
                EventType.SolutionFocus => "On Solution Focus",
                EventType.TaskCancelled => "On Cancelled",
                EventType.LockOpened when _presentationType == PresentationType.Lock => "On Unlocked",
                EventType.LockClosed when _presentationType == PresentationType.Lock => "On Locked",
                EventType.LockOpened when _presentationType == PresentationType.Switch => "On Turned On",
                EventType.LockClosed when _presentationType == PresentationType.Switch => "On Turned Off",
                EventType.LockOpened when _presentationType == PresentationType.Operation => "On Start",
                EventType.Condition or EventType.OnCondition => string.IsNullOrWhiteSpace(ConditionId) ? "On Condition" : "On Condition (" + ConditionId + ")",
                _ => "Unknown EventType"
            };
        }
    }
}
