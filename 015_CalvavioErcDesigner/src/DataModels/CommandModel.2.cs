/*
 * Holds one command scheduled at a point in time as a bindable WPF model, keeping every possible
 * setting of any command type in typed fields. SetAttributes reads those fields from a list of
 * named attributes and GetAttributes writes them back, turning fractions into 0–100 percentages
 * and TimeSpans into seconds, and back again. EnableAttributes looks up the target object in
 * RoomDirector and decides which settings apply and which file lists are offered. The constructors
 * call it, and so do changes of object, command type or volume mode. Light settings feed
 * GetResultingColor, which builds a preview colour from a colour or temperature scaled by
 * intensity. Pattern files are measured directly and media durations arrive asynchronously, so
 * GetEndTime can place the end of each command.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasics.LightEffects;
using System.Windows.Media;
using System.ComponentModel;
using ColorConverter = Calvavio.ErcBasicsUi.Converters.ColorConverter;
using ColorHelper = Calvavio.ErcBasics.Helpers.ColorHelper;

namespace Calvavio.ErcDesigner.DataModels
{
    /// <summary>
    /// Setters raise PropertyChanged only when the value really changes. Read-only flags derived
    /// from other values are announced explicitly by the members that change their inputs.
    /// </summary>
    public class CommandModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Built from a fresh Guid in the N format (32 hex digits, no hyphens), so each instance
        /// gets its own group name and radio buttons of separate commands never share a group.
        /// </summary>
        public string RgbCctModeRadioGroupName { get; } = $"rgbCctMode_{Guid.NewGuid():N}";
        public string LightChangeRadioGroupName { get; } = $"lightChange_{Guid.NewGuid():N}";
        private CommandInfoModel _commandInfo;
        /// <summary>
        /// Stays null for a command built around a test object; otherwise it is the id used to find
        /// the target in RoomDirector collections.
        /// </summary>
        private string? _objectId = null;
        /// <summary>
        /// When set, lookups for the light or external object use this instance instead of
        /// searching RoomDirector by id.
        /// </summary>
        private readonly ObjectModel? _testObject;
        /// <summary>
        /// In seconds. For commands where UsesCompletionTime is true, this holds the moment the
        /// fade completes (start plus duration), not the start.
        /// </summary>
        private double _triggerTimeSeconds = 0;
        public bool _isSelected = false;
        private bool _durationFromPrevious;
        private bool _hideDurationFromPrevious;
        private string _attributesOverview;
        private bool _rgbCctModeIsColor = true;
        private System.ComponentModel.ICollectionView _mediaFiles;
        private WeakObservableListSource _mediaSource;
        /// <summary>
        /// Incremented by every UpdateMediaDuration call. A pending duration result is applied only
        /// if this still equals the number it was started with.
        /// </summary>
        private long _mediaDurationVersion;
        private WeakObservableListSource _patternSource;
        private System.ComponentModel.ICollectionView _patternFiles;
        private DeviceModel? _device = null;
        private SmartObjectType? _externalObjectType = null;
        private TimeSpan _mediaDuration = TimeSpan.Zero;
        private bool _isDmxTypeRgb = false;
        private bool _isDmxTypeRgbCct = false;
        private double _colorHueValue = 0;
        private ColorPropChangeModeType _colorPropChangeMode = ColorPropChangeModeType.Both;
        private VolumePropChangeModeType _volumePropChangeMode = VolumePropChangeModeType.Volume;
        private bool _canEnableVolumeChange = true;
        private Color _colorOnlyHue = Colors.Red;
        private double _colorSaturationValue = 100;
        private int _valueAttribute = 0;
        private Color _colorAttribute = Colors.Red;
        private double _positionAttribute = 0;
        private double _durationAttribute = 0;
        private double _durationAttribute2 = 0;
        private bool _useByteValue;
        private int _byteValue;
        private bool _byteValueApplicable;
        /// <summary>
        /// Kept on a 0–100 scale and shared by intensity, proportion and volume, depending on
        /// command type; attributes carry it as a fraction, so 0.3 read becomes 30 here.
        /// </summary>
        private double _percentageAttribute = 100;
        /// <summary>
        /// Separate 0–100 value used only for the ducking level, so it never overwrites the shared
        /// percentage.
        /// </summary>
        private double _percentage2Attribute = 100;
        /// <summary>
        /// 0–100 scale; in GetResultingColor 0 is the warm end of the blend and 100 the cool end.
        /// </summary>
        private double _temperatureAttribute = 50;
        /// <summary>
        /// Kept between 0.5 and 2.0 by both SetAttributes and the property setter.
        /// </summary>
        private double _speedFactorAttribute = 1.0;
        private string? _mediaFileAttribute;
        private string? _patternFileAttribute;
        private string? _patternWarning;
        private TimeSpan _patternDuration;
        private LightEffectFrame? _patternFinalFrame;
        private string? _paramAttribute;
        private bool _loopMediaAttribute;
        private bool _colorAttributeApplicable;
        private bool _percentageAttributeApplicable;
        private bool _temperatureAttributeApplicable;
        private bool _isFunctionLight;

        /// <summary>
        /// Stays true while byte mode is on even if the light has stopped supporting byte values,
        /// so the choice is still shown in that case.
        /// </summary>
        public bool ShowByteValueChoice => ByteValueApplicable || UseByteValue;
        public bool ByteValueApplicable => _byteValueApplicable;
        public int ByteMaximum => 255;
        public bool UsePercentage => !UseByteValue;
        /// <summary>
        /// Patterns always get "Master intensity"; otherwise Function and SmartDevice lights get
        /// "Value" and every other light "Intensity".
        /// </summary>
        public string LightValueLabel => IsPlayPatternCommand ? "Master intensity" : IsFunctionLight ? "Value" : "Intensity";
        public string LightValueRange => UseByteValue ? "(0–255)" : "(0–100%)";

        public bool UseByteValue
        {
            get { return _useByteValue; }
            set
            {
                if (_useByteValue == value) return;

                if (value)
                {
                    // Turning byte mode on is refused for lights where EnableAttributes found no
                    // byte support; turning it off is always allowed.
                    if (!ByteValueApplicable)
                    {
                        throw new InvalidOperationException("This light does not support ByteValue.");
                    }

                    // Converts the current percentage before switching, clamped to 0–100 first:
                    // 50% gives 50/100 × 255 = 127.5, rounded away from zero to 128.
                    _byteValue = (int)Math.Round(Math.Clamp(_percentageAttribute, 0, 100) /
                        100 * ByteMaximum, MidpointRounding.AwayFromZero);
                }
                else
                {
                    // The reverse conversion has no rounding: 128 becomes 128/255 × 100 ≈ 50.2, so
                    // a round trip need not return the exact starting percentage.
                    _percentageAttribute = (double)_byteValue / ByteMaximum * 100;
                }

                _useByteValue = value;

                // PercentageAttribute and ByteValue are announced as well because one of their
                // backing fields was just rewritten.
                NotifyPropertyChanged(nameof(UseByteValue));
                NotifyPropertyChanged(nameof(UsePercentage));
                NotifyPropertyChanged(nameof(LightValueRange));
                NotifyPropertyChanged(nameof(ShowByteValueChoice));
                NotifyPropertyChanged(nameof(ByteValue));
                NotifyPropertyChanged(nameof(PercentageAttribute));
                UpdateResultingColor();
            }
        }

        public int ByteValue
        {
            get { return _byteValue; }
            set
            {
                // Values outside 0–255 throw ArgumentOutOfRangeException and leave the current
                // value unchanged.
                if (value < 0 || value > ByteMaximum)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }

                if (_byteValue == value) return;

                _byteValue = value;
                NotifyPropertyChanged(nameof(ByteValue));
                UpdateResultingColor();
            }
        }

        /// <summary>
        /// Writes the backing fields directly, bypassing the UseByteValue setter, so nothing is
        /// converted between scales and ByteValueApplicable is not checked. A null byteValue
        /// selects percentage mode with ByteValue reset to 0. The intensity is a fraction, so 0.4
        /// becomes 40.
        /// </summary>
        public void RestoreLightValue(int? byteValue, double intensity)
        {
            _useByteValue = byteValue.HasValue;
            _byteValue = byteValue ?? 0;
            _percentageAttribute = intensity * 100;

            NotifyPropertyChanged(nameof(UseByteValue));
            NotifyPropertyChanged(nameof(UsePercentage));
            NotifyPropertyChanged(nameof(LightValueRange));
            NotifyPropertyChanged(nameof(LightValueLabel));
            NotifyPropertyChanged(nameof(ShowByteValueChoice));
            NotifyPropertyChanged(nameof(ByteValue));
            NotifyPropertyChanged(nameof(PercentageAttribute));
            UpdateResultingColor();
        }

        public SmartObjectType? ExternalObjectType =>
            _externalObjectType;

        public bool TestObjectApplicable =>
            _testObject != null;

        /// <summary>
        /// True for the three fade types, and for StopMedia while a volume is set. For these, the
        /// stored trigger time marks the end of the fade, and the duration has to be subtracted to
        /// get the start.
        /// </summary>
        internal bool UsesCompletionTime =>
            _commandInfo.CommandType is
                CommandType.FadeLight or
                CommandType.FadeTowardTargetPercentage or
                CommandType.FadeVolume ||
            (_commandInfo.CommandType == CommandType.StopMedia &&
             _volumePropChangeMode == VolumePropChangeModeType.Volume);

        /// <summary>
        /// The duration for completion-time commands and zero for all others; SetDurationAttribute
        /// adds it and CommandPointInTime subtracts it.
        /// </summary>
        private double TriggerOffset => UsesCompletionTime ? _durationAttribute : 0.0;

        /// <summary>
        /// Example: a FadeLight read at 10 s with a 3 s duration stores 13 s, and this returns 13 −
        /// 3 = 10 s. The result is clamped at zero when the duration exceeds the stored time.
        /// </summary>
        public TimeSpan CommandPointInTime => TimeSpan.FromSeconds(
            Math.Max(0, _triggerTimeSeconds - TriggerOffset));

        /// <summary>
        /// Used with a test object: there is no object id and the trigger time is zero. The type's
        /// defaults are applied before EnableAttributes decides which settings apply.
        /// </summary>
        public CommandModel(
            ObjectModel testObject,
            CommandType commandType)
        {
            _testObject = testObject;
            _objectId = null;
            _commandInfo = CommandInfoHelper.CommandInfoList[commandType];
            ApplyDefaultSettings(commandType);
            EnableAttributes();
            UpdateResultingColor();
        }

        /// <summary>
        /// Creates a fresh command for an object at a given time with the type's default values.
        /// The duration starts at zero, so no trigger offset applies yet.
        /// </summary>
        public CommandModel(
            CommandType commandType,
            string objectId,
            TimeSpan cmdPointInTime)
        {
            _objectId = objectId;
            _commandInfo = CommandInfoHelper.CommandInfoList[commandType];
            _triggerTimeSeconds = cmdPointInTime.TotalSeconds;
            ApplyDefaultSettings(commandType);
            EnableAttributes();
            UpdateResultingColor();
        }

        /// <summary>
        /// Rebuilds a stored command from its attributes. No defaults are applied, so fields
        /// missing from the list keep their field initialisers.
        /// </summary>
        public CommandModel(
            CommandType commandType,
            string objectId,
            TimeSpan cmdPointInTime,
            TimeSpan mediaDuration,
            IEnumerable<AttributeModel> attributes)
        {
            _objectId = objectId;
            _commandInfo = CommandInfoHelper.CommandInfoList[commandType];
            _mediaDuration = mediaDuration;
            // The trigger time and _commandInfo must be set before SetAttributes, because
            // SetDurationAttribute adds the duration to the trigger time whenever TriggerOffset,
            // which reads the command type, is non-zero.
            _triggerTimeSeconds = cmdPointInTime.TotalSeconds;
            SetAttributes(attributes);
            // Runs after the attributes because light applicability depends on ColorPropChangeMode
            // and volume applicability on VolumePropChangeMode, and both are set while reading. It
            // also fills _externalObjectType, which the check below reads.
            EnableAttributes();

            // Media length is probed only when the caller passed none and the target resolved to
            // an external object with a type.
            if (_externalObjectType != null && MediaDuration == TimeSpan.Zero)
            {
                UpdateMediaDuration();
            }

            UpdateResultingColor();
        }

        /// <summary>
        /// Reads only the attributes the current command type uses; absent names leave fields as
        /// they were, and a null list behaves like an empty one. Names must match exactly and
        /// values must hold exactly the expected boxed type, or they count as absent. The exception
        /// is ByteValue, whose errors throw in ReadLightValue.
        /// </summary>
        public void SetAttributes(
            IEnumerable<AttributeModel>? attributes)
        {
            var attributeArray = attributes?.ToArray() ?? Array.Empty<AttributeModel>();

            switch (CommandInfo.CommandType)
            {
                case CommandType.SendCommand:
                    SetParamAttribute(attributeArray, "Param");
                    break;
                case CommandType.SetValue:
                    SetValueAttribute(attributeArray, "Value");
                    break;
                case CommandType.Pulse:
                    SetDurationAttribute(attributeArray);
                    break;
                case CommandType.RepeatingPulse:
                    SetDurationAttribute(attributeArray);
                    SetDuration2Attribute(attributeArray);
                    break;
                case CommandType.SetLightValue:
                    SetLightAttributes(attributeArray);
                    break;
                case CommandType.FadeLight:
                    SetLightAttributes(attributeArray);
                    SetDurationAttribute(attributeArray);
                    break;
                case CommandType.PlayPattern:
                    SetPatternFileAttribute(attributeArray);
                    SetLoopAttribute(attributeArray);
                    ReadLightValue(attributeArray);
                    // SpeedFactor is clamped here too, and pattern details are computed after it
                    // so that PatternDuration already reflects the speed.
                    if (TryGetAttribute<double>(attributeArray, "SpeedFactor", out var speedFactor))
                    {
                        _speedFactorAttribute = Math.Clamp(speedFactor, 0.5, 2.0);
                    }
                    UpdatePatternDetails();
                    break;
                case CommandType.SetPercentageValue:
                    SetPercentageAttribute(attributeArray, "Proportion");
                    break;
                case CommandType.FadeTowardTargetPercentage:
                    SetPercentageAttribute(attributeArray, "Proportion");
                    SetDurationAttribute(attributeArray);
                    break;
                case CommandType.PlayMedia:
                    SetVolumeAttribute(attributeArray);
                    SetMediaFileAttribute(attributeArray);
                    SetPositionAttribute(attributeArray);
                    SetLoopAttribute(attributeArray);
                    break;
                case CommandType.StopMedia:
                    // Volume is read before Duration because the volume mode it sets decides
                    // UsesCompletionTime, and so whether the duration is added to the trigger
                    // time.
                    SetVolumeAttribute(attributeArray);
                    SetDurationAttribute(attributeArray);
                    break;
                case CommandType.FadeVolume:
                    // Uses SetPercentageAttribute directly rather than SetVolumeAttribute, so
                    // VolumePropChangeMode is left unchanged for fades.
                    SetPercentageAttribute(attributeArray, "Volume");
                    SetDurationAttribute(attributeArray);
                    break;
                case CommandType.SetVoDuckingLevel:
                    SetPercentage2Attribute(attributeArray, "Level");
                    break;
                case CommandType.ShowImage:
                    SetMediaFileAttribute(attributeArray);
                    break;
                case CommandType.ShowText:
                    SetParamAttribute(attributeArray, "Text");
                    break;
                case CommandType.EnableAudioPlayerInput:
                    SetVolumeAttribute(attributeArray);
                    SetParamAttribute(attributeArray, "AudioPlayerChannel");
                    break;
                case CommandType.ExecuteProcess:
                    SetParamAttribute(attributeArray, "Param");
                    break;
                case CommandType.PlayScene:
                    SetParamAttribute(attributeArray, "Scene");
                    break;
                case CommandType.TaskActionLaunch:
                    SetValueAttribute(attributeArray, "RepeatCount");
                    SetDurationAttribute(attributeArray);
                    break;
            }
        }

        /// <summary>
        /// The colour mode follows which attributes are present. Intensity plus colour or
        /// temperature gives Both, intensity alone gives Brightness, colour or temperature alone
        /// gives Color, and nothing gives None. If both Temperature and Color exist, Color is read
        /// last and RGB mode wins.
        /// </summary>
        private void SetLightAttributes(IReadOnlyCollection<AttributeModel> attributes)
        {
            var hasIntensity = ReadLightValue(attributes);
            var hasColor = false;
            if (TryGetAttribute<double>(attributes, "Temperature", out var temperature))
            {
                // Temperature arrives as a fraction and is stored on the 0–100 scale.
                _temperatureAttribute = temperature * 100;
                _rgbCctModeIsColor = false;
                hasColor = true;
            }
            if (TryGetAttribute<System.Drawing.Color>(attributes, "Color", out var color))
            {
                // Goes through hue and saturation, so only those two parts of the stored colour
                // survive and ColorAttribute is rebuilt at full brightness.
                SetColorAttribute(ColorConverter.ToMediaColor(color));
                _rgbCctModeIsColor = true;
                hasColor = true;
            }
            // Assigned through the property, so a change re-runs EnableLightAttributes and the
            // colour preview.
            ColorPropChangeMode = hasIntensity && hasColor ? ColorPropChangeModeType.Both :
                hasIntensity ? ColorPropChangeModeType.Brightness :
                hasColor ? ColorPropChangeModeType.Color : ColorPropChangeModeType.None;
        }

        /// <summary>
        /// Returns true if either a ByteValue or an Intensity was read. More than one Intensity or
        /// ByteValue entry in total throws, and this also covers two Intensity entries. A ByteValue
        /// that is not a boxed int, or that lies outside 0–255, throws. An int such as 200 selects
        /// byte mode.
        /// </summary>
        private bool ReadLightValue(IReadOnlyCollection<AttributeModel> attributes)
        {
            if (attributes.Count(x => x.Attribute is "Intensity" or "ByteValue") > 1)
            {
                throw new ArgumentException("A light command cannot contain both Intensity and ByteValue, or duplicate values.");
            }

            _useByteValue = TryGetAttribute<int>(attributes, "ByteValue", out var byteValue);
            if (attributes.Any(x => x.Attribute == "ByteValue") &&
                (!_useByteValue || byteValue < 0 || byteValue > 255))
            {
                throw new ArgumentException("ByteValue must be a whole integer between 0 and 255.");
            }
            if (_useByteValue)
            {
                _byteValue = byteValue;
            }
            // Because of short-circuit evaluation, Intensity is only read when no ByteValue was
            // found, so in byte mode _percentageAttribute keeps its previous value.
            return _useByteValue || SetPercentageAttribute(attributes, "Intensity");
        }

        /// <summary>
        /// Writes the value in whichever mode is active: ByteValue as an int, or otherwise
        /// Intensity as a fraction (30 becomes 0.3). In byte mode it throws if the light no longer
        /// supports byte values, so GetAttributes fails instead of writing one.
        /// </summary>
        private AttributeModel CreateLightValueAttribute()
        {
            if (_useByteValue)
            {
                if (!ByteValueApplicable || _byteValue < 0 || _byteValue > 255)
                {
                    throw new InvalidOperationException("ByteValue must be an integer between 0 and 255 for a light value.");
                }
                return CreateAttribute("ByteValue", _byteValue);
            }
            return CreateAttribute("Intensity", _percentageAttribute / 100);
        }

        /// <summary>
        /// If no Volume attribute is present, the volume mode becomes None. Through the setter,
        /// that re-runs EnableAttributes and turns off the percentage for media commands.
        /// </summary>
        private bool SetVolumeAttribute(IReadOnlyCollection<AttributeModel> attributes)
        {
            var hasVolume = SetPercentageAttribute(attributes, "Volume");
            VolumePropChangeMode = hasVolume ? VolumePropChangeModeType.Volume : VolumePropChangeModeType.None;
            return hasVolume;
        }

        /// <summary>
        /// Converts a fraction to the 0–100 field, so 0.75 becomes 75. Returns whether the
        /// attribute was found with a double value.
        /// </summary>
        private bool SetPercentageAttribute(
            IReadOnlyCollection<AttributeModel> attributes,
            string attributeName)
        {
            if (TryGetAttribute<double>(
                attributes,
                attributeName,
                out var percentage))
            {
                _percentageAttribute = percentage * 100;
                return true;
            }

            return false;
        }

        private void SetPercentage2Attribute(
            IReadOnlyCollection<AttributeModel> attributes,
            string attributeName)
        {
            if (TryGetAttribute<double>(
                attributes,
                attributeName,
                out var percentage))
            {
                _percentage2Attribute = percentage * 100;
            }
        }

        private void SetValueAttribute(
            IReadOnlyCollection<AttributeModel> attributes,
            string attributeName)
        {
            if (TryGetAttribute<int>(
                attributes,
                attributeName,
                out var value))
            {
                _valueAttribute = value;
            }
        }

        /// <summary>
        /// Besides storing the seconds, it adds TriggerOffset to the trigger time, turning the
        /// start into the completion time kept by UsesCompletionTime commands; for other types the
        /// offset is zero. Every call that finds a Duration adds it again.
        /// </summary>
        private void SetDurationAttribute(
            IReadOnlyCollection<AttributeModel> attributes)
        {
            if (TryGetAttribute<TimeSpan>(
                attributes,
                "Duration",
                out var duration))
            {
                _durationAttribute = duration.TotalSeconds;
                // Must follow the assignment above, since TriggerOffset reads _durationAttribute.
                _triggerTimeSeconds += TriggerOffset;
            }
        }

        private void SetDuration2Attribute(
            IReadOnlyCollection<AttributeModel> attributes)
        {
            if (TryGetAttribute<TimeSpan>(
                attributes,
                "Duration2",
                out var duration))
            {
                _durationAttribute2 = duration.TotalSeconds;
            }
        }

        private void SetPositionAttribute(
            IReadOnlyCollection<AttributeModel> attributes)
        {
            if (TryGetAttribute<TimeSpan>(
                attributes,
                "Position",
                out var position))
            {
                _positionAttribute = position.TotalSeconds;
            }
        }

        private void SetMediaFileAttribute(
            IReadOnlyCollection<AttributeModel> attributes)
        {
            if (TryGetAttribute<string>(
                attributes,
                "MediaFile",
                out var mediaFile))
            {
                _mediaFileAttribute = mediaFile;
            }
        }

        private void SetPatternFileAttribute(
            IReadOnlyCollection<AttributeModel> attributes)
        {
            if (TryGetAttribute<string>(
                attributes,
                "PatternFile",
                out var patternFile))
            {
                _patternFileAttribute = patternFile;
            }
        }

        private void SetParamAttribute(
            IReadOnlyCollection<AttributeModel> attributes,
            string attributeName)
        {
            if (TryGetAttribute<string>(
                attributes,
                attributeName,
                out var param))
            {
                _paramAttribute = param;
            }
        }

        private void SetLoopAttribute(
            IReadOnlyCollection<AttributeModel> attributes)
        {
            if (TryGetAttribute<bool>(
                attributes,
                "Loop",
                out var loop))
            {
                _loopMediaAttribute = loop;
            }
        }

        /// <summary>
        /// Takes the first attribute with that exact name, so a later duplicate is never seen. The
        /// type test is on the boxed value, so a boxed int does not count as a double and a null
        /// value counts as absent. On failure, value is the type's default.
        /// </summary>
        private static bool TryGetAttribute<T>(
            IEnumerable<AttributeModel> attributes,
            string attributeName,
            out T value)
        {
            var attribute = attributes.FirstOrDefault(
                                a => a.Attribute == attributeName);
            if (attribute?.Value is T result)
            {
                value = result;
                return true;
            }
            value = default!;
            return false;
        }

        /// <summary>
        /// Goes through the property setters, so the light defaults also rebuild ColorAttribute
        /// from hue 36 and saturation 70 and refresh the preview. All other command types keep
        /// their field initialisers.
        /// </summary>
        private void ApplyDefaultSettings(CommandType commandType)
        {
            if (commandType is CommandType.SetLightValue or CommandType.FadeLight)
            {
                PercentageAttribute = 30;
                ColorHueValue = 36;
                ColorSaturationValue = 70;
            }
            else if (commandType == CommandType.PlayPattern)
            {
                PercentageAttribute = 100;
                LoopMediaAttribute = false;
                SpeedFactorAttribute = 1.0;
            }
        }

        /// <summary>
        /// Does nothing if both the object and the type are unchanged. Setting ObjectId already
        /// runs EnableAttributes with the old type, and the final call repeats it with the new one.
        /// Defaults are applied only when switching into PlayPattern from another type, so other
        /// settings carry across a switch.
        /// </summary>
        public void ChangeTypeAndObject(
            CommandType commandType,
            string objectId)
        {
            if (objectId != ObjectId || commandType != CommandInfo.CommandType)
            {
                var isSameType = commandType == CommandInfo.CommandType;

                ObjectId = objectId;
                CommandInfo = CommandInfoHelper.CommandInfoList[commandType];

                if (!isSameType && commandType == CommandType.PlayPattern)
                {
                    ApplyDefaultSettings(commandType);
                }

                EnableAttributes();
            }
        }

        /// <summary>
        /// Recomputes the applicability flags from scratch: each is cleared and then set for the
        /// current command type, so no flag from a previous type survives. _byteValueApplicable is
        /// written to the field directly and announced with the other byte-value properties at the
        /// end.
        /// </summary>
        public void EnableAttributes()
        {
            // The pattern list is rebuilt on every call, and the previous source is disposed
            // first.
            SetPatternFileCollection();

            // With a test object, the cast yields null if it is not an external object, which
            // leaves no object type.
            var externalObject = _testObject == null
                ? RoomDirector.Instance.ExternalObjectViewModel.ItemCollection.FirstOrDefault(
                    obj => obj.Id == ObjectId)
                : _testObject as ExternalObjectModel;
            // The media list is rebuilt only when the object type actually changes.
            if (_externalObjectType != externalObject?.ObjectType)
            {
                _externalObjectType = externalObject?.ObjectType;
                SetMediaFileCollection();
            }

            TemperatureAttributeApplicable = false;
            ColorAttributeApplicable = false;
            PercentageAttributeApplicable = false;
            IsFunctionLight = false;
            _byteValueApplicable = false;
            IsDmxTypeRgb = false;
            IsDmxTypeRgbCct = false;
            CanEnableVolumeChange = false;

            switch (_commandInfo.CommandType)
            {
                case CommandType.SetLightValue:
                    EnableLightAttributes();
                    break;
                case CommandType.FadeLight:
                    EnableLightAttributes();
                    break;
                case CommandType.PlayPattern:
                    _byteValueApplicable = true;
                    PercentageAttributeApplicable = true;
                    break;
                case CommandType.SetPercentageValue:
                    PercentageAttributeApplicable = true;
                    break;
                case CommandType.FadeTowardTargetPercentage:
                    PercentageAttributeApplicable = true;
                    break;
                case CommandType.PlayMedia:
                    CanEnableVolumeChange = true;
                    // Media commands show a percentage only while the volume mode is Volume. The
                    // VolumePropChangeMode setter calls back here to refresh this.
                    PercentageAttributeApplicable = VolumePropChangeMode == VolumePropChangeModeType.Volume;
                    break;
                case CommandType.StopMedia:
                    CanEnableVolumeChange = true;
                    PercentageAttributeApplicable = VolumePropChangeMode == VolumePropChangeModeType.Volume;
                    break;
                case CommandType.EnableAudioPlayerInput:
                    CanEnableVolumeChange = true;
                    PercentageAttributeApplicable = VolumePropChangeMode == VolumePropChangeModeType.Volume;
                    break;
                case CommandType.FadeVolume:
                    PercentageAttributeApplicable = true;
                    break;
            }
            // Device is refreshed here. GetResultingColor reads it for lights that have neither an
            // RGB nor a CCT path.
            UpdateDevice();

            NotifyPropertyChanged(nameof(ByteValueApplicable));
            NotifyPropertyChanged(nameof(ShowByteValueChoice));
            NotifyPropertyChanged(nameof(ByteMaximum));
            NotifyPropertyChanged(nameof(UseByteValue));
            NotifyPropertyChanged(nameof(UsePercentage));
            NotifyPropertyChanged(nameof(LightValueRange));
            NotifyPropertyChanged(nameof(LightValueLabel));
            // The warning depends on the object and command type just evaluated, so it is
            // refreshed last.
            UpdatePatternWarning();
        }

        /// <summary>
        /// Sets the light flags from the target light's type and the colour mode; if no light is
        /// found, nothing is changed. It is also called from the ColorPropChangeMode and
        /// RgbCctModeIsColor setters, without the reset that EnableAttributes does. Byte values are
        /// allowed for every light type except Undefined.
        /// </summary>
        private void EnableLightAttributes()
        {
            var light = _testObject == null
                ? RoomDirector.Instance.ObjectCollection.OfType<LightModel>().FirstOrDefault(
                    light => light.Id == _objectId)
                : _testObject as LightModel;
            if (light != null)
            {
                IsFunctionLight = light.LightType is LightType.Function or LightType.SmartDevice;
                _byteValueApplicable = light.LightType != LightType.Undefined;
                switch (light.LightType)
                {
                    // RGB lights count as both RGB-capable and CCT-capable; RgbCctModeIsColor
                    // picks whether colour or temperature is offered.
                    case LightType.RGB:
                        IsDmxTypeRgb = true;
                        IsDmxTypeRgbCct = true;
                        switch (ColorPropChangeMode)
                        {
                            case ColorPropChangeModeType.Both:
                                PercentageAttributeApplicable = true;
                                ColorAttributeApplicable = RgbCctModeIsColor;
                                TemperatureAttributeApplicable = !RgbCctModeIsColor;
                                break;
                            case ColorPropChangeModeType.Color:
                                PercentageAttributeApplicable = false;
                                ColorAttributeApplicable = RgbCctModeIsColor;
                                TemperatureAttributeApplicable = !RgbCctModeIsColor;
                                break;
                            case ColorPropChangeModeType.Brightness:
                                PercentageAttributeApplicable = true;
                                ColorAttributeApplicable = false;
                                TemperatureAttributeApplicable = false;
                                break;
                        }
                        break;
                    case LightType.CCT:
                        // Forcing temperature mode goes through the setter. If the value changes,
                        // that re-enters this method once, where the value is already false, and
                        // refreshes the preview.
                        RgbCctModeIsColor = false;
                        IsDmxTypeRgb = false;
                        IsDmxTypeRgbCct = true;
                        switch (ColorPropChangeMode)
                        {
                            case ColorPropChangeModeType.Both:
                                PercentageAttributeApplicable = true;
                                TemperatureAttributeApplicable = true;
                                break;
                            case ColorPropChangeModeType.Color:
                                PercentageAttributeApplicable = false;
                                TemperatureAttributeApplicable = true;
                                break;
                            case ColorPropChangeModeType.Brightness:
                                PercentageAttributeApplicable = true;
                                TemperatureAttributeApplicable = false;
                                break;
                        }
                        break;
                    // These types take the RGB path: colour and intensity, but no temperature.
                    case LightType.Monochrome:
                    case LightType.LED:
                    case LightType.Strobe:
                        IsDmxTypeRgb = true;
                        switch (ColorPropChangeMode)
                        {
                            case ColorPropChangeModeType.Both:
                                PercentageAttributeApplicable = true;
                                ColorAttributeApplicable = true;
                                break;
                            case ColorPropChangeModeType.Color:
                                ColorAttributeApplicable = true;
                                PercentageAttributeApplicable = false;
                                break;
                            case ColorPropChangeModeType.Brightness:
                                PercentageAttributeApplicable = true;
                                ColorAttributeApplicable = false;
                                break;
                        }
                        break;
                    // These types offer only a value or intensity, whatever the colour mode.
                    case LightType.Relay:
                    case LightType.HID:
                    case LightType.Function:
                    case LightType.SmartDevice:
                        PercentageAttributeApplicable = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Mirrors SetAttributes name for name, so a command written here and read back restores
        /// the same fields. Percentages go out as fractions and seconds as TimeSpan. Each call
        /// returns a new list, which stays empty for types without a case.
        /// </summary>
        public IEnumerable<AttributeModel> GetAttributes()
        {
            var attributes = new List<AttributeModel>();

            switch (CommandInfo.CommandType)
            {
                case CommandType.SendCommand:
                    // A missing parameter is written as an empty string for SendCommand.
                    attributes.Add(
                        CreateAttribute(
                            "Param",
                            _paramAttribute ?? string.Empty));
                    break;
                case CommandType.SetValue:
                    attributes.Add(
                        CreateAttribute(
                            "Value",
                            _valueAttribute));
                    break;
                case CommandType.Pulse:
                    attributes.Add(CreateDurationAttribute());
                    break;
                case CommandType.RepeatingPulse:
                    attributes.Add(CreateDurationAttribute());
                    attributes.Add(
                        CreateAttribute(
                            "Duration2",
                            TimeSpan.FromSeconds(_durationAttribute2)));
                    break;
                case CommandType.SetLightValue:
                    AddLightAttributes(attributes);
                    break;
                case CommandType.FadeLight:
                    AddLightAttributes(attributes);
                    attributes.Add(CreateDurationAttribute());
                    break;
                case CommandType.PlayPattern:
                    // Unlike light commands, a pattern always writes its light value, and
                    // SpeedFactor goes out as stored, already clamped.
                    attributes.Add(CreateAttribute("PatternFile", _patternFileAttribute));
                    attributes.Add(CreateAttribute("Loop", _loopMediaAttribute));
                    attributes.Add(CreateLightValueAttribute());
                    attributes.Add(CreateAttribute("SpeedFactor", _speedFactorAttribute));
                    break;
                case CommandType.SetPercentageValue:
                    attributes.Add(
                        CreateAttribute(
                            "Proportion",
                            _percentageAttribute / 100));
                    break;
                case CommandType.FadeTowardTargetPercentage:
                    attributes.Add(
                        CreateAttribute(
                            "Proportion",
                            _percentageAttribute / 100));
                    attributes.Add(CreateDurationAttribute());
                    break;
                case CommandType.PlayMedia:
                    AddVolumeAttribute(attributes);
                    attributes.Add(
                        CreateAttribute(
                            "MediaFile",
                            _mediaFileAttribute));
                    attributes.Add(
                        CreateAttribute(
                            "Position",
                            TimeSpan.FromSeconds(_positionAttribute)));
                    attributes.Add(
                        CreateAttribute(
                            "Loop",
                            _loopMediaAttribute));
                    break;
                case CommandType.StopMedia:
                    AddVolumeAttribute(attributes);
                    attributes.Add(CreateDurationAttribute());
                    break;
                case CommandType.FadeVolume:
                    attributes.Add(
                        CreateAttribute(
                            "Volume",
                            _percentageAttribute / 100));
                    attributes.Add(CreateDurationAttribute());
                    break;
                case CommandType.SetVoDuckingLevel:
                    attributes.Add(
                        CreateAttribute(
                            "Level",
                            _percentage2Attribute / 100));
                    break;
                case CommandType.ShowImage:
                    attributes.Add(
                        CreateAttribute(
                            "MediaFile",
                            _mediaFileAttribute));
                    break;
                case CommandType.ShowText:
                    attributes.Add(
                        CreateAttribute(
                            "Text",
                            _paramAttribute));
                    break;
                case CommandType.EnableAudioPlayerInput:
                    AddVolumeAttribute(attributes);
                    attributes.Add(
                        CreateAttribute(
                            "AudioPlayerChannel",
                            _paramAttribute));
                    break;
                case CommandType.ExecuteProcess:
                    attributes.Add(
                        CreateAttribute(
                            "Param",
                            _paramAttribute));
                    break;
                case CommandType.PlayScene:
                    attributes.Add(
                        CreateAttribute(
                            "Scene",
                            _paramAttribute));
                    break;
                case CommandType.TaskActionLaunch:
                    attributes.Add(
                        CreateAttribute(
                            "RepeatCount",
                            _valueAttribute));
                    attributes.Add(CreateDurationAttribute());
                    break;
            }
            return attributes;
        }

        private static AttributeModel CreateAttribute(string attribute, object value) => new() { Attribute = attribute, Value = value };

        private AttributeModel CreateDurationAttribute() => CreateAttribute("Duration", TimeSpan.FromSeconds(_durationAttribute));

        /// <summary>
        /// Writes only what the current applicability flags allow. The light value needs the
        /// percentage flag; temperature and colour are written only outside Brightness mode. A
        /// Color-mode RGB light therefore saves no intensity.
        /// </summary>
        private void AddLightAttributes(List<AttributeModel> attributes)
        {
            if (_percentageAttributeApplicable)
            {
                attributes.Add(CreateLightValueAttribute());
            }
            if (_temperatureAttributeApplicable && ColorPropChangeMode != ColorPropChangeModeType.Brightness)
            {
                attributes.Add(CreateAttribute("Temperature", _temperatureAttribute / 100.0));
            }
            if (_colorAttributeApplicable && ColorPropChangeMode != ColorPropChangeModeType.Brightness)
            {
                // Alpha is forced to 255; only the red, green and blue parts come from the stored
                // colour.
                var color = System.Drawing.Color.FromArgb(255, _colorAttribute.R, _colorAttribute.G, _colorAttribute.B);
                attributes.Add(CreateAttribute("Color", color));
            }
        }

        /// <summary>
        /// Because Volume is omitted here when it does not apply, SetVolumeAttribute restores mode
        /// None when the command is read back.
        /// </summary>
        private void AddVolumeAttribute(List<AttributeModel> attributes)
        {
            if (_percentageAttributeApplicable)
            {
                attributes.Add(CreateAttribute("Volume", _percentageAttribute / 100));
            }
        }

        /// <summary>
        /// Starts from the stored trigger time, which for completion-time commands is already the
        /// end. PlayMedia adds what remains of the file after the start position, so a 60 s file
        /// started at 15 s ends 45 s after the trigger. PlayPattern adds the speed-adjusted pattern
        /// length, and other types end at the trigger time.
        /// </summary>
        public TimeSpan GetEndTime()
        {
            var endTime = TimeSpan.FromSeconds(TriggerTimeSeconds);
            if (CommandInfo.CommandType == CommandType.PlayMedia)
            {
                endTime += _mediaDuration - TimeSpan.FromSeconds(_positionAttribute);
            }
            else if (CommandInfo.CommandType == CommandType.PlayPattern)
            {
                endTime += _patternDuration;
            }
            return endTime;
        }

        /// <summary>
        /// A changed id re-runs EnableAttributes, since applicability, device and pattern warnings
        /// all depend on the target object.
        /// </summary>
        public string ObjectId
        {
            get => _objectId;
            set
            {
                if (value != _objectId)
                {
                    _objectId = value;
                    NotifyPropertyChanged(nameof(ObjectId));
                    EnableAttributes();
                }
            }
        }

        public DeviceModel? Device
        {
            get => _device;
            set
            {
                if (_device != value)
                {
                    _device = value;
                    NotifyPropertyChanged(nameof(Device));
                }
            }
        }

        /// <summary>
        /// Changing it announces every derived Is...Command flag, since they all read the command
        /// type.
        /// </summary>
        public CommandInfoModel CommandInfo
        {
            get => _commandInfo;
            private set
            {
                if (value != _commandInfo)
                {
                    _commandInfo = value;
                    NotifyPropertyChanged(nameof(CommandInfo));
                    NotifyCommandTypePropertiesChanged();
                }
            }
        }

        /// <summary>
        /// Must list every flag computed from the command type; a flag left out here would not
        /// refresh in bindings after a type change.
        /// </summary>
        private void NotifyCommandTypePropertiesChanged()
        {
            NotifyPropertyChanged(nameof(IsLightCommand));
            NotifyPropertyChanged(nameof(IsTransitionLightCommand));
            NotifyPropertyChanged(nameof(IsPlayPatternCommand));
            NotifyPropertyChanged(nameof(IsPulseCommand));
            NotifyPropertyChanged(nameof(IsRepeatingPulseCommand));
            NotifyPropertyChanged(nameof(IsValueCommand));
            NotifyPropertyChanged(nameof(IsPlayMediaCommand));
            NotifyPropertyChanged(nameof(IsStopMediaCommand));
            NotifyPropertyChanged(nameof(IsFadeVolumeCommand));
            NotifyPropertyChanged(nameof(IsMediaVolumeCommand));
            NotifyPropertyChanged(nameof(IsDuckingLevelCommand));
            NotifyPropertyChanged(nameof(IsEnableInputCommand));
            NotifyPropertyChanged(nameof(IsExecuteCommand));
            NotifyPropertyChanged(nameof(IsShowImageCommand));
            NotifyPropertyChanged(nameof(IsPlaySceneCommand));
            NotifyPropertyChanged(nameof(IsShowTextCommand));
            NotifyPropertyChanged(nameof(IsTaskActionLaunchCommand));
            NotifyPropertyChanged(nameof(IsPercentageCommand));
            NotifyPropertyChanged(nameof(IsTransitionPercentageCommand));
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    NotifyPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public bool DurationFromPrevious
        {
            get => _durationFromPrevious;
            set
            {
                if (value != _durationFromPrevious)
                {
                    _durationFromPrevious = value;
                    NotifyPropertyChanged(nameof(DurationFromPrevious));
                }
            }
        }

        public bool HideDurationFromPrevious
        {
            get => _hideDurationFromPrevious;
            set
            {
                if (value != _hideDurationFromPrevious)
                {
                    _hideDurationFromPrevious = value;
                    NotifyPropertyChanged(nameof(HideDurationFromPrevious));
                }
            }
        }

        public string AttributesOverview
        {
            get => _attributesOverview;
            set
            {
                if (value != _attributesOverview)
                {
                    _attributesOverview = value;
                    NotifyPropertyChanged(nameof(AttributesOverview));
                }
            }
        }

        /// <summary>
        /// The raw stored value. For completion-time commands it is the end of the fade, which is
        /// not the same as CommandPointInTime.
        /// </summary>
        public double TriggerTimeSeconds
        {
            get => _triggerTimeSeconds;
            set
            {
                if (value != _triggerTimeSeconds)
                {
                    _triggerTimeSeconds = value;
                    NotifyPropertyChanged(nameof(TriggerTimeSeconds));
                }
            }
        }

        private Color _resultingColor = Colors.Black;

        public Color ResultingColor
        {
            get => _resultingColor;
            set
            {
                if (_resultingColor != value)
                {
                    _resultingColor = value;
                    NotifyPropertyChanged(nameof(ResultingColor));
                }
            }
        }

        public Color ColorAttribute
        {
            get => _colorAttribute;
            private set
            {
                if (_colorAttribute != value)
                {
                    _colorAttribute = value;
                    NotifyPropertyChanged(nameof(ColorAttribute));
                    UpdateResultingColor();
                }
            }
        }

        public Color ColorOnlyHue
        {
            get => _colorOnlyHue;
            set
            {
                if (_colorOnlyHue != value)
                {
                    _colorOnlyHue = value;
                    NotifyPropertyChanged(nameof(ColorOnlyHue));
                }
            }
        }

        /// <summary>
        /// ColorOnlyHue is the hue at full saturation and value. ColorAttribute combines the hue
        /// with the current saturation, converted from percent to 0–1, also at full value.
        /// </summary>
        public double ColorHueValue
        {
            get => _colorHueValue;
            set
            {
                if (_colorHueValue != value)
                {
                    _colorHueValue = value;
                    NotifyPropertyChanged(nameof(ColorHueValue));
                    ColorOnlyHue = ColorConverter.ToMediaColor(ColorHelper.ColorFromHSV(ColorHueValue, 1, 1));
                    ColorAttribute = ColorConverter.ToMediaColor(ColorHelper.ColorFromHSV(ColorHueValue, ColorSaturationValue / 100, 1));
                    UpdateResultingColor();
                }
            }
        }

        /// <summary>
        /// Only ColorAttribute depends on saturation, so ColorOnlyHue is left alone; the
        /// ColorAttribute setter refreshes the preview.
        /// </summary>
        public double ColorSaturationValue
        {
            get => _colorSaturationValue;
            set
            {
                if (_colorSaturationValue != value)
                {
                    _colorSaturationValue = value;
                    NotifyPropertyChanged(nameof(ColorSaturationValue));
                    ColorAttribute = ColorConverter.ToMediaColor(ColorHelper.ColorFromHSV(ColorHueValue, ColorSaturationValue / 100, 1));
                }
            }
        }

        public int ValueAttribute
        {
            get => _valueAttribute;
            set
            {
                if (_valueAttribute != value)
                {
                    _valueAttribute = value;
                    NotifyPropertyChanged(nameof(ValueAttribute));
                }
            }
        }

        public bool LoopMediaAttribute
        {
            get => _loopMediaAttribute;
            set
            {
                if (_loopMediaAttribute != value)
                {
                    _loopMediaAttribute = value;
                    NotifyPropertyChanged(nameof(LoopMediaAttribute));
                }
            }
        }

        /// <summary>
        /// Changing the duration does not move the stored trigger time, so for completion-time
        /// commands CommandPointInTime shifts instead.
        /// </summary>
        public double DurationAttribute
        {
            get => _durationAttribute;
            set
            {
                if (_durationAttribute != value)
                {
                    _durationAttribute = value;
                    NotifyPropertyChanged(nameof(DurationAttribute));
                }
            }
        }

        public double DurationAttribute2
        {
            get => _durationAttribute2;
            set
            {
                if (_durationAttribute2 != value)
                {
                    _durationAttribute2 = value;
                    NotifyPropertyChanged(nameof(DurationAttribute2));
                }
            }
        }

        /// <summary>
        /// Seconds into the media file; GetEndTime subtracts it from the media length.
        /// </summary>
        public double PositionAttribute
        {
            get => _positionAttribute;
            set
            {
                if (_positionAttribute != value)
                {
                    _positionAttribute = value;
                    NotifyPropertyChanged(nameof(PositionAttribute));
                }
            }
        }

        /// <summary>
        /// Clamps before comparing, so 3 becomes 2.0 and 0.2 becomes 0.5, and a repeated
        /// out-of-range value raises no notification. A change recomputes PatternDuration, which
        /// divides by the speed.
        /// </summary>
        public double SpeedFactorAttribute
        {
            get => _speedFactorAttribute;
            set
            {
                var speedFactor = Math.Clamp(value, 0.5, 2.0);
                if (_speedFactorAttribute != speedFactor)
                {
                    _speedFactorAttribute = speedFactor;
                    NotifyPropertyChanged(nameof(SpeedFactorAttribute));
                    UpdatePatternDetails();
                }
            }
        }

        public bool IsFunctionLight
        {
            get => _isFunctionLight;
            private set
            {
                if (_isFunctionLight == value)
                {
                    return;
                }

                _isFunctionLight = value;
                NotifyPropertyChanged(nameof(IsFunctionLight));
            }
        }

        /// <summary>
        /// There is no range check here; values outside 0–100 are only clamped when converted to a
        /// byte value.
        /// </summary>
        public double PercentageAttribute
        {
            get => _percentageAttribute;
            set
            {
                if (_percentageAttribute != value)
                {
                    _percentageAttribute = value;
                    NotifyPropertyChanged(nameof(PercentageAttribute));
                    UpdateResultingColor();
                }
            }
        }

        public double Percentage2Attribute
        {
            get => _percentage2Attribute;
            set
            {
                if (_percentage2Attribute != value)
                {
                    _percentage2Attribute = value;
                    NotifyPropertyChanged(nameof(Percentage2Attribute));
                }
            }
        }

        public double TemperatureAttribute
        {
            get => _temperatureAttribute;
            set
            {
                if (_temperatureAttribute != value)
                {
                    _temperatureAttribute = value;
                    NotifyPropertyChanged(nameof(TemperatureAttribute));
                    UpdateResultingColor();
                }
            }
        }

        public string? ParamAttribute
        {
            get => _paramAttribute;
            set
            {
                if (_paramAttribute != value)
                {
                    _paramAttribute = value;
                    NotifyPropertyChanged(nameof(ParamAttribute));
                }
            }
        }

        /// <summary>
        /// A new file starts a fresh duration probe, which supersedes any probe still pending.
        /// </summary>
        public string? MediaFileAttribute
        {
            get => _mediaFileAttribute;
            set
            {
                if (_mediaFileAttribute != value)
                {
                    _mediaFileAttribute = value;
                    NotifyPropertyChanged(nameof(MediaFileAttribute));
                    UpdateMediaDuration();
                }
            }
        }

        /// <summary>
        /// Both the playback warnings and the pattern length depend on the file, so both are
        /// refreshed.
        /// </summary>
        public string? PatternFileAttribute
        {
            get => _patternFileAttribute;
            set
            {
                if (_patternFileAttribute != value)
                {
                    _patternFileAttribute = value;
                    NotifyPropertyChanged(nameof(PatternFileAttribute));
                    UpdatePatternWarning();
                    UpdatePatternDetails();
                }
            }
        }

        public TimeSpan PatternDuration
        {
            get => _patternDuration;
            private set
            {
                if (_patternDuration != value)
                {
                    _patternDuration = value;
                    NotifyPropertyChanged(nameof(PatternDuration));
                }
            }
        }

        public LightEffectFrame? PatternFinalFrame
        {
            get => _patternFinalFrame;
            private set
            {
                if (_patternFinalFrame != value)
                {
                    _patternFinalFrame = value;
                    NotifyPropertyChanged(nameof(PatternFinalFrame));
                }
            }
        }

        public string? PatternWarning
        {
            get => _patternWarning;
            private set
            {
                if (_patternWarning != value)
                {
                    _patternWarning = value;
                    NotifyPropertyChanged(nameof(PatternWarning));
                    NotifyPropertyChanged(nameof(HasPatternWarning));
                }
            }
        }

        /// <summary>
        /// Whitespace-only text counts as no warning.
        /// </summary>
        public bool HasPatternWarning => !string.IsNullOrWhiteSpace(PatternWarning);

        public bool IsLightCommand =>
            CommandInfo.CommandType is CommandType.SetLightValue or CommandType.FadeLight;

        public bool IsTransitionLightCommand => CommandInfo.CommandType == CommandType.FadeLight;

        public bool IsPlayPatternCommand => CommandInfo.CommandType == CommandType.PlayPattern;

        public bool IsPulseCommand => CommandInfo.CommandType == CommandType.Pulse;

        public bool IsRepeatingPulseCommand => CommandInfo.CommandType == CommandType.RepeatingPulse;

        public bool IsValueCommand => CommandInfo.CommandType == CommandType.SetValue;

        public bool IsPlayMediaCommand => CommandInfo.CommandType == CommandType.PlayMedia;

        public bool IsStopMediaCommand => CommandInfo.CommandType == CommandType.StopMedia;

        public bool IsFadeVolumeCommand => CommandInfo.CommandType == CommandType.FadeVolume;

        /// <summary>
        /// EnableAudioPlayerInput also carries a volume but has its own flag, IsEnableInputCommand.
        /// </summary>
        public bool IsMediaVolumeCommand =>
            CommandInfo.CommandType is CommandType.PlayMedia or CommandType.StopMedia or CommandType.FadeVolume;

        public bool IsDuckingLevelCommand => CommandInfo.CommandType == CommandType.SetVoDuckingLevel;

        public bool IsEnableInputCommand => CommandInfo.CommandType == CommandType.EnableAudioPlayerInput;

        public bool IsExecuteCommand => CommandInfo.CommandType == CommandType.ExecuteProcess;

        public bool IsShowImageCommand => CommandInfo.CommandType == CommandType.ShowImage;

        public bool IsPlaySceneCommand => CommandInfo.CommandType == CommandType.PlayScene;

        public bool IsShowTextCommand => CommandInfo.CommandType == CommandType.ShowText;

        public bool IsTaskActionLaunchCommand => CommandInfo.CommandType == CommandType.TaskActionLaunch;

        public bool IsPercentageCommand =>
            CommandInfo.CommandType is CommandType.SetPercentageValue or CommandType.FadeTowardTargetPercentage;

        public bool IsTransitionPercentageCommand => CommandInfo.CommandType == CommandType.FadeTowardTargetPercentage;

        public bool ColorAttributeApplicable
        {
            get => _colorAttributeApplicable;
            set
            {
                if (_colorAttributeApplicable != value)
                {
                    _colorAttributeApplicable = value;
                    NotifyPropertyChanged(nameof(ColorAttributeApplicable));
                }
            }
        }

        public bool PercentageAttributeApplicable
        {
            get => _percentageAttributeApplicable;
            set
            {
                if (_percentageAttributeApplicable != value)
                {
                    _percentageAttributeApplicable = value;
                    NotifyPropertyChanged(nameof(PercentageAttributeApplicable));
                }
            }
        }

        public bool TemperatureAttributeApplicable
        {
            get => _temperatureAttributeApplicable;
            set
            {
                if (_temperatureAttributeApplicable != value)
                {
                    _temperatureAttributeApplicable = value;
                    NotifyPropertyChanged(nameof(TemperatureAttributeApplicable));
                }
            }
        }

        public bool IsDmxTypeRgb
        {
            get { return _isDmxTypeRgb; }
            set
            {
                if (_isDmxTypeRgb != value)
                {
                    _isDmxTypeRgb = value;
                    NotifyPropertyChanged(nameof(IsDmxTypeRgb));
                }
            }
        }

        public bool IsDmxTypeRgbCct
        {
            get { return _isDmxTypeRgbCct; }
            set
            {
                if (_isDmxTypeRgbCct != value)
                {
                    _isDmxTypeRgbCct = value;
                    NotifyPropertyChanged(nameof(IsDmxTypeRgbCct));
                }
            }
        }

        /// <summary>
        /// Re-evaluates light applicability and the preview colour, since both depend on which
        /// parts of the light change.
        /// </summary>
        public ColorPropChangeModeType ColorPropChangeMode
        {
            get => _colorPropChangeMode;
            set
            {
                if (_colorPropChangeMode != value)
                {
                    _colorPropChangeMode = value;
                    NotifyPropertyChanged(nameof(ColorPropChangeMode));
                    EnableLightAttributes();
                    UpdateResultingColor();
                }
            }
        }

        /// <summary>
        /// Runs the full EnableAttributes because the volume-related flags are set there, not in
        /// EnableLightAttributes.
        /// </summary>
        public VolumePropChangeModeType VolumePropChangeMode
        {
            get => _volumePropChangeMode;
            set
            {
                if (_volumePropChangeMode != value)
                {
                    _volumePropChangeMode = value;
                    NotifyPropertyChanged(nameof(VolumePropChangeMode));
                    EnableAttributes();
                }
            }
        }

        /// <summary>
        /// Only video and audio objects are probed; any other type, or none, sets the duration to
        /// zero at once. Each call bumps the version first, so an earlier probe that finishes later
        /// is dropped. The duration reads zero while a probe is pending, and the calling thread's
        /// dispatcher is captured to apply the result.
        /// </summary>
        public void UpdateMediaDuration()
        {
            var version = ++_mediaDurationVersion;
            if (_externalObjectType is SmartObjectType.Video or SmartObjectType.Audio)
            {
                var room = RoomDirector.Instance.CurrentRoom;
                var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                MediaDuration = TimeSpan.Zero;

                // The weak refs keep a pending analysis from pinning the command or room.
                _ = ApplyMediaDurationAsync(
                    new WeakReference<CommandModel>(this),
                    version,
                    room == null ? null : new WeakReference<RoomModel>(room),
                    dispatcher,
                    MediaService.GetDurationAsync(_externalObjectType.Value, MediaFileAttribute));
                return;
            }
            MediaDuration = TimeSpan.Zero;
        }

        /// <summary>
        /// The analysis is awaited without the captured context, so the rest may run on a pool
        /// thread. The result is then applied directly if already on the dispatcher thread, or
        /// marshalled with InvokeAsync. Nothing is applied once the dispatcher is shutting down,
        /// and a cancellation caused by shutdown is swallowed.
        /// </summary>
        internal static async Task ApplyMediaDurationAsync(
            WeakReference<CommandModel> command,
            long version,
            WeakReference<RoomModel>? room,
            System.Windows.Threading.Dispatcher dispatcher,
            Task<TimeSpan> analysis)
        {
            var duration = await analysis.ConfigureAwait(false);

            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return;
            }

            if (dispatcher.CheckAccess())
            {
                Apply();
                return;
            }

            try
            {
                await dispatcher.InvokeAsync(Apply);
            }
            catch (OperationCanceledException) when
                (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
            }

            void Apply()
            {
                // Skips if the command has been collected, or if a newer UpdateMediaDuration call
                // has changed the version.
                if (!command.TryGetTarget(out var target) || target._mediaDurationVersion != version)
                {
                    return;
                }

                // Drop the result if the room changed while analyzing, so a late update
                // cannot modify a command that was already transferred to another room.
                var current = RoomDirector.Instance.CurrentRoom;
                // A probe started with no room applies only if there is still no current room.
                // Otherwise, the analysed room must still be alive and be the very same instance
                // as the current one.
                if (room == null
                    ? current == null
                    : room.TryGetTarget(out var analyzedRoom) && ReferenceEquals(analyzedRoom, current))
                {
                    target.MediaDuration = duration;
                }
            }
        }

        public bool CanEnableVolumeChange
        {
            get => _canEnableVolumeChange;
            set
            {
                if (_canEnableVolumeChange != value)
                {
                    _canEnableVolumeChange = value;
                    NotifyPropertyChanged(nameof(CanEnableVolumeChange));
                }
            }
        }

        /// <summary>
        /// Switching between colour and temperature flips which light attribute applies, so the
        /// flags and the preview are recomputed.
        /// </summary>
        public bool RgbCctModeIsColor
        {
            get => _rgbCctModeIsColor;
            set
            {
                if (_rgbCctModeIsColor != value)
                {
                    _rgbCctModeIsColor = value;
                    NotifyPropertyChanged(nameof(RgbCctModeIsColor));
                    EnableLightAttributes();
                    UpdateResultingColor();
                }
            }
        }

        public TimeSpan MediaDuration
        {
            get => _mediaDuration;
            set
            {
                if (_mediaDuration != value)
                {
                    _mediaDuration = value;
                    NotifyPropertyChanged(nameof(MediaDuration));
                }
            }
        }

        public System.ComponentModel.ICollectionView MediaFiles
        {
            get
            {
                return _mediaFiles;
            }
            set
            {
                if (_mediaFiles != value)
                {
                    _mediaFiles = value;
                    NotifyPropertyChanged(nameof(MediaFiles));
                }
            }
        }

        public System.ComponentModel.ICollectionView PatternFiles
        {
            get => _patternFiles;
            set
            {
                if (_patternFiles != value)
                {
                    _patternFiles = value;
                    NotifyPropertyChanged(nameof(PatternFiles));
                }
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling member's name when none is given; every call in
        /// this class passes nameof explicitly.
        /// </summary>
        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Stores the colour as hue and saturation, the saturation scaled to 0–100. The brightness
        /// part is discarded, and the setters rebuild ColorAttribute at full value.
        /// </summary>
        public void SetColorAttribute(Color color)
        {
            ColorHelper.ColorToHSV(ColorConverter.ToBasicColor(color), out var hue, out var saturation, out _);
            ColorHueValue = hue;
            ColorSaturationValue = saturation * 100;
        }

        /// <summary>
        /// Starts from white, full intensity and the cool end of the temperature range. It passes
        /// local copies, so the values GetResultingColor writes back are dropped here.
        /// </summary>
        public void UpdateResultingColor()
        {
            var defaultColor = Colors.White;
            var defaultIntensity = 100.0;
            var defaultTemperature = 100.0;
            ResultingColor = GetResultingColor(ref defaultColor, ref defaultIntensity, ref defaultTemperature);
        }

        /// <summary>
        /// Computed once, when the type is initialised, from the DMX colours of the cool and warm
        /// temperature channel types.
        /// </summary>
        public static Color ColorCool { get; private set; } = ColorConverter.ToMediaColor(
            ColorHelper.GetDmxColor(Calvavio.ErcBasics.Types.DmxChannelType.TemperatureCool));
        public static Color ColorWarm { get; private set; } = ColorConverter.ToMediaColor(
            ColorHelper.GetDmxColor(Calvavio.ErcBasics.Types.DmxChannelType.TemperatureWarm));

        /// <summary>
        /// Builds a preview colour in two steps: a base colour, then scaling by intensity.
        /// Brightness mode keeps the incoming default colour or temperature, and Color mode keeps
        /// the incoming default intensity. The ref parameters receive the values actually used, so
        /// a caller can carry one command's outcome into the next.
        /// </summary>
        public Color GetResultingColor(
            ref Color defaultColor,
            ref double defaultIntensity,
            ref double defaultTemperature)
        {
            var resultingColor = Colors.Black;
            var colorChanged = ColorPropChangeMode != ColorPropChangeModeType.Brightness;
            var intensityChanged = ColorPropChangeMode != ColorPropChangeModeType.Color;
            // Temperature path, taken by CCT-capable lights that are in temperature mode.
            if (IsDmxTypeRgbCct && !RgbCctModeIsColor)
            {
                defaultTemperature = colorChanged
                    ? TemperatureAttribute
                    : defaultTemperature;
                var colorCool = ColorConverter.ToMediaColor(
                    ColorHelper.GetDmxColor(Calvavio.ErcBasics.Types.DmxChannelType.TemperatureCool));
                var colorWarm = ColorConverter.ToMediaColor(
                    ColorHelper.GetDmxColor(Calvavio.ErcBasics.Types.DmxChannelType.TemperatureWarm));
                // A temperature of 0 gives the warm colour and 100 the cool one. At 25, each
                // channel is warm + (cool − warm) × 0.25, truncated by the byte cast.
                var lerp = defaultTemperature / 100.0;
                resultingColor.R = (byte)(colorWarm.R + (colorCool.R - colorWarm.R) * lerp);
                resultingColor.G = (byte)(colorWarm.G + (colorCool.G - colorWarm.G) * lerp);
                resultingColor.B = (byte)(colorWarm.B + (colorCool.B - colorWarm.B) * lerp);
            }
            else if (IsDmxTypeRgb || IsDmxTypeRgbCct)
            {
                // RGB-capable lights use the picked colour, or keep the incoming default colour in
                // Brightness mode.
                defaultColor = colorChanged
                    ? ColorAttribute
                    : defaultColor;
                resultingColor = defaultColor;
            }
            else
            {
                // Lights with neither an RGB nor a CCT path take the colour of their DMX channel
                // type. That channel is found through the device fixture named after the light's
                // group name and the channel named after its external object. The first entry of
                // the expanded layout is used, and the InputNextQuickScene colour is used if any
                // link is missing.
                var channelType = Calvavio.ErcBasics.Types.DmxChannelType.InputNextQuickScene;
                var lightModel = _testObject as LightModel ?? RoomDirector.Instance.ObjectCollection.OfType<LightModel>().FirstOrDefault(light => light.Id == _objectId);
                DmxFixtureModel? fx = Device?.FixtureList?.FirstOrDefault(x => x.Name == lightModel?.DeviceChannel?.GroupName);
                var externalObjectChannel =
                    fx?.Channels?.FirstOrDefault(c => c.Name == lightModel?.DeviceChannel?.ExternalObjectName);
                var channel = externalObjectChannel is null
                    ? null
                    : ErcBasics.Helpers.DmxChannelLayout.Expand(externalObjectChannel).FirstOrDefault();
                if (channel != null)
                {
                    channelType = channel.ChannelType;
                }
                resultingColor = ColorConverter.ToMediaColor(ColorHelper.GetDmxColor(channelType));
            }
            // In byte mode the intensity is converted to percent first, so 128 gives about 50.2.
            // Each channel is then scaled and truncated, so red 255 at 30% becomes 76. Alpha is
            // never changed.
            defaultIntensity = intensityChanged
                ? (UseByteValue ? (double)ByteValue / ByteMaximum * 100 : PercentageAttribute)
                : defaultIntensity;
            resultingColor.R = (byte)(resultingColor.R * defaultIntensity / 100);
            resultingColor.G = (byte)(resultingColor.G * defaultIntensity / 100);
            resultingColor.B = (byte)(resultingColor.B * defaultIntensity / 100);
            return resultingColor;
        }

        /// <summary>
        /// Disposes the previous source first; if the object has no type, nothing new is built.
        /// Video, audio and image objects get their directory's file list, and other types get an
        /// empty list. Entries starting with '[' are filtered out of the view.
        /// </summary>
        public void SetMediaFileCollection()
        {
            _mediaSource?.Dispose();
            _mediaSource = null;

            if (ExternalObjectType != null)
            {
                var currentCollection = ExternalObjectType switch
                {
                    SmartObjectType.Video => MediaManager.Instance.VideoDirectory.Files,
                    SmartObjectType.Audio => MediaManager.Instance.AudioDirectory.Files,
                    SmartObjectType.Image => MediaManager.Instance.ImageDirectory.Files,
                    _ => new ObservableCollection<string>()
                };
                _mediaSource = new WeakObservableListSource(currentCollection);
                MediaFiles = new System.Windows.Data.ListCollectionView(_mediaSource)
                {
                    Filter = item => item is not string file || !file.StartsWith('[')
                };
            }
        }

        /// <summary>
        /// Only PlayPattern offers a pattern list; for every other type the view is set to null.
        /// </summary>
        private void SetPatternFileCollection()
        {
            _patternSource?.Dispose();
            _patternSource = null;

            if (CommandInfo.CommandType != CommandType.PlayPattern)
            {
                PatternFiles = null;
                return;
            }

            _patternSource = new WeakObservableListSource(MediaManager.Instance.LightEffectDirectory.Files);
            PatternFiles = new System.Windows.Data.ListCollectionView(_patternSource)
            {
                Filter = item => item is not string file || !file.StartsWith('[')
            };
        }

        /// <summary>
        /// Clears the warning, then adds one line per issue found. A missing light, or one without
        /// DMX, warns that the command will be ignored. If there is a light and a pattern file, the
        /// file's channels are compared with the light type.
        /// </summary>
        private void UpdatePatternWarning()
        {
            PatternWarning = null;
            if (CommandInfo.CommandType != CommandType.PlayPattern)
            {
                return;
            }

            var light = RoomDirector.Instance.ObjectCollection.OfType<LightModel>().FirstOrDefault(
                item => string.Equals(item.Id, ObjectId, StringComparison.Ordinal));
            if (light is null || !SupportsPatternPlayback(light))
            {
                AddPatternWarning("Play Pattern only runs when this Light is connected to a DMX channel. The current assignment will ignore this command.");
            }
            if (light is null || string.IsNullOrWhiteSpace(_patternFileAttribute))
            {
                return;
            }

            // Any failure while loading or inspecting the pattern is swallowed, and the warnings
            // added so far are kept.
            try
            {
                // Path.GetFileName strips any directories from the stored name, so only files
                // directly inside the light-effect directory are read.
                var patternPath = Path.Combine(
                    MediaManager.Instance.LightEffectDirectory.DirectoryPath,
                    Path.GetFileName(_patternFileAttribute));
                var pattern = LightEffectFileService.Load(patternPath);
                var providesIntensity = ErcBasics.LightEffects.LightEffectChannels.HasIntensity(pattern);
                var providesColor = ErcBasics.LightEffects.LightEffectChannels.HasColorOrTemperature(pattern);
                var lightSupportsColor = light.LightType is LightType.RGB or LightType.Monochrome
                    or LightType.CCT or LightType.LED or LightType.Strobe;
                if (light.LightType == LightType.CCT && ErcBasics.LightEffects.LightEffectChannels.HasRgbColor(pattern))
                {
                    AddPatternWarning("This Light only supports white temperatures. RGB colors in this Pattern will be skipped.");
                }
                // The two cases exclude each other. Intensity without colour warns only on
                // colour-capable lights; colour without intensity warns on any light.
                if (providesIntensity && !providesColor && lightSupportsColor)
                {
                    AddPatternWarning("This Pattern does not provide color or color temperature. Make sure the Light color is set before Play Pattern starts.");
                }
                else if (!providesIntensity && providesColor)
                {
                    AddPatternWarning("This Pattern does not provide intensity. Make sure the Light intensity is set before Play Pattern starts.");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A DMX group qualifies on its own; otherwise the light's device must report
        /// DmxApplicable, and a missing channel or device counts as false.
        /// </summary>
        private static bool SupportsPatternPlayback(LightModel light)
        {
            return light.IsDmxGroup || light.DeviceChannel?.Device?.DmxApplicable == true;
        }

        /// <summary>
        /// Appends each warning on a new line so several show together; every assignment notifies
        /// both PatternWarning and HasPatternWarning.
        /// </summary>
        private void AddPatternWarning(string warning)
        {
            PatternWarning = string.IsNullOrWhiteSpace(PatternWarning)
                ? warning
                : PatternWarning + Environment.NewLine + warning;
        }

        /// <summary>
        /// Resets the duration and final frame, then fills them only for a PlayPattern with a
        /// readable pattern file. A frame rate of zero or less, an empty frame list, or any
        /// exception leaves the reset values.
        /// </summary>
        private void UpdatePatternDetails()
        {
            PatternDuration = TimeSpan.Zero;
            PatternFinalFrame = null;

            if (CommandInfo.CommandType != CommandType.PlayPattern ||
                string.IsNullOrWhiteSpace(_patternFileAttribute))
            {
                return;
            }

            try
            {
                var patternPath = Path.Combine(
                    MediaManager.Instance.LightEffectDirectory.DirectoryPath,
                    Path.GetFileName(_patternFileAttribute));
                var pattern = LightEffectFileService.Load(patternPath);
                if (pattern.FrameRate <= 0 || pattern.Frames?.Length == 0)
                {
                    return;
                }

                // Length = frames / (frame rate × speed). For example, 120 frames at 30 fps take 4
                // s, 2 s at speed 2.0 and 8 s at speed 0.5.
                PatternDuration = TimeSpan.FromSeconds(
                    pattern.Frames.Length / (pattern.FrameRate * _speedFactorAttribute));
                // ^1 selects the last frame.
                PatternFinalFrame = pattern.Frames[^1];
            }
            catch
            {
            }
        }

        /// <summary>
        /// Searches all room objects by id, not only lights. Without a match or a channel, the
        /// device becomes null.
        /// </summary>
        private void UpdateDevice()
        {
            var obj = RoomDirector.Instance.ObjectCollection.FirstOrDefault(obj => obj.Id == ObjectId);
            Device = obj?.DeviceChannel?.Device;
        }

        /// <summary>
        /// Which parts a light command changes: Both, only Color (colour or temperature) or only
        /// Brightness. SetLightAttributes sets None when a light command carries neither part.
        /// </summary>
        public enum ColorPropChangeModeType
        {
            None,
            Both,
            Color,
            Brightness,
        }

        /// <summary>
        /// With None, no volume is written and the percentage is not offered; with Volume, the
        /// shared percentage acts as the volume.
        /// </summary>
        public enum VolumePropChangeModeType
        {
            None,
            Volume,
        }
    }
}
