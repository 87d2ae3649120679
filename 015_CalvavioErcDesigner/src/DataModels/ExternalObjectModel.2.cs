/*
 * Models an external device object. Its smart-object type, fixed at construction, chooses a test
 * command and the flags and labels a view can show for start, pause and stop. SendStartAsync and
 * SendStopAsync turn the type into a hub command through ConnectionService. Start parameters are
 * read from the test command's attributes. Setting Value to a non-empty string marks the device as
 * connected.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;

namespace Calvavio.ErcDesigner.DataModels {
	public class ExternalObjectModel : ObjectModel {
        public override ResourceType           ResourceType { get { return ResourceType.ExternalObject; } }
		public SmartObjectType                  ObjectType { get { return _objectType; } }

        public CommandModel                     TestCommand { get { return _testCommand; } }

	    /// <summary>
	    /// Only click counters report interaction state.
	    /// </summary>
	    public override bool              HasInteractionState { get { return ObjectType == SmartObjectType.ClickCounter; } }
        public           DeviceConnectionState ConnectionState {
			get { return _connectionState; }
			set {
				if (value != _connectionState) {
					_connectionState = value;
					NotifyPropertyChanged();
				}
			}
		}

		public string? StartName {
			get { return _startName; }
			set {
				if (value != _startName) {
					_startName = value;
					NotifyPropertyChanged();
				}
			}
		}
		public string? PauseName {
			get { return _pauseName; }
			set {
				if (value != _pauseName) {
					_pauseName = value;
					NotifyPropertyChanged();
				}
			}
		}

		public string? StopName {
			get { return _stopName; }
			set {
				if (value != _stopName) {
					_stopName = value;
					NotifyPropertyChanged();
				}
			}
		}

		public bool IsPausable {
			get {
				return _isPausable;
			}
			set {
				if (value != _isPausable) {
					_isPausable = value;
					NotifyPropertyChanged();
				}
			}
		}

		public bool IsStoppable {
			get {
				return _isStoppable;
			}
			set {
				if (value != _isStoppable) {
					_isStoppable = value;
					NotifyPropertyChanged();
				}
			}
		}

        /// <summary>
        /// The base setter runs first. After that, only a non-empty string sets ConnectionState to
        /// Connected. Null, empty or non-string values leave the state as it was, so this setter
        /// never moves it back to another state.
        /// </summary>
        public override object? Value {
            get {
                return base.Value;
            }
            set {
                base.Value = value;
                // Asuming no new text will be received after a reset.
                if(value is string) {
					if (!string.IsNullOrEmpty(value as string)) {
						ConnectionState = DeviceConnectionState.Connected;
					}
				}
            }
        }

		private readonly SmartObjectType _objectType;
		private readonly CommandModel _testCommand;

        private DeviceConnectionState _connectionState;
		private string? _startName;
		private string? _pauseName;
		private string? _stopName;
		private bool _isPausable;
		private bool _isStoppable;

		/// <summary>
		/// The test command is chosen from the type. Video players share the audio play command
		/// type with audio players, and the hint, QR code and legacy hint viewers share the hint
		/// open command. A text display starts with example text, so a test start has something to
		/// show.
		/// </summary>
		public ExternalObjectModel(SmartObjectType objectType) {
			_objectType = objectType;
			switch (objectType) {
			case SmartObjectType.SimpleAudioPlayer:
				_testCommand = new CommandModel(this, CommandType.ExternalObjectAudioPlay);
				break;
			case SmartObjectType.VideoPlayer:
				_testCommand = new CommandModel(this, CommandType.ExternalObjectAudioPlay);
				break;
			case SmartObjectType.ImageViewer:
                _testCommand = new CommandModel(this, CommandType.ExternalObjectImageOpen);
				break;
				case SmartObjectType.HintViewer:
				case SmartObjectType.QrCodeViewer:
				#pragma warning disable 0618
				case SmartObjectType.LegacyHint:
				#pragma warning restore 0618
                _testCommand = new CommandModel(this, CommandType.ExternalObjectHintOpen);
				break;
			case SmartObjectType.TextDisplay:
                _testCommand = new CommandModel(this, CommandType.ExternalObjectTextDisplayOpen) { ParamAttribute = "This is an example text"};
				break;
            case SmartObjectType.ClickCounter:
                _testCommand = new CommandModel(this, CommandType.ExternalObjectClickCounterOpen);
				break;
			}
			// This runs after _objectType is set, because it switches on ObjectType.
			SetApplicableProperties();
		}

		/// <summary>
		/// The pause and stop flags are first reset to false and the pause label to "Pause". Types
		/// without a case keep those values. StartName and StopName are assigned only inside the
		/// cases, so a click counter keeps its earlier StopName and gets only stoppable plus
		/// "Execute".
		/// </summary>
		public void SetApplicableProperties() {
			IsPausable = false;
			IsStoppable = false;
			PauseName = "Pause";
			switch (ObjectType) {
			case SmartObjectType.SimpleAudioPlayer:
				IsPausable = true;
				IsStoppable = true;
				StartName = "Play";
				StopName = "Stop";
				break;
			case SmartObjectType.VideoPlayer:
				IsPausable = true;
				IsStoppable = true;
				StartName = "Play";
				StopName = "Stop";
				break;
			case SmartObjectType.ImageViewer:
				IsStoppable = true;
				StartName = "Show";
				StopName = "Hide";
				break;
				case SmartObjectType.HintViewer:
				case SmartObjectType.QrCodeViewer:
				#pragma warning disable 0618
				case SmartObjectType.LegacyHint:
				#pragma warning restore 0618
				IsStoppable = true;
				StartName = "Show";
				StopName = "Hide";
				break;
			case SmartObjectType.TextDisplay:
				IsStoppable = true;
				StartName = "Show";
				StopName = "Hide";
				break;
			case SmartObjectType.ClickCounter:
				IsStoppable = true;
				StartName = "Execute";
				break;
			}
		}

		/// <summary>
		/// The parameters depend on the type. Audio and video send the media file and a volume. An
		/// image viewer sends only the media file. A text display or click counter sends the test
		/// text as "Text". The hint and QR viewers send an empty array. The command type is always
		/// the test command's own.
		/// </summary>
		public async Task SendStartAsync() {
            var commandParams = new List<DtoTypedAttribute>();
			switch (ObjectType) {
			case SmartObjectType.SimpleAudioPlayer:
			case SmartObjectType.VideoPlayer:
                commandParams.Add(DtoTypedAttribute.FromValue("MediaFile", _testCommand.MediaFileAttribute));
                // The percentage becomes a fraction, so a PercentageAttribute of 80 is sent as
                // 0.8.
                commandParams.Add(DtoTypedAttribute.FromValue("Volume", _testCommand.PercentageAttribute / 100.0));
                break;
			case SmartObjectType.ImageViewer:
                commandParams.Add(DtoTypedAttribute.FromValue("MediaFile", _testCommand.MediaFileAttribute));
                break;
			case SmartObjectType.TextDisplay:
            case SmartObjectType.ClickCounter:
                commandParams.Add(DtoTypedAttribute.FromValue("Text", _testCommand.ParamAttribute));
                break;
			}
            await ConnectionService.Instance.HubConnector.InvokeCommand(this.Id, _testCommand.CommandInfo.CommandType, [.. commandParams]);
		}

        /// <summary>
        /// Audio and video map to the audio stop command, and every other listed type maps to the
        /// image hide command. A type outside the switch sends CommandType.None. No parameters are
        /// passed.
        /// </summary>
        public async Task SendStopAsync() {
            var commandType = CommandType.None;
			switch (ObjectType) {
			case SmartObjectType.SimpleAudioPlayer:
			case SmartObjectType.VideoPlayer:
				commandType = CommandType.ExternalObjectAudioStop;
				break;
			case SmartObjectType.ImageViewer:
			case SmartObjectType.TextDisplay:
			case SmartObjectType.HintViewer:
			case SmartObjectType.QrCodeViewer:
			case SmartObjectType.ClickCounter:
			#pragma warning disable 0618
			case SmartObjectType.LegacyHint:
			#pragma warning restore 0618
				commandType = CommandType.ExternalObjectImageHide;
				break;
			}
            await ConnectionService.Instance.HubConnector.InvokeCommand(this.Id, commandType, null);
        }
	}
}
