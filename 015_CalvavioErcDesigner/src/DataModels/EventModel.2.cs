/*
 * Models one event trigger for the designer: its kind, an optional condition id, a list of
 * conditions and the command sequence to run. Views are told about changes through
 * PropertyChanged. The Title is derived from the kind, plus the condition id for condition events.
 * It is computed in the constructor and again whenever SetConditionId changes the id. Replacing
 * the command sequence also asks the connection service to schedule an effect sequence update.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;

namespace Calvavio.ErcDesigner.DataModels {
	public class EventModel : INotifyPropertyChanged {
		public event PropertyChangedEventHandler? PropertyChanged;

		protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "") {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public ObservableCollection<ConditionModel> Conditions { get { return _conditions; } }


		private readonly ObservableCollection<ConditionModel>	_conditions = [];
        public string?                                   ConditionId { get { return _conditionId; } }
		public EventType                                  EventType { get { return _eventType;   } }


		private EventType _eventType;
        private string?   _conditionId;

		private CommandSequenceModel _commandSequenceModel = new ();
		private string? _title;

		public EventModel(EventType eventType, string? conditionId = null) {
            _eventType   = eventType;
            _conditionId = conditionId;
            UpdateTitle();
        }

		/// <summary>
		/// True only for EventType.None. That kind has no case in UpdateTitle, so such an event
		/// gets the title "Unknown EventType".
		/// </summary>
		public bool IsEmpty { get { return _eventType == EventType.None; } }

		public CommandSequenceModel CommandSequenceModel {
			get {
				return _commandSequenceModel;
			}
			set {
				// This is a reference comparison. Assigning the same instance again neither
				// notifies nor schedules an update.
				if (value != _commandSequenceModel) {
					_commandSequenceModel = value;
					this.NotifyPropertyChanged();
					ConnectionService.Instance.ScheduleEffectSequenceUpdate();
				}
			}
		}

		public string? Title {
			get { return _title; }
			private set {
				if (value != _title) {
					_title = value;
					this.NotifyPropertyChanged();
				}
			}
		}

		/// <summary>
		/// Calls on non-condition events are ignored. The parameter shadows the field, hence
		/// this._conditionId. Passing "A1" sets the title to "On Condition (A1)"; a blank id gives
		/// "On Condition".
		/// </summary>
		internal void SetConditionId(string _conditionId) {
			if (EventType != EventType.Condition) { return; }
			if (this._conditionId == _conditionId) { return; }
			this._conditionId = _conditionId;
			// The property name is given explicitly because the caller name here would be
			// SetConditionId, not ConditionId.
			NotifyPropertyChanged(nameof(ConditionId));
            UpdateTitle();
		}

        private void UpdateTitle() {
            switch (EventType) {
            case EventType.Reset:
                Title = "On Reset";
                break;
            case EventType.Activate:
                Title = "On Activate";
                break;
            case EventType.Complete:
                Title = "On Completed";
                break;
            case EventType.Condition:
                if (string.IsNullOrWhiteSpace(ConditionId)) {
                    Title = "On Condition";
                } else {
                    Title = "On Condition (" + ConditionId + ")";
                }
                break;
            case EventType.Start:
                Title = "On Start";
                break;
            case EventType.Stop:
                Title = "On Stop";
                break;
            default:
                Title = "Unknown EventType";
                break;
            }
        }
	}
}
