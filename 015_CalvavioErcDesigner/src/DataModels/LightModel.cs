/*
 * Models one light of a room for the designer: its start and reset presets, its work-light and
 * demo overrides, each with a swatch brush and value text, and its live status shown as a swatch
 * and text. A single test command serves as the editing buffer. The Use methods load a preset into
 * it, and the Set and Capture methods read it back into settings, so loading and saving always
 * pass through it. Changes to Value, the channel, the live level or the live colour raise notices
 * for both the status swatch and the status text. Edits to the test command go to the connected
 * controller only after they stay unchanged for half a second and differ from what was last sent.
 * Reset and scene tests are sent at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Media;
using Calvavio.ErcBasics.Dtos;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcCoreWebClient;
using Calvavio.ErcDesigner.CoreConnection;
using Calvavio.ErcBasics.Types;
using Calvavio.Logging;

namespace Calvavio.ErcDesigner.DataModels
{
    public class LightModel : ObjectModel
    {
        private LightSettingsModel _resetSettings;
        private LightSettingsModel _startSettings;
        /// <summary>
        /// Set once at construction, this picks which swatch and text rules apply: for example,
        /// dimmers get grey swatches, and Presence and DayLight get none.
        /// </summary>
        private readonly LightType _lightType;
        private bool _monitor;
        private bool _isColorActualValue;
        private double? _lightLevelFraction;
        /// <summary>
        /// Null means no live colour status is known, so the white-mode and DynamicCCT checks below
        /// fail.
        /// </summary>
        private DtoLightColorStatus? _liveLightColor;
        private SolidColorBrush _resetColor;
        private SolidColorBrush _startColor;
        private readonly CommandModel _testCommand;
        /// <summary>
        /// How long, in milliseconds, the test command's settings must stay unchanged before
        /// TryGetPendingTestSettings reports them for sending.
        /// </summary>
        private const int cStableMilliseconds = 500;

        public override ResourceType ResourceType => ResourceType.Light;
        public LightType LightType => _lightType;

        /// <summary>
        /// A light counts as DMX when it is a DMX group or its assigned device is DMX applicable;
        /// with no channel or device it is not.
        /// </summary>
        internal bool IsDmxLight => IsDmxGroup || DeviceChannel?.Device?.DmxApplicable == true;

        internal bool IsDmxDimmer => IsDmxLight && LightType == LightType.Dimmer;

        /// <summary>
        /// For these DMX types the status comes from the level fraction, so the final Value
        /// fallbacks in StatusSwatch and StatusText are skipped for them.
        /// </summary>
        internal bool UsesDmxLevelStatus => IsDmxLight &&
            (LightType == LightType.Dimmer || LightType == LightType.Function || LightType == LightType.DayLight);

        public bool IsFunction => LightType == LightType.Function || LightType == LightType.DayLight;

        /// <summary>
        /// DayLight lights keep no work-light or demo overrides; LoadOverrideValues and
        /// CaptureOverrideValue return early for them.
        /// </summary>
        public bool SupportsOverrideDefaults => LightType != LightType.DayLight;

        /// <summary>
        /// Each preset text falls back to None while that preset is unset.
        /// </summary>
        public string StartValueText => StartSettings?.GetValueText(LightType) ?? "None";

        public string ResetValueText => ResetSettings?.GetValueText(LightType) ?? "None";

        public string WorkValueText => WorkLightSettings?.GetValueText(LightType) ?? "None";

        public string DemoValueText => DemoSettings?.GetValueText(LightType) ?? "None";

        public LightSettingsModel WorkLightSettings { get; private set; }

        public LightSettingsModel DemoSettings { get; private set; }

        public SolidColorBrush WorkLightColor { get; private set; }

        public SolidColorBrush DemoColor { get; private set; }

        public CommandModel TestCommand => _testCommand;

        public virtual bool IsDmxGroup => false;

        public virtual string DeviceSummary => DeviceChannel?.Device?.Id ?? string.Empty;

        public virtual string AssignmentSummary => DeviceChannel?.FullName ?? string.Empty;

        /// <summary>
        /// _testBaseline holds the settings last treated as sent; the next two fields track the
        /// newest snapshot seen and when it last changed, which drives the debounce in
        /// TryGetPendingTestSettings.
        /// </summary>
        private readonly LightSettingsModel _testBaseline = new LightSettingsModel();
        private LightSettingsModel _lastObservedSettings = new LightSettingsModel();
        private DateTime _lastObservedChangeUtc = DateTime.MinValue;

        public LightModel(LightType lightType, IEnumerable<AttributeModel> resetSettings, IEnumerable<AttributeModel> startSettings)
        {
            _lightType = lightType;
            // Both presets start null, and clearing also nulls their swatches; a null attribute
            // list leaves that preset unset.
            ClearResetValue();
            ClearStartValue();

            if (resetSettings != null)
            {
                ResetSettings = new LightSettingsModel();
                ResetSettings.SetAttributes(resetSettings);
            }

            if (startSettings != null)
            {
                StartSettings = new LightSettingsModel();
                StartSettings.SetAttributes(startSettings);
            }

            // The test command must exist before InitColorValues, which reads and writes it to
            // derive the preset swatches.
            _testCommand = new CommandModel(this, CommandType.Send);
            _testCommand.PropertyChanged += TestCommand_PropertyChanged;
            InitColorValues();
        }
        private void TestCommand_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Switching between byte and percent display changes how StatusText formats the level,
            // so the text is refreshed.
            if (e.PropertyName == "UseByteValue")
            {
                NotifyPropertyChanged(nameof(StatusText));
            }
        }

        public override DeviceChannelModel DeviceChannel
        {
            get => base.DeviceChannel;
            set
            {
                if (base.DeviceChannel != value)
                {
                    base.DeviceChannel = value;
                    // A new channel can change the DMX status and so how presets render, so the
                    // preset swatches are rebuilt.
                    InitColorValues();
                    NotifyPropertyChanged(nameof(DeviceSummary));
                    NotifyPropertyChanged(nameof(AssignmentSummary));
                    NotifyPropertyChanged(nameof(StatusSwatch));
                    NotifyPropertyChanged(nameof(StatusText));
                }
            }
        }

        private void InitColorValues()
        {
            // Each preset is loaded into the test command and written straight back, which
            // recomputes its swatch from the command's resulting colour. When a reset preset
            // exists the command is left holding it; otherwise the byte-mode flag read here is put
            // back.
            bool useByteValue = TestCommand.UseByteValue;
            if (StartSettings != null)
            {
                UseStartValue();
                SetStartValue();
            }
            if (ResetSettings != null)
            {
                UseResetValue();
                SetResetValue();
            }
            else
            {
                TestCommand.UseByteValue = useByteValue;
            }
        }

        public override object Value
        {
            get => base.Value;
            set
            {
                // Equal values raise no notifications.
                if (Equals(value, base.Value)) return;
                base.Value = value;
                NotifyPropertyChanged(nameof(StatusSwatch));
                NotifyPropertyChanged(nameof(StatusText));
            }
        }

        internal double? LightLevelFraction
        {
            get => _lightLevelFraction;
            set
            {
                if (_lightLevelFraction == value) return;
                _lightLevelFraction = value;
                NotifyPropertyChanged(nameof(StatusSwatch));
                NotifyPropertyChanged(nameof(StatusText));
            }
        }

        public Brush StatusSwatch
        {
            get
            {
                // Checks run in priority order: functions have no swatch, a DMX dimmer with a
                // known level shows grey, and a live white status with temperature and level shows
                // a white preview. Otherwise a colour Value is shown as is, but only for lights
                // that do not use DMX level status.
                if (IsFunction) return null;

                if (IsDmxDimmer && _lightLevelFraction is { } dimmerLevel) return CreateIntensitySwatch(dimmerLevel);

                if (_liveLightColor is { } status && status.IsWhite && status.TemperatureFraction.HasValue && _lightLevelFraction.HasValue)
                    return new SolidColorBrush(LightSettingsModel.GetDmxWhitePreviewColor(status.TemperatureFraction.Value, _lightLevelFraction.Value));

                // Converts the System.Drawing colour to a WPF colour channel by channel, alpha
                // included.
                if (!UsesDmxLevelStatus && Value is System.Drawing.Color c)
                    return new SolidColorBrush(System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B));

                return null;
            }
        }

        internal DtoLightColorStatus? LiveLightColor
        {
            get => _liveLightColor;
            set
            {
                if (_liveLightColor == value) return;
                _liveLightColor = value;
                NotifyPropertyChanged(nameof(StatusSwatch));
                NotifyPropertyChanged(nameof(StatusText));
            }
        }
        internal static SolidColorBrush CreateIntensitySwatch(double fraction)
        {
            // The fraction is scaled to a percentage before conversion, e.g. 0.5 becomes 50; the
            // same byte goes to red, green and blue, giving a grey whose lightness follows the
            // level.
            var level = (byte)CommandModel.ToLightByteValue(fraction * 100d);
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(level, level, level));
        }

        private SolidColorBrush CreatePresetSwatch(LightSettingsModel settings, System.Windows.Media.Color color)
        {
            if (IsFunction) return null;
            if (LightType == LightType.Dimmer)
            {
                // An explicit byte wins over the intensity fraction, e.g. ByteValue 51 gives 51 /
                // 255 = 0.2.
                var level = settings.ByteValue.HasValue ? settings.ByteValue.Value / 255d : settings.Intensity;
                return CreateIntensitySwatch(level);
            }
            // Non-dimmer types use the colour passed in, which callers take from a command's
            // resulting colour.
            return new SolidColorBrush(color);
        }

        // Human readable status: current level, or the current color/temperature with the level.
        public string StatusText
        {
            get
            {
                // The formatted level is empty while no live level is known, so the white-mode
                // branch can return an empty string.
                string level = _lightLevelFraction is { } fraction
                    ? LightSettingsModel.FormatIntensity(fraction, TestCommand.UseByteValue) : string.Empty;

                if (_liveLightColor is { IsWhite: true } status)
                    return status.TemperatureFraction is { } temperature
                        ? LightSettingsModel.FormatTemperature(temperature, level)
                        : level;
                // Colour is reported as HSV only for hue-capable types, and a DynamicCCT light
                // qualifies only while its live status says it is not in white mode.
                if (Value is System.Drawing.Color color && LightSettingsModel.HasHueSaturation(LightType)
                    && (LightType != LightType.Cct || _liveLightColor is { IsWhite: false }))
                {
                    // The brightness from the colour stands in for the level only when no live
                    // level fraction is known.
                    ColorHelper.ColorToHSV(color, out _, out _, out double brightness);
                    return LightSettingsModel.FormatHsv(color, LightSettingsModel.FormatIntensity(_lightLevelFraction ?? brightness, TestCommand.UseByteValue));
                }
                if (_lightLevelFraction.HasValue) return level;

                // As a last resort, lights that do not use DMX level status show Value as text in
                // the current culture, while a colour Value that failed the HSV checks shows
                // nothing.
                return !UsesDmxLevelStatus && Value is not System.Drawing.Color
                    ? Convert.ToString(Value, System.Globalization.CultureInfo.CurrentCulture)
                    : string.Empty;
            }
        }

        public bool Monitor
        {
            get => _monitor;
            set
            {
                if (value != _monitor)
                {
                    _monitor = value;
                    NotifyPropertyChanged(nameof(Monitor));
                }
            }
        }

        public bool IsColorActualValue
        {
            get => _isColorActualValue;
            set
            {
                if (value != _isColorActualValue)
                {
                    _isColorActualValue = value;
                    NotifyPropertyChanged(nameof(IsColorActualValue));
                }
            }
        }

        public LightSettingsModel ResetSettings
        {
            get => _resetSettings;
            set
            {
                if (value != _resetSettings)
                {
                    _resetSettings = value;
                    NotifyPropertyChanged(nameof(ResetSettings));
                    NotifyPropertyChanged(nameof(ResetValueText));
                }
            }
        }

        public LightSettingsModel StartSettings
        {
            get => _startSettings;
            set
            {
                if (value != _startSettings)
                {
                    _startSettings = value;
                    NotifyPropertyChanged(nameof(StartSettings));
                    NotifyPropertyChanged(nameof(StartValueText));
                }
            }
        }

        public SolidColorBrush ResetColor
        {
            get => _resetColor;
            set
            {
                if (value != _resetColor)
                {
                    _resetColor = value;
                    NotifyPropertyChanged(nameof(ResetColor));
                }
            }
        }

        public SolidColorBrush StartColor
        {
            get => _startColor;
            set
            {
                if (value != _startColor)
                {
                    _startColor = value;
                    NotifyPropertyChanged(nameof(StartColor));
                }
            }
        }

        public void SetStartValue()
        {
            // Creates the preset if it is missing, then copies the test command into it; the
            // command holds percentages while settings hold fractions, e.g. PercentageAttribute 75
            // becomes Intensity 0.75.
            if (StartSettings == null) StartSettings = new LightSettingsModel();

            StartSettings.Color = TestCommand.ColorAttribute;
            StartSettings.Intensity = TestCommand.PercentageAttribute / 100;
            // The byte is kept only in byte mode, so a null ByteValue makes CreatePresetSwatch
            // fall back to the intensity.
            StartSettings.ByteValue = TestCommand.UseByteValue ? TestCommand.ByteValue : null;
            StartSettings.Temperature = TestCommand.TemperatureAttribute / 100;
            StartSettings.RgbCctModeIsColor = TestCommand.RgbCctModeIsColor;
            StartColor = CreatePresetSwatch(StartSettings, TestCommand.ResultingColor);

            NotifyPropertyChanged(nameof(StartValueText));
        }

        public void SetResetValue()
        {
            if (ResetSettings == null) ResetSettings = new LightSettingsModel();

            // Same copy as SetStartValue, but into the reset preset and its swatch.
            ResetSettings.Color = TestCommand.ColorAttribute;
            ResetSettings.Intensity = TestCommand.PercentageAttribute / 100;
            ResetSettings.ByteValue = TestCommand.UseByteValue ? TestCommand.ByteValue : null;
            ResetSettings.Temperature = TestCommand.TemperatureAttribute / 100;
            ResetSettings.RgbCctModeIsColor = TestCommand.RgbCctModeIsColor;
            ResetColor = CreatePresetSwatch(ResetSettings, TestCommand.ResultingColor);

            NotifyPropertyChanged(nameof(ResetValueText));
        }

        public void ClearStartValue()
        {
            // Nulls both the preset and its swatch, so StartValueText reads None.
            StartSettings = null;
            StartColor = null;
        }

        public void ClearResetValue()
        {
            ResetSettings = null;
            ResetColor = null;
        }

        public void UseStartValue()
        {
            if (StartSettings != null)
            {
                // This is the inverse of SetStartValue, with fractions scaled back to percentages,
                // e.g. Temperature 0.4 becomes TemperatureAttribute 40. It does nothing when no
                // start preset exists.
                TestCommand.SetColorAttribute(StartSettings.Color);
                TestCommand.RestoreLightValue(StartSettings.ByteValue, StartSettings.Intensity);
                TestCommand.TemperatureAttribute = StartSettings.Temperature * 100;
                TestCommand.RgbCctModeIsColor = StartSettings.RgbCctModeIsColor;
            }
        }

        public void UseResetValue()
        {
            if (ResetSettings != null)
            {
                // Loads the reset preset into the test command the same way;
                // SendResetTestCommandAsync relies on this before it marks the baseline.
                TestCommand.SetColorAttribute(ResetSettings.Color);
                TestCommand.RestoreLightValue(ResetSettings.ByteValue, ResetSettings.Intensity);
                TestCommand.TemperatureAttribute = ResetSettings.Temperature * 100;
                TestCommand.RgbCctModeIsColor = ResetSettings.RgbCctModeIsColor;
            }
        }

        internal void LoadOverrideValues(IEnumerable<AttributeModel> workLight, IEnumerable<AttributeModel> demo)
        {
            // DayLight lights skip both overrides.
            if (!SupportsOverrideDefaults) return;

            LoadOverrideValue(workLight, false);
            LoadOverrideValue(demo, true);
        }

        private void LoadOverrideValue(IEnumerable<AttributeModel> attributes, bool forDemo)
        {
            // A null list leaves the existing override untouched rather than clearing it.
            if (attributes == null) return;

            var settings = new LightSettingsModel();
            settings.SetAttributes(attributes);

            SolidColorBrush color = null;
            if (!IsFunction)
            {
                // A separate command works out the resulting colour, so the test command being
                // edited is not changed.
                var command = new CommandModel(this, CommandType.Send);
                ApplyOverrideSettings(settings, command);
                color = CreatePresetSwatch(settings, command.ResultingColor);
            }

            // Function lights store their settings with a null swatch.
            SetOverrideValue(forDemo, settings, color);
        }

        internal void CaptureOverrideValue(bool forDemo)
        {
            if (!SupportsOverrideDefaults) return;

            // Snapshots whatever the test command currently holds.
            var settings = LightSettingsModel.FromCommand(TestCommand);
            SetOverrideValue(forDemo, settings, CreatePresetSwatch(settings, TestCommand.ResultingColor));
        }

        internal void ClearOverrideValue(bool forDemo)
        {
            // Unlike loading and capturing, clearing is not limited by SupportsOverrideDefaults.
            SetOverrideValue(forDemo, null, null);
        }

        internal void UseOverrideValue(bool forDemo)
        {
            // Loads the chosen override into the test command; an unset override leaves the
            // command as it is.
            var settings = forDemo ? DemoSettings : WorkLightSettings;
            if (settings != null)
            {
                ApplyOverrideSettings(settings, TestCommand);
            }
        }

        private void SetOverrideValue(bool forDemo, LightSettingsModel settings, SolidColorBrush color)
        {
            // The override properties have private setters that raise no notices, so the notices
            // are raised here.
            if (forDemo)
            {
                DemoSettings = settings;
                DemoColor = color;
                NotifyPropertyChanged(nameof(DemoSettings));
                NotifyPropertyChanged(nameof(DemoColor));
                NotifyPropertyChanged(nameof(DemoValueText));
            }
            else
            {
                WorkLightSettings = settings;
                WorkLightColor = color;
                NotifyPropertyChanged(nameof(WorkLightSettings));
                NotifyPropertyChanged(nameof(WorkLightColor));
                NotifyPropertyChanged(nameof(WorkValueText));
            }
        }

        private static void ApplyOverrideSettings(LightSettingsModel settings, CommandModel command)
        {
            command.SetColorAttribute(settings.Color);
            command.RestoreLightValue(settings.ByteValue, settings.Intensity);
            command.TemperatureAttribute = settings.Temperature * 100;
            command.RgbCctModeIsColor = settings.RgbCctModeIsColor;
        }
        internal Task SendResetTestCommandAsync(Func<string, DtoTypedAttribute[], Task> send)
        {
            var reset = ResetSettings;
            // With no reset preset nothing is sent, and a completed task is returned.
            if (reset == null)
                return Task.CompletedTask;

            UseResetValue();
            // The command now holds the reset values; marking them as the baseline keeps the
            // debounced path from sending the same values again.
            BeginTestEditing();
            return send(Id, reset.GetTestCommandAttributes(LightType));
        }


        internal async Task SendSceneTestCommandAsync(CommandModel command)
        {
            var connectionService = ConnectionService.Instance;
            // Sends only when the connection is in configured test mode and the hub reports itself
            // connected; otherwise it returns silently.
            if (connectionService.ConnectionModel.TestMode != TestMode.Configured
                || connectionService.HubConnector is not { IsConnected: true } hub)
                return;

            try
            {
                await SendTestSettingsAsync(hub, LightSettingsModel.FromCommand(command));
            }
            catch (Exception ex)
            {
                // Only the exception message is logged and nothing is rethrown, so callers never
                // see the failure.
                TraceLog.Error("Exception on sending test command. Exception: " + ex.Message);
            }
        }
        internal Task SendTestSettingsAsync(EventHubConnector hub, LightSettingsModel settings)
        {
            // Sends the settings' attributes for this light's type as a Send command addressed by
            // Id.
            return hub.InvokeCommand(Id, CommandType.Send, settings.GetTestCommandAttributes(LightType), false);
        }

        internal void BeginTestEditing()
        {
            // Resets the debounce: the baseline and the last observed state both equal the current
            // command and the change clock restarts, so nothing is pending.
            var settings = LightSettingsModel.FromCommand(TestCommand);
            _testBaseline.CopyFrom(settings);
            _lastObservedSettings.CopyFrom(settings);
            _lastObservedChangeUtc = DateTime.UtcNow;
        }

        internal bool TryGetPendingTestSettings(DateTime now, bool force, out LightSettingsModel settings)
        {
            // settings is always set to the current snapshot, even when false is returned.
            settings = LightSettingsModel.FromCommand(TestCommand);
            // A differing snapshot restarts the stability clock, so continuous editing keeps
            // postponing the send.
            if (!_lastObservedSettings.Equals(settings))
            {
                _lastObservedSettings.CopyFrom(settings);
                _lastObservedChangeUtc = now;
            }

            // Example: after a change seen at t = 0 ms, a poll at 300 ms returns false. A poll at
            // 600 ms with no further change returns true if the values differ from the baseline,
            // and later polls return false because they now match it. force skips both checks.
            if (!force && ((now - _lastObservedChangeUtc).TotalMilliseconds < cStableMilliseconds || _testBaseline.Equals(settings)))
                return false;

            // The baseline advances before the caller sends, so the next poll treats these values
            // as sent even if the send then throws.
            _testBaseline.CopyFrom(settings);
            return true;
        }

        public async Task SendTestCommandOnChangeAsync(bool force = false)
        {
            // Sends only while logic editing is enabled, no test setup is loading and the hub is
            // connected; otherwise the debounce state is not updated at all.
            if (RoomDirector.Instance.LogicEditEnabled
                && !RoomDirector.ConnectionModel.TestSetupLoading
                && ConnectionService.Instance.HubConnector is { ConnectionState: HubConnectionState.Connected } hub)
            {
                try
                {
                    if (TryGetPendingTestSettings(DateTime.UtcNow, force, out LightSettingsModel settings))
                    {
                        await SendTestSettingsAsync(hub, settings);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged with their message and not rethrown.
                    TraceLog.Error("Exception on sending test command. Exception: " + ex.Message);
                }
            }
        }
    }
}
