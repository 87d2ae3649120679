/*
 * Edits room-wide settings: room identity, broker connection, game length, languages and skill
 * levels, team-count prompting, and default hint media and delivery. SetRoom copies values out of
 * a RoomModel's resource and logic configuration into these properties. SaveRoom writes them back,
 * turning minutes and seconds into TimeSpan values and comma-separated text into arrays. Team
 * counts are kept as strings so the view can hold partial input; TeamCountRangeError checks them,
 * and two helpers fill or repair them. A change inside the nested run settings surfaces as a
 * single DesignerRunSettings change.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Calvavio.ErcDesigner.ViewModels
{
    public class RoomSettingsViewModel : INotifyPropertyChanged
    {
        public DesignerRunSettingsViewModel DesignerRunSettings { get; }

        private string _roomName;
        private bool _requestTeamCount;
        private bool _requestTeamInfo;
        private bool _forceGameSettings;
        private ProjectType _projectType;
        private string _mqttHost;
        private int _mqttPort;

        private string _videoFileName;
        private string _imageFileName;
        private string _audioFileName;
        private int _hintDurationSeconds;
        private int _hintVolumePercentage;
		private HintDeliveryMode _hintDeliveryMode;
        private int _gameDuration;
        private string _languages;
        private string _skillLevels;

        private readonly LogFileViewModel _logFileViewModel = new LogFileViewModel();
        /// <summary>
        /// An empty string means no count is stored. SaveRoom turns any text that will not parse
        /// into 0.
        /// </summary>
        private string _teamCountMinimum = "";
        private string _teamCountMaximum = "";

        public RoomSettingsViewModel()
        {
            // The nested view model receives this instance. Any property change inside it is
            // forwarded as a change of DesignerRunSettings, so bindings to the whole object
            // refresh.
            DesignerRunSettings = new DesignerRunSettingsViewModel(this);
            DesignerRunSettings.PropertyChanged += (_, _) => NotifyPropertyChanged(nameof(DesignerRunSettings));
        }

        public string TeamCountMinimum
        {
            get => _teamCountMinimum;
            set
            {
                if (_teamCountMinimum == value)
                    return;
                _teamCountMinimum = value;
                NotifyPropertyChanged(nameof(TeamCountMinimum));
                NotifyPropertyChanged(nameof(TeamCountRangeError));
            }
        }

        public string TeamCountMaximum
        {
            get => _teamCountMaximum;
            set
            {
                if (_teamCountMaximum == value)
                    return;
                _teamCountMaximum = value;
                NotifyPropertyChanged(nameof(TeamCountMaximum));
                NotifyPropertyChanged(nameof(TeamCountRangeError));
            }
        }

        /// <summary>
        /// An empty result means valid. Examples: with RequestTeamCount off, any text passes; "2"
        /// and "8" pass; "0" and "5" fail because the minimum must be positive; "6" and "4" fail
        /// because the maximum is below the minimum; an empty minimum fails because it does not
        /// parse.
        /// </summary>
        public string TeamCountRangeError
        {
            get
            {
                if (!RequestTeamCount)
                    return "";

                return int.TryParse(TeamCountMinimum, out var minimum)
                    && minimum > 0
                    && int.TryParse(TeamCountMaximum, out var maximum)
                    && maximum >= minimum
                    ? ""
                    : "Enter both minimum and maximum player counts. Minimum must be at least 1 and maximum must be at least minimum.";
            }
        }

        public bool RequestTeamCount
        {
            get => _requestTeamCount;
            set
            {
                if (_requestTeamCount == value)
                    return;

                _requestTeamCount = value;
                // Turning the request on fills missing or non-positive counts before
                // RequestTeamCount is announced. The count setters already announce
                // TeamCountRangeError while they fill.
                if (value)
                    InitializeTeamCountRange();

                NotifyPropertyChanged(nameof(RequestTeamCount));
                NotifyPropertyChanged(nameof(TeamCountRangeError));
            }
        }

        /// <summary>
        /// Keeps existing positive values, uses 2 and 8 for anything else, and raises the maximum
        /// to at least the minimum. Examples: min "5" and max "" give 5 and 8; min "9" and max "3"
        /// give 9 and 9; min "abc" becomes 2.
        /// </summary>
        private void InitializeTeamCountRange()
        {
            var minimum = int.TryParse(TeamCountMinimum, out var existingMinimum) && existingMinimum > 0
                ? existingMinimum
                : 2;
            var maximum = int.TryParse(TeamCountMaximum, out var existingMaximum) && existingMaximum > 0
                ? existingMaximum
                : 8;

            TeamCountMinimum = minimum.ToString();
            TeamCountMaximum = Math.Max(minimum, maximum).ToString();
        }

        /// <summary>
        /// Repairs the pair after an edit. Each parsed value is clamped to at least 1, and
        /// unparsable text defaults to 2 or 8. The side that was not edited wins: editing the
        /// minimum to 10 with a maximum of 6 pulls the minimum down to 6, while editing the maximum
        /// to 3 with a minimum of 5 pushes the maximum up to 5. An entry of -4 becomes 1.
        /// </summary>
        public void NormalizeTeamCountRange(bool minimumEdited)
        {
            var minimum = int.TryParse(TeamCountMinimum, out var parsedMinimum)
                ? Math.Max(1, parsedMinimum)
                : 2;
            var maximum = int.TryParse(TeamCountMaximum, out var parsedMaximum)
                ? Math.Max(1, parsedMaximum)
                : 8;

            if (minimumEdited)
                minimum = Math.Min(minimum, maximum);
            else
                maximum = Math.Max(minimum, maximum);

            TeamCountMinimum = minimum.ToString();
            TeamCountMaximum = maximum.ToString();
        }

        public bool RequestTeamInfo
        {
            get => _requestTeamInfo;
            set
            {
                if (_requestTeamInfo == value)
                    return;
                _requestTeamInfo = value;
                NotifyPropertyChanged(nameof(RequestTeamInfo));
            }
        }

        public bool ForceGameSettings
        {
            get => _forceGameSettings;
            set
            {
                if (_forceGameSettings == value)
                    return;
                _forceGameSettings = value;
                NotifyPropertyChanged(nameof(ForceGameSettings));
            }
        }

        /// <summary>
        /// The three boolean properties below are views of this one mode, so each change announces
        /// all of them and the bindings stay in step.
        /// </summary>
        public HintDeliveryMode HintDeliveryMode
        {
            get => _hintDeliveryMode;
            set
            {
                if (_hintDeliveryMode == value)
                    return;
                _hintDeliveryMode = value;
                NotifyPropertyChanged(nameof(HintDeliveryMode));
                NotifyPropertyChanged(nameof(HintImmediately));
                NotifyPropertyChanged(nameof(HintAfterVideo));
                NotifyPropertyChanged(nameof(HintAfterAudio));
            }
        }

        /// <summary>
        /// Setting this to false does nothing. The mode changes only when one of the three is set
        /// to true; the same holds for the two properties below.
        /// </summary>
        public bool HintImmediately
        {
            get => HintDeliveryMode == HintDeliveryMode.Immediate;
            set
            {
                if (value) HintDeliveryMode = HintDeliveryMode.Immediate;
            }
        }

        public bool HintAfterVideo
        {
            get => HintDeliveryMode == HintDeliveryMode.AfterVideo;
            set
            {
                if (value) HintDeliveryMode = HintDeliveryMode.AfterVideo;
            }
        }

        public bool HintAfterAudio
        {
            get => HintDeliveryMode == HintDeliveryMode.AfterAudio;
            set
            {
                if (value) HintDeliveryMode = HintDeliveryMode.AfterAudio;
            }
        }

        /// <summary>
        /// These static properties read from shared singleton instances on every access. They give
        /// the settings view the media directories and profile models to bind to.
        /// </summary>
        public static DirectoryHandler VideoDirectory => MediaManager.Instance.VideoDirectory;

        public static DirectoryHandler AudioDirectory => MediaManager.Instance.AudioDirectory;

        public static DirectoryHandler ImageDirectory => MediaManager.Instance.ImageDirectory;

        public static DirectoryHandler LightEffectDirectory => MediaManager.Instance.LightEffectDirectory;

        public static DmxPersonalityViewModel DmxPersonalityViewModel => RoomDirector.Instance.DmxPersonalityViewModel;

        public static ModbusProfileViewModel ModbusProfileViewModel => RoomDirector.Instance.ModbusProfileViewModel;

        public static ResourceType ResourceType => ResourceType.Settings;

        public LogFileViewModel LogFileViewModel => _logFileViewModel;

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string VideoFileName
        {
            get => _videoFileName;
            set
            {
                if (value != _videoFileName)
                {
                    _videoFileName = value;
                    NotifyPropertyChanged(nameof(VideoFileName));
                }
            }
        }

        public string ImageFileName
        {
            get => _imageFileName;
            set
            {
                if (value != _imageFileName)
                {
                    _imageFileName = value;
                    NotifyPropertyChanged(nameof(ImageFileName));
                }
            }
        }

        public string AudioFileName
        {
            get => _audioFileName;
            set
            {
                if (value != _audioFileName)
                {
                    _audioFileName = value;
                    NotifyPropertyChanged(nameof(AudioFileName));
                }
            }
        }

        public int HintDurationSeconds
        {
            get => _hintDurationSeconds;
            set
            {
                if (value != _hintDurationSeconds)
                {
                    _hintDurationSeconds = value;
                    NotifyPropertyChanged(nameof(HintDurationSeconds));
                }
            }
        }

        public int HintVolumePercentage
        {
            get => _hintVolumePercentage;
            set
            {
                if (value != _hintVolumePercentage)
                {
                    _hintVolumePercentage = value;
                    NotifyPropertyChanged(nameof(HintVolumePercentage));
                }
            }
        }

        public int GameDuration
        {
            get => _gameDuration;
            set
            {
                if (_gameDuration == value)
                    return;
                _gameDuration = value;
                NotifyPropertyChanged(nameof(GameDuration));
            }
        }

        public string Languages
        {
            get => _languages;
            set
            {
                if (_languages == value)
                    return;
                // Normalizes the list: "en,  de,,fr " is stored as "en, de, fr". The equality
                // check uses the raw input, so the stored text may differ from the value just set.
                _languages = string.Join(", ", value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
                NotifyPropertyChanged(nameof(Languages));
            }
        }

        public string SkillLevels
        {
            get => _skillLevels;
            set
            {
                if (_skillLevels == value)
                    return;
                // Same normalization as Languages, except that null is treated as empty text.
                _skillLevels = string.Join(", ", (value ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
                NotifyPropertyChanged(nameof(SkillLevels));
            }
        }

		public string RoomName
        {
            get => _roomName;
            set
            {
                if (_roomName != value)
                {
                    _roomName = value;
                    NotifyPropertyChanged(nameof(RoomName));
                }
            }
        }

        public ProjectType ProjectType
        {
            get => _projectType;
            set
            {
                if (_projectType != value)
                {
                    _projectType = value;
                    NotifyPropertyChanged(nameof(ProjectType));
                }
            }
        }

        public string MqttHost
        {
            get => _mqttHost;
            set
            {
                if (_mqttHost != value)
                {
                    _mqttHost = value;
                    NotifyPropertyChanged(nameof(MqttHost));
                }
            }
        }

        public int MqttPort
        {
            get => _mqttPort;
            set
            {
                if (_mqttPort != value)
                {
                    _mqttPort = value;
                    NotifyPropertyChanged(nameof(MqttPort));
                }
            }
        }

        /// <summary>
        /// Each setter fires its notification as its value is copied. Team counts of zero or less
        /// load as empty text. The team-count flag is set after the counts.
        /// InitializeTeamCountRange is also called here because the setter only fills the range
        /// when the flag actually changes; a flag that was already true would skip it.
        /// </summary>
        public void SetRoom(RoomModel room)
        {
            var resources = room.ResourceConfiguration;
            RoomName = resources.RoomName;
            ProjectType = resources.ProjectType;
            MqttHost = resources.Mqtt.MqttHostName;
            MqttPort = resources.Mqtt.MqttPort;

            var config = room.LogicConfiguration;
            // Fractional minutes are cut off, so 90.5 minutes loads as 90.
            GameDuration = (int)config.GameDuration.TotalMinutes;
            Languages = string.Join(", ", config.Languages);
            SkillLevels = string.Join(", ", config.SkillLevels ?? Array.Empty<string>());
            TeamCountMinimum = config.TeamCountMinimum > 0 ? config.TeamCountMinimum.ToString() : "";
            TeamCountMaximum = config.TeamCountMaximum > 0 ? config.TeamCountMaximum.ToString() : "";
            RequestTeamCount = config.RequestTeamCount;
            if (RequestTeamCount)
                InitializeTeamCountRange();

            RequestTeamInfo = config.RequestTeamInfo;
            ForceGameSettings = config.ForceGameSettings;
            DesignerRunSettings.Load(config.DesignerRunSettings);

            VideoFileName = config.DefaultHintVideoFile;
            ImageFileName = config.DefaultHintImageFile;
            AudioFileName = config.DefaultHintAudioFile;
            HintDeliveryMode = config.HintDeliveryMode;
            // Fractional seconds are cut off the same way, so 7.9 seconds loads as 7.
            HintDurationSeconds = (int)config.HintDuration.TotalSeconds;
            HintVolumePercentage = config.HintVolumePercentage;
        }

        public void CloseRoom()
        {
        }

        /// <summary>
        /// Writes the room name to both the room and its resource configuration. Null Languages or
        /// SkillLevels text saves as an empty array. Team counts that fail to parse are stored as
        /// 0, and SetRoom reads 0 back as empty text.
        /// </summary>
        public void SaveRoom(RoomModel room)
        {
            var resources = room.ResourceConfiguration;
            room.RoomName = RoomName;
            resources.RoomName = RoomName;
            resources.ProjectType = ProjectType;
            resources.Mqtt.MqttHostName = MqttHost;
            resources.Mqtt.MqttPort = MqttPort;

            var config = room.LogicConfiguration;
            config.GameDuration = TimeSpan.FromMinutes(GameDuration);
            config.Languages = Languages?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
            config.SkillLevels = SkillLevels?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
            config.RequestTeamCount = RequestTeamCount;
            config.TeamCountMinimum = int.TryParse(TeamCountMinimum, out var minimum) ? minimum : 0;
            config.TeamCountMaximum = int.TryParse(TeamCountMaximum, out var maximum) ? maximum : 0;
            config.RequestTeamInfo = RequestTeamInfo;
            config.ForceGameSettings = ForceGameSettings;
            config.DesignerRunSettings = DesignerRunSettings.Save();

            config.DefaultHintVideoFile = VideoFileName;
            config.DefaultHintImageFile = ImageFileName;
            config.DefaultHintAudioFile = AudioFileName;
            config.HintDeliveryMode = HintDeliveryMode;
            config.HintDuration = TimeSpan.FromSeconds(HintDurationSeconds);
            config.HintVolumePercentage = HintVolumePercentage;
        }

    }
}
