/*
 * Represents an external show, media or interaction object and lets the designer test it live. The
 * constructor fixes the object type, folding DmxSceneControllerV4 into DmxSceneController, picks a
 * test command for types that have one, and sets captions and pause/stop flags through
 * SetApplicableProperties. SendStartAsync builds type-specific parameters from the test command
 * and invokes it over the hub connection; SendStopAsync sends the matching stop command. Hue scene
 * controllers also carry four default scene ids, each raising its own change notification.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.CoreConnection;

namespace Calvavio.ErcDesigner.DataModels
{
    public class ExternalObjectModel : ObjectModel
    {
        internal const string DefaultDmxSceneControllerId = "DmxSceneController";

        // Private members for _connectionState, _startName, etc.
        private readonly SmartObjectType _objectType;
        private readonly CommandModel? _testCommand;
        private DeviceConnectionState _connectionState;
        private string _startName;
        private string _pauseName;
        private string _stopName;
        private bool _isPausable;
        private bool _isStoppable;
        private Guid _resetSceneId;
        private Guid _startSceneId;
        private Guid _workSceneId;
        private Guid _demoSceneId;

        public override ResourceType ResourceType => ResourceType.SmartObject;
        public SmartObjectType ObjectType => _objectType;
        /// <summary>
        /// Also true for V4 controllers, since their type is folded on construction.
        /// </summary>
        public bool IsDmxSceneController => ObjectType == SmartObjectType.DmxSceneController;
        public CommandModel? TestCommand => _testCommand;
        /// <summary>
        /// Rendering objects get no test command, so they do not count as testable.
        /// </summary>
        public bool HasMediaTest => TestCommand is not null;
        public bool HasSceneDefaults => ObjectType == SmartObjectType.HueSceneController;

        public Guid ResetSceneId
        {
            get => _resetSceneId;
            set => SetSceneId(ref _resetSceneId, value);
        }

        public Guid StartSceneId
        {
            get => _startSceneId;
            set => SetSceneId(ref _startSceneId, value);
        }

        public Guid WorkSceneId
        {
            get => _workSceneId;
            set => SetSceneId(ref _workSceneId, value);
        }

        public Guid DemoSceneId
        {
            get => _demoSceneId;
            set => SetSceneId(ref _demoSceneId, value);
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so each scene id property
        /// notifies under its own name without passing it.
        /// </summary>
        private void SetSceneId(ref Guid field, Guid value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            if (field == value)
            {
                return;
            }

            field = value;
            NotifyPropertyChanged(propertyName);
        }
        public override bool HasInteractionState => _objectType == SmartObjectType.Interaction;

        // Constructor to initialize basic properties
        public ExternalObjectModel(SmartObjectType objectType)
        {
            _objectType = objectType == SmartObjectType.DmxSceneController
                ? SmartObjectType.DmxSceneController
                : objectType;
            // Switches on the original argument; V4 controllers and unlisted types get no test
            // command, leaving TestCommand null.
            switch (objectType)
            {
                case SmartObjectType.Rtsp:
                    _testCommand = new CommandModel(this, CommandType.StartMedia);
                    break;
                case SmartObjectType.VideoPlayer:
                    _testCommand = new CommandModel(this, CommandType.StartMedia);
                    break;
                case SmartObjectType.Show:
                    _testCommand = new CommandModel(this, CommandType.StartShowLoaded);
                    break;
                case SmartObjectType.Browser:
                    // The sample text is what SendStartAsync later sends as the "Text" parameter.
                    _testCommand = new CommandModel(this, CommandType.StartBrowser)
                    {
                        ParamAttribute = @"This is an example text"
                    };
                    break;
                case SmartObjectType.SmartSkin:
                case SmartObjectType.Overlay:
                    _testCommand = new CommandModel(this, CommandType.StartSmartSkinActive);
                    break;
                case SmartObjectType.Interaction:
                    _testCommand = new CommandModel(this, CommandType.TriggerInteraction);
                    break;
            }
            SetApplicableProperties();
        }

        // Overridden property accessors for basic attributes
        public override object? Value
        {
            get => base.Value;
            set
            {
                base.Value = value;
                // Any non-empty string marks the object Connected; other values leave the state as
                // it was, so nothing here sets it back.
                if (!string.IsNullOrEmpty(value as string))
                {
                    ConnectionState = DeviceConnectionState.Connected;
                }
            }
        }

        // Properties with private field-backed accessors
        public DeviceConnectionState ConnectionState
        {
            get => _connectionState;
            set
            {
                if (value != _connectionState)
                {
                    _connectionState = value;
                    NotifyPropertyChanged(nameof(ConnectionState));
                }
            }
        }

        public string StartName
        {
            get => _startName;
            set
            {
                if (value != _startName)
                {
                    _startName = value;
                    NotifyPropertyChanged(nameof(StartName));
                }
            }
        }

        public string PauseName
        {
            get => _pauseName;
            set
            {
                if (value != _pauseName)
                {
                    _pauseName = value;
                    NotifyPropertyChanged(nameof(PauseName));
                }
            }
        }

        public string StopName
        {
            get => _stopName;
            set
            {
                if (value != _stopName)
                {
                    _stopName = value;
                    NotifyPropertyChanged(nameof(StopName));
                }
            }
        }

        public bool IsPausable
        {
            get => _isPausable;
            set
            {
                if (value != _isPausable)
                {
                    _isPausable = value;
                    NotifyPropertyChanged(nameof(IsPausable));
                }
            }
        }

        public bool IsStoppable
        {
            get => _isStoppable;
            set
            {
                if (value != _isStoppable)
                {
                    _isStoppable = value;
                    NotifyPropertyChanged(nameof(IsStoppable));
                }
            }
        }

        public void SetApplicableProperties()
        {
            // Flags and the pause caption are reset first, so types outside the switch end up
            // neither pausable nor stoppable; start and stop captions are not reset and keep their
            // previous values.
            IsPausable = false;
            IsStoppable = false;
            PauseName = @"Pause";

            switch (ObjectType)
            {
                case SmartObjectType.Rtsp:
                    IsPausable = true;
                    IsStoppable = true;
                    StartName = @"Play";
                    StopName = @"Stop";
                    break;
                case SmartObjectType.VideoPlayer:
                    IsPausable = true;
                    IsStoppable = true;
                    StartName = @"Play";
                    StopName = @"Stop";
                    break;
                case SmartObjectType.Show:
                case SmartObjectType.Browser:
                case SmartObjectType.SmartSkin:
                case SmartObjectType.Rendering:
                case SmartObjectType.Overlay:
                    IsStoppable = true;
                    StartName = @"Show";
                    StopName = @"Hide";
                    break;
                case SmartObjectType.Interaction:
                    IsStoppable = true;
                    StartName = @"Execute";
                    StopName = @"Stop";
                    break;
            }
        }

        // Async methods for sending start and stop commands
        public async Task SendStartAsync()
        {
            // Parameters depend on the type; SmartSkin and Overlay send none.
            var parameters = new List<DtoTypedAttribute>();

            switch (ObjectType)
            {
                case SmartObjectType.Rtsp:
                case SmartObjectType.VideoPlayer:
                    parameters.Add(DtoTypedAttribute.FromValue("MediaFile", _testCommand!.MediaFileAttribute));
                    // The percentage becomes a fraction, e.g. 75 gives a volume of 0.75.
                    parameters.Add(DtoTypedAttribute.FromValue("Volume", _testCommand.PercentageAttribute / 100.0));
                    break;
                case SmartObjectType.Show:
                    parameters.Add(DtoTypedAttribute.FromValue("MediaFile", _testCommand!.MediaFileAttribute));
                    break;
                case SmartObjectType.Browser:
                case SmartObjectType.Interaction:
                    parameters.Add(DtoTypedAttribute.FromValue("Text", _testCommand!.ParamAttribute));
                    break;
            }

            // The object's Id is the target, and the command type comes from the test command
            // chosen in the constructor.
            await ConnectionService.Instance.HubConnector.InvokeCommand(Id, _testCommand!.CommandInfo.CommandType, parameters.ToArray(), false);
        }

        public async Task SendStopAsync()
        {
            // Media-type objects stop with StopMedia, display-type objects with StopShow.
            var commandType = CommandType.Undefined;

            switch (ObjectType)
            {
                case SmartObjectType.Rtsp:
                case SmartObjectType.VideoPlayer:
                    commandType = CommandType.StopMedia;
                    break;
                case SmartObjectType.Show:
                case SmartObjectType.Browser:
                case SmartObjectType.SmartSkin:
                case SmartObjectType.Rendering:
                case SmartObjectType.Overlay:
                case SmartObjectType.Interaction:
                    commandType = CommandType.StopShow;
                    break;
            }

            // Stop commands carry no parameters.
            await ConnectionService.Instance.HubConnector.InvokeCommand(Id, commandType, null, false);
        }

    }
}
