/*
 * Holds the editable state of one timed show command and keeps a WPF editor in step with it
 * through property change notifications. SetAttributes reads the saved name/value attributes for
 * the current command type into private fields and scales them into editor units: fractions become
 * 0–100 percentages and durations become seconds. GetAttributes writes the same fields back out in
 * saved units. EnableAttributes must run after any change of command type, target object or volume
 * mode, because it looks the target up in RoomDirector, recomputes which settings apply, resolves
 * the device and refreshes the file lists and pattern warnings. Setters that touch light values
 * call UpdateResultingColor, so the preview color follows every edit, and media and pattern
 * lengths feed GetEndTime.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Calvavio.ErcBasics.LightEffects;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcBasicsUi.Converters;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.Services;
using Calvavio.ErcPrimitives.Helpers;
using Calvavio.ErcPrimitives.Types;
using Serilog;
using CommandType = Calvavio.ErcBasics.Types.CommandType;

namespace Calvavio.ErcDesigner.DataModels;

#nullable enable

public class CommandModel : INotifyPropertyChanged
{
    /// <summary>
    /// Each instance builds its radio group names from a fresh Guid. WPF radio buttons that share a
    /// GroupName act as one group, so a fixed name would let the buttons of separate command
    /// editors uncheck each other.
    /// </summary>
    public string RgbCctModeRadioGroupName { get; } = $"rgbCctMode_{Guid.NewGuid():N}";
    public string LightChangeRadioGroupName { get; } = $"lightChange_{Guid.NewGuid():N}";
    /// <summary>
    /// Stays null until EnableAttributes finds the target among the external objects, or finds that
    /// the test object is an ExternalObjectModel.
    /// </summary>
    public SmartObjectType? ExternalObjectType => _externalObjectType;

    /// <summary>
    /// True only when a test object was passed to the first constructor; object lookups then use it
    /// instead of RoomDirector.
    /// </summary>
    public bool TestObjectApplicable => _testObject is not null;

    /// <summary>
    /// For these commands _triggerTimeSeconds holds the moment the transition completes, not when
    /// it starts. StopMedia counts only while it also changes volume, so a plain stop keeps its
    /// start time.
    /// </summary>
    internal bool UsesCompletionTime =>
        _commandInfo.CommandType is CommandType.Fade or CommandType.SetRelativeOutputProp or CommandType.FadeVolume
        || (_commandInfo.CommandType == CommandType.StopMedia && _volumePropChangeMode == VolumePropChangeModeType.Volume);

    /// <summary>
    /// The amount subtracted from _triggerTimeSeconds to get the start. It is zero for commands
    /// that act at a single instant.
    /// </summary>
    private double TriggerOffset => UsesCompletionTime ? _durationAttribute : 0.0;

    /// <summary>
    /// For example, a trigger of 14 s with a 4 s smooth duration gives a start of 10 s. Math.Max
    /// keeps a duration longer than the trigger time from producing a negative start, so a 3 s
    /// trigger with a 5 s duration gives 0.
    /// </summary>
    public TimeSpan CommandPointInTime => TimeSpan.FromSeconds(Math.Max(0.0, _triggerTimeSeconds - TriggerOffset));

    /// <summary>
    /// Used with a test object and no object id, so the trigger time stays zero. Type defaults are
    /// applied before applicability is computed. UseDefaultLightUnit runs after EnableAttributes
    /// because it needs ByteValueApplicable.
    /// </summary>
    public CommandModel(ObjectModel? testObject, CommandType commandType)
    {
        _testObject = testObject;
        _objectId = null;
        _commandInfo = CommandInfoHelper.CommandInfoList[commandType];
        ApplyDefaultSettings(commandType);
        EnableAttributes();
        UseDefaultLightUnit(commandType);
        UpdateResultingColor();
    }

    /// <summary>
    /// Places a new command at cmdPointInTime. No Duration exists yet, so the trigger time equals
    /// the start time until a duration is set.
    /// </summary>
    public CommandModel(CommandType commandType, string objectId, TimeSpan cmdPointInTime)
    {
        _objectId = objectId;
        _commandInfo = CommandInfoHelper.CommandInfoList[commandType];
        _triggerTimeSeconds = cmdPointInTime.TotalSeconds;
        ApplyDefaultSettings(commandType);
        EnableAttributes();
        UseDefaultLightUnit(commandType);
        UpdateResultingColor();
    }

    /// <summary>
    /// Rebuilds a saved command. Defaults are not applied and the light unit is not reset, so the
    /// values and the byte/percent choice come only from the attributes.
    /// </summary>
    public CommandModel(CommandType commandType, string objectId, TimeSpan cmdPointInTime, TimeSpan mediaDuration, IEnumerable<AttributeModel> attributes)
    {
        _objectId = objectId;
        _commandInfo = CommandInfoHelper.CommandInfoList[commandType];
        _mediaDuration = mediaDuration;
        _triggerTimeSeconds = cmdPointInTime.TotalSeconds;
        // The trigger time is set first because SetDurationAttribute adds the duration onto it.
        // Loading runs before EnableAttributes so that the applicability switches see the loaded
        // modes. It can throw ArgumentException for conflicting or out-of-range light values,
        // which aborts construction.
        SetAttributes(attributes);
        EnableAttributes();
        // SetMediaFileAttribute writes the field directly, so loading triggered no duration
        // lookup. A non-zero media duration passed in is kept; otherwise one is requested once the
        // external object type is known.
        if (_externalObjectType.HasValue && MediaDuration == TimeSpan.Zero)
        {
            UpdateMediaDuration();
        }

        UpdateResultingColor();
    }

    /// <summary>
    /// Reads only the attributes the current command type uses, and null is treated as an empty
    /// list. Attributes that are absent or have the wrong type leave their fields at the current
    /// values. Each call that finds a Duration on a completion-time command adds it to
    /// _triggerTimeSeconds again.
    /// </summary>
    public void SetAttributes(IEnumerable<AttributeModel> attributes)
    {
        var attributeArray = attributes?.ToArray() ?? [];
        switch (CommandInfo.CommandType)
        {
            case CommandType.EvaluateJs:
                SetParamAttribute(attributeArray, "Param");
                break;

            case CommandType.SetValue:
                SetValueAttribute(attributeArray, "Value");
                break;

            case CommandType.Pulse:
                SetDurationAttribute(attributeArray);
                break;

            case CommandType.PulseOutputRepeating:
                SetDurationAttribute(attributeArray);
                SetDuration2Attribute(attributeArray);
                break;

            case CommandType.SetValues:
                SetLightAttributes(attributeArray);
                break;

            case CommandType.Fade:
                SetLightAttributes(attributeArray);
                SetDurationAttribute(attributeArray);
                break;

            case CommandType.PlayLightPattern:
                SetPatternFileAttribute(attributeArray);
                SetLoopAttribute(attributeArray);
                ReadLightValue(attributeArray);
                // The speed factor is read only as a double and stored clamped to 0.5–2.0, the
                // same range the SpeedFactorAttribute setter enforces. For example, 3.0 becomes
                // 2.0 and 0.25 becomes 0.5.
                if (TryGetAttribute(attributeArray, "SpeedFactor", out double speedFactor))
                {
                    _speedFactorAttribute = Math.Clamp(speedFactor, 0.5, 2.0);
                }
                // Needed here because the pattern file and speed fields were set directly,
                // bypassing the setters that normally recompute the pattern length and final
                // frame.
                UpdatePatternDetails();
                break;

            case CommandType.SetRelativeOutput:
                SetPercentageAttribute(attributeArray, "Proportion");
                break;

            case CommandType.SetRelativeOutputProp:
                SetPercentageAttribute(attributeArray, "Proportion");
                SetDurationAttribute(attributeArray);
                break;

            case CommandType.PlayMedia:
                // Volume is read first so that VolumePropChangeMode is settled. If no Volume
                // attribute exists, the command switches to no volume change.
                SetVolumeAttribute(attributeArray);
                SetMediaFileAttribute(attributeArray);
                SetPositionAttribute(attributeArray);
                SetLoopAttribute(attributeArray);
                break;

            case CommandType.StopMedia:
                // The order matters here. SetVolumeAttribute sets VolumePropChangeMode first, and
                // SetDurationAttribute then checks UsesCompletionTime, which for StopMedia depends
                // on that mode. Without a Volume attribute, the duration does not move the trigger
                // time.
                SetVolumeAttribute(attributeArray);
                SetDurationAttribute(attributeArray);
                break;

            case CommandType.FadeVolume:
                // FadeVolume keeps its target volume in the shared percentage field and leaves
                // VolumePropChangeMode untouched.
                SetPercentageAttribute(attributeArray, "Volume");
                SetDurationAttribute(attributeArray);
                break;

            case CommandType.SetDuckLevel:
                // The duck level uses its own second percentage field, so it never shares storage
                // with volume or intensity.
                SetPercentage2Attribute(attributeArray, "Level");
                break;

            case CommandType.ShowImage:
                SetMediaFileAttribute(attributeArray);
                break;

            case CommandType.ShowText:
                SetParamAttribute(attributeArray, "Text");
                break;

            case CommandType.SimpleAudioOpenChannel:
                SetVolumeAttribute(attributeArray);
                SetParamAttribute(attributeArray, "AudioPlayerChannel");
                break;

            case CommandType.Execute:
                SetParamAttribute(attributeArray, "Param");
                break;

            // Both scene types are read the same way. The DMX variant is told apart later, by the
            // command type or by the external object type.
            case CommandType.PlayScene:
            case CommandType.PlayDmxScene:
                SetParamAttribute(attributeArray, "Scene");
                SetDurationAttribute(attributeArray);
                break;

            case CommandType.StartOperation:
                // The repeat count shares _valueAttribute with SetValue.
                SetValueAttribute(attributeArray, "RepeatCount");
                SetDurationAttribute(attributeArray);
                break;
        }
    }

    /// <summary>
    /// Builds the light settings from up to three attributes and derives ColorPropChangeMode from
    /// which of them were present. A Temperature of 0.45 becomes 45 on the internal scale. When
    /// both Temperature and Color exist, both are stored, but Color is read last, so RGB mode wins.
    /// </summary>
    private void SetLightAttributes(IReadOnlyCollection<AttributeModel> attributes)
    {
        bool hasIntensity = ReadLightValue(attributes);
        bool hasColor = false;

        if (TryGetAttribute(attributes, "Temperature", out double temperature))
        {
            _temperatureAttribute = temperature * 100.0;
            _rgbCctModeIsColor = false;
            hasColor = true;
        }

        if (TryGetAttribute(attributes, "Color", out System.Drawing.Color color))
        {
            // SetColorAttribute keeps only hue and saturation and rebuilds the color at full
            // brightness.
            SetColorAttribute(color.ToMediaColor());
            _rgbCctModeIsColor = true;
            hasColor = true;
        }

        // Intensity plus color gives Both, color alone gives Color, intensity alone gives
        // Brightness, and neither gives None. The setter re-runs EnableLightAttributes and the
        // preview only when the mode actually changes.
        ColorPropChangeMode = hasIntensity switch
        {
            true when hasColor => ColorPropChangeModeType.Both,
            true when hasColor is false => ColorPropChangeModeType.Brightness,
            false when hasColor => ColorPropChangeModeType.Color,
            _ => ColorPropChangeModeType.None
        };
    }

    /// <summary>
    /// Reads the light level as either a 0–255 ByteValue or an Intensity fraction, and returns
    /// whether either was found. It throws on two level attributes in any combination, or on a
    /// ByteValue that is not a boxed int or lies outside 0–255. For example, a ByteValue of 300, or
    /// of 12.0 stored as a double, both throw.
    /// </summary>
    private bool ReadLightValue(IReadOnlyCollection<AttributeModel> attributes)
    {
        if (attributes.Count(x => x.Attribute == "Intensity" || x.Attribute == "ByteValue") > 1)
        {
            throw new ArgumentException("A light command cannot contain both Intensity and ByteValue, or duplicate values.");
        }

        // TryGetAttribute matches the boxed type exactly, so only an int value sets byte mode.
        _useByteValue = TryGetAttribute(attributes, "ByteValue", out int byteValue);
        if (attributes.Any(x => x.Attribute == "ByteValue")
            && (!_useByteValue || byteValue < 0 || byteValue > 255))
        {
            throw new ArgumentException("ByteValue must be a whole integer between 0 and 255.");
        }

        // When no byte value is present, _byteValue keeps its previous value.
        if (_useByteValue)
        {
            _byteValue = byteValue;
        }

        // Intensity is consulted only when no byte value was read; a value of 0.4 becomes 40.
        return _useByteValue || SetPercentageAttribute(attributes, "Intensity");
    }

    /// <summary>
    /// Writes the level in the model's current unit: a ByteValue int, or Intensity as a fraction,
    /// so 65% is written as 0.65. Byte mode throws when the current target does not support byte
    /// values.
    /// </summary>
    private AttributeModel CreateLightValueAttribute()
    {
        if (_useByteValue)
        {
            if (!ByteValueApplicable || _byteValue is < 0 or > 255)
            {
                throw new InvalidOperationException("ByteValue must be an integer between 0 and 255 for a light value.");
            }

            return CreateAttribute("ByteValue", _byteValue);
        }

        return CreateAttribute("Intensity", _percentageAttribute / 100.0);
    }

    /// <summary>
    /// Whether Volume is present alone decides VolumePropChangeMode, and that setter re-runs
    /// EnableAttributes.
    /// </summary>
    private bool SetVolumeAttribute(IReadOnlyCollection<AttributeModel> attributes)
    {
        bool hasVolume = SetPercentageAttribute(attributes, "Volume");
        VolumePropChangeMode = hasVolume ? VolumePropChangeModeType.Volume : VolumePropChangeModeType.None;
        return hasVolume;
    }

    /// <summary>
    /// Converts a fraction to the 0–100 scale in the shared _percentageAttribute, which intensity,
    /// proportion and volume all use; 0.75 becomes 75. Values outside 0–1 pass through unclamped.
    /// </summary>
    private bool SetPercentageAttribute(IReadOnlyCollection<AttributeModel> attributes, string attributeName)
    {
        if (TryGetAttribute(attributes, attributeName, out double value))
        {
            _percentageAttribute = value * 100.0;
            return true;
        }

        return false;
    }

    private void SetPercentage2Attribute(IReadOnlyCollection<AttributeModel> attributes, string attributeName)
    {
        if (TryGetAttribute(attributes, attributeName, out double value))
        {
            _percentage2Attribute = value * 100.0;
        }
    }

    private void SetValueAttribute(IReadOnlyCollection<AttributeModel> attributes, string attributeName)
    {
        if (TryGetAttribute(attributes, attributeName, out int value))
        {
            _valueAttribute = value;
        }
    }

    /// <summary>
    /// Durations are kept as seconds. For completion-time commands the trigger time moves forward
    /// by the duration, so it marks the end of the transition: a start of 10 s with a 4 s Duration
    /// gives 14 s. TriggerOffset depends on the volume mode, so that mode must already be set.
    /// </summary>
    private void SetDurationAttribute(IReadOnlyCollection<AttributeModel> attributes)
    {
        if (TryGetAttribute(attributes, "Duration", out TimeSpan value))
        {
            _durationAttribute = value.TotalSeconds;
            _triggerTimeSeconds += TriggerOffset;
        }
    }

    private void SetDuration2Attribute(IReadOnlyCollection<AttributeModel> attributes)
    {
        if (TryGetAttribute(attributes, "Duration2", out TimeSpan value))
        {
            _durationAttribute2 = value.TotalSeconds;
        }
    }

    private void SetPositionAttribute(IReadOnlyCollection<AttributeModel> attributes)
    {
        if (TryGetAttribute(attributes, "Position", out TimeSpan value))
        {
            _positionAttribute = value.TotalSeconds;
        }
    }

    private void SetMediaFileAttribute(IReadOnlyCollection<AttributeModel> attributes)
    {
        if (TryGetAttribute(attributes, "MediaFile", out string? value))
        {
            _mediaFileAttribute = value;
        }
    }

    private void SetPatternFileAttribute(IReadOnlyCollection<AttributeModel> attributes)
    {
        if (TryGetAttribute(attributes, "PatternFile", out string? value))
        {
            _patternFileAttribute = value;
        }
    }

    /// <summary>
    /// Param, Text, Scene and AudioPlayerChannel all land in _paramAttribute, so each command keeps
    /// only one of them. A stored null leaves the field unchanged, because a null value never
    /// matches the type test.
    /// </summary>
    private void SetParamAttribute(IReadOnlyCollection<AttributeModel> attributes, string attributeName)
    {
        if (TryGetAttribute(attributes, attributeName, out string? value))
        {
            _paramAttribute = value;
        }
    }

    private void SetLoopAttribute(IReadOnlyCollection<AttributeModel> attributes)
    {
        if (TryGetAttribute(attributes, "Loop", out bool value))
        {
            _loopMediaAttribute = value;
        }
    }

    /// <summary>
    /// Takes the first attribute whose name matches exactly (ordinal and case-sensitive) and
    /// ignores later duplicates. The match counts only if its value is of type T. A null value, or
    /// a boxed value of another type such as a long when int is asked for, yields false and
    /// default.
    /// </summary>
    private static bool TryGetAttribute<T>(IEnumerable<AttributeModel> attributes, string attributeName, out T value)
    {
        if (attributes.FirstOrDefault(a => a.Attribute == attributeName)?.Value is T typedValue)
        {
            value = typedValue;
            return true;
        }

        value = default!;
        return false;
    }

    // Danger, this modifies the command default properties, not the object!!!!
    // Just to be called on creation time of a command, for a specific object model.
    // It can also be called when changing the command type for a existing object, before it gets assigned to a command.
    private void ApplyDefaultSettings(CommandType commandType)
    {
        // The hue and saturation setters rebuild ColorAttribute from both values. The default is
        // therefore hue 36 at 70% saturation and full brightness, with the light at 30%.
        if (commandType is CommandType.SetValues or CommandType.Fade)
        {
            PercentageAttribute = 30.0;
            ColorHueValue = 36.0;
            ColorSaturationValue = 70.0;
        }
        else if (commandType == CommandType.PlayLightPattern)
        {
            // Pattern defaults are percent mode at 100% master intensity, no loop and normal
            // speed.
            RestoreLightValue(null, 1.0);
            LoopMediaAttribute = false;
            SpeedFactorAttribute = 1.0;
        }
    }

    /// <summary>
    /// Does nothing when neither the type nor the object changes. The ObjectId setter already runs
    /// EnableAttributes with the old type, and EnableAttributes then runs again for the new type.
    /// </summary>
    public void ChangeTypeAndObject(CommandType commandType, string objectId)
    {
        if (objectId != ObjectId || commandType != CommandInfo.CommandType)
        {
            var previousCommandType = CommandInfo.CommandType;
            // Captured before the object changes, because EnableAttributes recomputes
            // _byteValueApplicable.
            var byteValueApplicable = ByteValueApplicable;
            ObjectId = objectId;
            CommandInfo = CommandInfoHelper.CommandInfoList[commandType];
            // Defaults apply only when switching into PlayLightPattern from another type, not when an
            // existing pattern command merely changes its object.
            var patternSelected = previousCommandType != commandType && commandType == CommandType.PlayLightPattern;
            if (patternSelected)
            {
                ApplyDefaultSettings(commandType);
            }
            EnableAttributes();
            // The byte unit is forced only when entering a pattern, when coming from a type
            // without a light value, or when the previous target lacked byte support. Moving from
            // SetValues to Fade on a byte-capable light therefore keeps the chosen
            // unit.
            if (patternSelected || !IsLightValueCommand(previousCommandType) || !byteValueApplicable)
            {
                UseDefaultLightUnit(commandType);
            }
        }
    }

    private static bool IsLightValueCommand(CommandType type) =>
        type is CommandType.SetValues or CommandType.Fade or CommandType.PlayLightPattern;

    /// <summary>
    /// Only ever switches byte mode on and never off. The UseByteValue setter converts the current
    /// percentage, so 30% becomes 77.
    /// </summary>
    private void UseDefaultLightUnit(CommandType type)
    {
        if (ByteValueApplicable && IsLightValueCommand(type))
        {
            UseByteValue = true;
        }
    }

    /// <summary>
    /// Resets every applicability flag to false and then sets only those that fit the current type.
    /// Afterwards it refreshes the device, the light-value bindings and the pattern warning.
    /// EnableLightAttributes relies on the flags having been cleared first.
    /// </summary>
    public void EnableAttributes()
    {
        // The pattern file list is rebuilt on every call, and it is cleared when the type is not
        // PlayLightPattern.
        SetPatternFileCollection();
        // With a test object, the cast yields null unless the object is an ExternalObjectModel,
        // which leaves the external type unset.
        var externalObjectModel = _testObject is null ? RoomDirector.Instance.ExternalObjectViewModel.ItemCollection.FirstOrDefault(obj => obj.Id == ObjectId) : _testObject as ExternalObjectModel;
        // The media list and the scene flags are refreshed only when the external type changes, so
        // repeated calls do not rebuild the media view.
        if (_externalObjectType != externalObjectModel?.ObjectType)
        {
            _externalObjectType = externalObjectModel?.ObjectType;
            SetMediaFileCollection();
            NotifyPropertyChanged(nameof(IsPlaySceneCommand));
            NotifyPropertyChanged(nameof(IsPlayDmxSceneCommand));
        }

        // A PlayDmxScene aimed at a DMX scene object is stored as PlayScene. IsPlayDmxSceneCommand
        // still reports true through the external object type, so the Duration is saved either
        // way.
        if (CommandInfo.CommandType == CommandType.PlayDmxScene && _externalObjectType == SmartObjectType.DmxSceneController)
        {
            CommandInfo = CommandInfoHelper.CommandInfoList[CommandType.PlayScene];
        }

        TemperatureAttributeApplicable = false;
        ColorAttributeApplicable = false;
        PercentageAttributeApplicable = false;
        IsFunctionLight = false;
        _byteValueApplicable = false;
        IsDmxTypeRgb = false;
        IsDmxTypeRgbCct = false;
        CanEnableVolumeChange = false;

        // Switches on the field, which already holds any PlayScene replacement made above.
        switch (_commandInfo.CommandType)
        {
            // A DMX scene light's editor takes the light's own values, as SetValues does.
            case CommandType.StaticLight:
            case CommandType.SetValues:
                EnableLightAttributes();
                break;
            case CommandType.Fade:
                EnableLightAttributes();
                break;
            case CommandType.PlayLightPattern:
                _byteValueApplicable = true;
                PercentageAttributeApplicable = true;
                break;
            case CommandType.SetRelativeOutput:
                PercentageAttributeApplicable = true;
                break;
            case CommandType.SetRelativeOutputProp:
                PercentageAttributeApplicable = true;
                break;
            case CommandType.PlayMedia:
                CanEnableVolumeChange = true;
                // Volume is editable only while the volume mode is Volume. With None, the
                // percentage is hidden and AddVolumeAttribute writes nothing.
                PercentageAttributeApplicable = VolumePropChangeMode == VolumePropChangeModeType.Volume;
                break;
            case CommandType.StopMedia:
                CanEnableVolumeChange = true;
                PercentageAttributeApplicable = VolumePropChangeMode == VolumePropChangeModeType.Volume;
                break;
            case CommandType.SimpleAudioOpenChannel:
                CanEnableVolumeChange = true;
                PercentageAttributeApplicable = VolumePropChangeMode == VolumePropChangeModeType.Volume;
                break;

            case CommandType.FadeVolume:
                PercentageAttributeApplicable = true;
                break;
        }

        // The device and the notifications come after the flags, so the preview and the unit
        // bindings see the new state.
        UpdateDevice();
        NotifyPropertyChanged(nameof(ByteValueApplicable));
        NotifyPropertyChanged(nameof(ShowByteValueChoice));
        NotifyPropertyChanged(nameof(ByteMaximum));
        NotifyPropertyChanged(nameof(UseByteValue));
        NotifyPropertyChanged(nameof(UsePercentage));
        NotifyPropertyChanged(nameof(LightValueRange));
        NotifyPropertyChanged(nameof(LightValueLabel));
        UpdatePatternWarning();
    }

    /// <summary>
    /// Sets the applicability flags for light commands from the target light's type and
    /// ColorPropChangeMode. Flags this method does not assign keep their current values.
    /// EnableAttributes clears them first, but the ColorPropChangeMode and RgbCctModeIsColor
    /// setters call this method directly. If no light is found, nothing is set.
    /// </summary>
    private void EnableLightAttributes()
    {
        var light = _testObject is null ? RoomDirector.Instance.ObjectCollection.OfType<LightModel>().FirstOrDefault(light => light.Id == _objectId) : _testObject as LightModel;
        if (light is not null)
        {
            IsFunctionLight = light.LightType is LightType.Function;
            // Relay lights are the only type without byte values. A Relay matches no case below,
            // so nothing becomes editable for it.
            _byteValueApplicable = light.LightType != LightType.Relay;
            switch (light.LightType)
            {
                case LightType.RgbCct:
                    IsDmxTypeRgb = true;
                    IsDmxTypeRgbCct = true;

                    // An RGB+CCT light offers either the RGB color or the white temperature, never
                    // both, as chosen by RgbCctModeIsColor. The None mode matches no case.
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

                case LightType.Cct:
                case LightType.HueWhite:
                    // CCT-only lights cannot take RGB, so temperature mode is forced. If that
                    // value changes, its setter re-enters this method once more.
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

                // RGBW and RGBW+CCT lights are treated like RGB here: only the color is offered,
                // never the temperature; so are the Hue colour lights.
                case LightType.Rgb:
                case LightType.RgbW:
                case LightType.Hue:
                case LightType.HueGradient:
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

                case LightType.Dimmer:
                case LightType.Function:
                    PercentageAttributeApplicable = true;
                    break;
            }
        }
    }

    // Gives a list of attributes that are applicable to the selected command
    public IEnumerable<AttributeModel> GetAttributes()
    {
        // Values go out in saved units, so SetAttributes can read the result back: percentages
        // become fractions (75 becomes 0.75) and seconds become TimeSpan. Null strings are written
        // as null, except for EvaluateJs, which writes an empty string.
        List<AttributeModel> attributes = [];

        switch (CommandInfo.CommandType)
        {
            case CommandType.EvaluateJs:
                attributes.Add(CreateAttribute("Param", _paramAttribute ?? String.Empty));
                break;

            case CommandType.SetValue:
                attributes.Add(CreateAttribute("Value", _valueAttribute));
                break;

            case CommandType.Pulse:
                attributes.Add(CreateDurationAttribute());
                break;

            case CommandType.PulseOutputRepeating:
                attributes.Add(CreateDurationAttribute());
                attributes.Add(CreateAttribute("Duration2", TimeSpan.FromSeconds(_durationAttribute2)));
                break;

            case CommandType.SetValues:
                AddLightAttributes(attributes);
                break;

            case CommandType.Fade:
                // The Duration written is the transition length in seconds. The trigger time
                // itself is not an attribute.
                AddLightAttributes(attributes);
                attributes.Add(CreateDurationAttribute());
                break;

            case CommandType.PlayLightPattern:
                attributes.Add(CreateAttribute("PatternFile", _patternFileAttribute));
                attributes.Add(CreateAttribute("Loop", _loopMediaAttribute));
                // Can throw InvalidOperationException when byte mode is on for a target without
                // byte support.
                attributes.Add(CreateLightValueAttribute());
                attributes.Add(CreateAttribute("SpeedFactor", _speedFactorAttribute));
                break;

            case CommandType.SetRelativeOutput:
                attributes.Add(CreateAttribute("Proportion", _percentageAttribute / 100.0));
                break;

            case CommandType.SetRelativeOutputProp:
                attributes.Add(CreateAttribute("Proportion", _percentageAttribute / 100.0));
                attributes.Add(CreateDurationAttribute());
                break;

            case CommandType.PlayMedia:
                AddVolumeAttribute(attributes);
                attributes.Add(CreateAttribute("MediaFile", _mediaFileAttribute));
                attributes.Add(CreateAttribute("Position", TimeSpan.FromSeconds(_positionAttribute)));
                attributes.Add(CreateAttribute("Loop", _loopMediaAttribute));
                break;

            case CommandType.StopMedia:
                AddVolumeAttribute(attributes);
                attributes.Add(CreateDurationAttribute());
                break;

            case CommandType.FadeVolume:
                attributes.Add(CreateAttribute("Volume", _percentageAttribute / 100.0));
                attributes.Add(CreateDurationAttribute());
                break;

            case CommandType.SetDuckLevel:
                attributes.Add(CreateAttribute("Level", _percentage2Attribute / 100.0));
                break;

            case CommandType.ShowImage:
                attributes.Add(CreateAttribute("MediaFile", _mediaFileAttribute));
                break;

            case CommandType.ShowText:
                attributes.Add(CreateAttribute("Text", _paramAttribute));
                break;

            case CommandType.SimpleAudioOpenChannel:
                AddVolumeAttribute(attributes);
                attributes.Add(CreateAttribute("AudioPlayerChannel", _paramAttribute));
                break;

            case CommandType.Execute:
                attributes.Add(CreateAttribute("Param", _paramAttribute));
                break;

            case CommandType.PlayScene:
            case CommandType.PlayDmxScene:
                attributes.Add(CreateAttribute("Scene", _paramAttribute));
                // The Duration is saved only for DMX scenes, including a PlayScene whose object is
                // a DMX scene.
                if (IsPlayDmxSceneCommand)
                {
                    attributes.Add(CreateDurationAttribute());
                }
                break;

            case CommandType.StartOperation:
                attributes.Add(CreateAttribute("RepeatCount", _valueAttribute));
                attributes.Add(CreateDurationAttribute());
                break;
        }

        return attributes;
    }

    private static AttributeModel CreateAttribute(string attribute, object? value) => new()
    {
        Attribute = attribute,
        Value = value
    };

    /// <summary>
    /// Converts seconds to a TimeSpan, so 2.5 becomes 2.5 s.
    /// </summary>
    private AttributeModel CreateDurationAttribute() => CreateAttribute("Duration", TimeSpan.FromSeconds(_durationAttribute));

    /// <summary>
    /// Each part is written only if it applies to the light, and Temperature and Color are also
    /// left out in Brightness mode. A temperature of 45 on the internal scale is saved as 0.45.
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
            // Alpha is forced to 255, so the saved color is always opaque whatever the media
            // color's alpha was.
            var color = System.Drawing.Color.FromArgb(255, _colorAttribute.R, _colorAttribute.G, _colorAttribute.B);
            attributes.Add(CreateAttribute("Color", color));
        }
    }

    private void AddVolumeAttribute(List<AttributeModel> attributes)
    {
        if (_percentageAttributeApplicable)
        {
            attributes.Add(CreateAttribute("Volume", _percentageAttribute / 100.0));
        }
    }

    // Calculates the time when the command ends, based on its time and media length
    public TimeSpan GetEndTime()
    {
        // Starts from TriggerTimeSeconds, which for smooth commands is already the completion
        // time; other types return it unchanged. For media, a trigger of 10 s with a 60 s file
        // started at 15 s ends at 10 + 60 − 15 = 55 s.
        TimeSpan endTime = TimeSpan.FromSeconds(TriggerTimeSeconds);

        if (CommandInfo.CommandType == CommandType.PlayMedia)
        {
            endTime += _mediaDuration - TimeSpan.FromSeconds(_positionAttribute);
        }
        else if (CommandInfo.CommandType == CommandType.PlayLightPattern)
        {
            // The pattern length already includes the speed factor.
            endTime += _patternDuration;
        }
        else if (IsPlayDmxSceneCommand)
        {
            // A DMX scene ends when its fade duration has elapsed.
            endTime += TimeSpan.FromSeconds(DurationAttribute);
        }

        return endTime;
    }

    public string? ObjectId
    {
        get => _objectId;
        set
        {
            // Changing the object re-runs EnableAttributes, so applicability, device and file
            // lists follow the new target.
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
            if (!ReferenceEquals(_device, value))
            {
                _device = value;
                NotifyPropertyChanged(nameof(Device));
            }
        }
    }
    public CommandInfoModel CommandInfo
    {
        get => _commandInfo;
        // Changed only by ChangeTypeAndObject or by the PlayScene substitution in
        // EnableAttributes. Every change re-announces all derived command-type flags.
        private set
        {
            if (!ReferenceEquals(value, _commandInfo))
            {
                _commandInfo = value;
                NotifyPropertyChanged(nameof(CommandInfo));
                NotifyCommandTypePropertiesChanged();
            }
        }
    }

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
        NotifyPropertyChanged(nameof(IsPlayDmxSceneCommand));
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

    public string? AttributesOverview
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
    /// Duration edits do not adjust this value. For completion-time commands it holds the end of
    /// the transition.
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

    /// <summary>
    /// Edits arrive through the hue and saturation setters, SetColorAttribute or RestoreLightColor.
    /// Each change refreshes the preview.
    /// </summary>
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

    public double ColorHueValue
    {
        get => _colorHueValue;
        set
        {
            if (_colorHueValue != value)
            {
                _colorHueValue = value;
                NotifyPropertyChanged(nameof(ColorHueValue));
                // The hue swatch is always fully saturated at full value. ColorAttribute combines
                // the hue with the current saturation at full value, and its setter already
                // refreshes the preview.
                ColorOnlyHue = ColorHelper.ColorFromHSV(ColorHueValue, 1.0, 1.0).ToMediaColor();
                ColorAttribute = ColorHelper.ColorFromHSV(ColorHueValue, ColorSaturationValue / 100.0, 1.0).ToMediaColor();
                UpdateResultingColor();
            }
        }
    }

    public double ColorSaturationValue
    {
        get => _colorSaturationValue;
        set
        {
            if (_colorSaturationValue != value)
            {
                _colorSaturationValue = value;
                NotifyPropertyChanged(nameof(ColorSaturationValue));
                // The hue swatch does not depend on saturation, so only ColorAttribute is rebuilt.
                ColorAttribute = ColorHelper.ColorFromHSV(ColorHueValue, ColorSaturationValue / 100.0, 1.0).ToMediaColor();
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
    /// Validation applies only to DMX scenes, whose duration extends GetEndTime. Their duration
    /// must be finite, non-negative and small enough that the trigger time plus the duration still
    /// fits in a TimeSpan. Setting the duration here does not move TriggerTimeSeconds the way
    /// loading does.
    /// </summary>
    public double DurationAttribute
    {
        get => _durationAttribute;
        set
        {
            if (IsPlayDmxSceneCommand)
            {
                if (!double.IsFinite(value) || value < 0.0 || value >= TimeSpan.MaxValue.TotalSeconds - TriggerTimeSeconds)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), "Enter a valid non-negative fade duration in seconds.");
                }
            }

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

    public double SpeedFactorAttribute
    {
        get => _speedFactorAttribute;
        set
        {
            // Clamped before the comparison, so setting 3.0 twice stores 2.0 and raises one
            // notification.
            double speedFactor = Math.Clamp(value, 0.5, 2.0);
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
    /// Also stays visible while byte mode is on for a target that no longer supports it, so the
    /// user can switch back to percent.
    /// </summary>
    public bool ShowByteValueChoice => ByteValueApplicable || UseByteValue;

    public bool ByteValueApplicable => _byteValueApplicable;

    /// <summary>
    /// The upper bound for byte values and the divisor in byte-to-percent conversions.
    /// </summary>
    public int ByteMaximum => 255;

    public bool UsePercentage => !UseByteValue;

    public string LightValueLabel => IsPlayPatternCommand ? "Master intensity" : "Value";

    public string LightValueRange => UseByteValue ? "(0–255)" : "(0–100%)";

    /// <summary>
    /// Switching units converts the value so the light level stays about the same. For example, 30%
    /// becomes round(76.5) = 77, and 77 converts back to 30.196%, so a round trip can shift the
    /// percentage slightly. Turning byte mode on throws when the target lacks byte support.
    /// </summary>
    public bool UseByteValue
    {
        get => _useByteValue;
        set
        {
            if (_useByteValue == value)
            {
                return;
            }

            if (value)
            {
                if (!ByteValueApplicable)
                {
                    throw new InvalidOperationException("This light does not support ByteValue.");
                }

                _byteValue = ToLightByteValue(_percentageAttribute);
            }
            else
            {
                _percentageAttribute = (double)_byteValue / ByteMaximum * 100.0;
            }

            _useByteValue = value;
            NotifyPropertyChanged(nameof(UseByteValue));
            NotifyPropertyChanged(nameof(UsePercentage));
            NotifyPropertyChanged(nameof(LightValueRange));
            NotifyPropertyChanged(nameof(ShowByteValueChoice));
            NotifyPropertyChanged(nameof(ByteValue));
            NotifyPropertyChanged(nameof(PercentageAttribute));
            NotifyPropertyChanged(nameof(LightPercentage));
            UpdateResultingColor();
        }
    }

    /// <summary>
    /// Clamps to 0–100, scales to 0–255 and rounds halves away from zero: 30 gives 77, 150 gives
    /// 255 and −5 gives 0.
    /// </summary>
    internal static int ToLightByteValue(double percentage) =>
        (int)Math.Round(Math.Clamp(percentage, 0.0, 100.0) / 100.0 * 255, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Rounds halves away from zero after clamping: 49.5 gives 50 and 101 gives 100.
    /// </summary>
    internal static int ToWholeLightPercentage(double percentage) =>
        (int)Math.Round(Math.Clamp(percentage, 0.0, 100.0), MidpointRounding.AwayFromZero);

    /// <summary>
    /// An integer view of the percentage for the editor. Reading rounds the value; writing accepts
    /// only 0–100 and stores a whole number.
    /// </summary>
    public int LightPercentage
    {
        get => ToWholeLightPercentage(PercentageAttribute);
        set
        {
            if (value is < 0 or > 100)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            PercentageAttribute = value;
        }
    }

    /// <summary>
    /// Checked against 0–255. It changes only the stored byte, never the unit.
    /// </summary>
    public int ByteValue
    {
        get => _byteValue;
        set
        {
            if (value is < 0 || value > ByteMaximum)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            if (_byteValue != value)
            {
                _byteValue = value;
                NotifyPropertyChanged(nameof(ByteValue));
                UpdateResultingColor();
            }
        }
    }

    /// <summary>
    /// Writes the fields directly, bypassing the UseByteValue setter, so there is no applicability
    /// check and no unit conversion; intensity is a 0–1 fraction. Passing null selects percent mode
    /// and zeroes the byte. Passing 128 with 0.5 keeps both 128 and 50%.
    /// </summary>
    public void RestoreLightValue(int? byteValue, double intensity)
    {
        _useByteValue = byteValue.HasValue;
        _byteValue = byteValue ?? 0;
        _percentageAttribute = intensity * 100.0;
        NotifyPropertyChanged(nameof(UseByteValue));
        NotifyPropertyChanged(nameof(UsePercentage));
        NotifyPropertyChanged(nameof(LightValueRange));
        NotifyPropertyChanged(nameof(LightValueLabel));
        NotifyPropertyChanged(nameof(ShowByteValueChoice));
        NotifyPropertyChanged(nameof(ByteValue));
        NotifyPropertyChanged(nameof(PercentageAttribute));
        NotifyPropertyChanged(nameof(LightPercentage));
        UpdateResultingColor();
    }

    /// <summary>
    /// Unlike LightPercentage, this setter has no range check. The value is shared by intensity,
    /// proportion and volume.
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
                NotifyPropertyChanged(nameof(LightPercentage));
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

    /// <summary>
    /// Kept on a 0–100 scale and saved as value/100.
    /// </summary>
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
                if (IsEnableInputCommand)
                {
                    // The audio channel picker reads the same field, so it is told to refresh too.
                    NotifyPropertyChanged(nameof(SelectedAudioPlayerChannel));
                }
            }
        }
    }

    /// <summary>
    /// Mirrors ParamAttribute for the audio channel picker. Empty selections and non-SimpleAudioOpenChannel
    /// commands are ignored, so clearing the picker never erases the stored channel.
    /// </summary>
    public string? SelectedAudioPlayerChannel
    {
        get => ParamAttribute;
        set
        {
            if (IsEnableInputCommand && !string.IsNullOrEmpty(value))
            {
                ParamAttribute = value;
            }
        }
    }

    /// <summary>
    /// Builds the picker's channel names: audio player channels that carry audio objects on the
    /// same audio box as the target, plus the current selection so it always appears. Blanks are
    /// dropped, exact duplicates are removed and the rest is sorted ignoring case, so "b", "A", "b"
    /// and current "c" give A, b, c. Non-SimpleAudioOpenChannel commands get an empty list.
    /// </summary>
    internal string[] GetAudioPlayerChannels()
    {
        if (!IsEnableInputCommand)
        {
            return [];
        }

        var room = RoomDirector.Instance;
        var ownerObject = _testObject ?? room.ExternalObjectViewModel.ItemCollection.FirstOrDefault(item => item.Id == ObjectId);
        var audioBox = ownerObject?.DeviceChannel?.Device;
        var additionalChannels = audioBox?.DeviceType == DeviceType.CalvavioAudioBox
            ? room.DeviceViewModel.ChannelCollection
                .Where(channel =>
                    ReferenceEquals(channel.Device, audioBox)
                    && channel.ResourceType == ResourceType.SmartObject
                    && channel.ExternalObjectType == SmartObjectType.AudioPlayer)
                .Select(channel => channel.ExternalObjectName)
            : [];

        return additionalChannels
            .Append(ParamAttribute)
            .Where(name => !String.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    public string? MediaFileAttribute
    {
        get => _mediaFileAttribute;
        set
        {
            if (_mediaFileAttribute != value)
            {
                _mediaFileAttribute = value;
                NotifyPropertyChanged(nameof(MediaFileAttribute));
                // Changing the file starts a new duration lookup, which makes any earlier pending
                // lookup stale.
                UpdateMediaDuration();
            }
        }
    }

    public string? PatternFileAttribute
    {
        get => _patternFileAttribute;
        set
        {
            if (_patternFileAttribute != value)
            {
                _patternFileAttribute = value;
                NotifyPropertyChanged(nameof(PatternFileAttribute));
                // Both depend on the file: the warnings on its channels, the details on its
                // frames.
                UpdatePatternWarning();
                UpdatePatternDetails();
            }
        }
    }

    /// <summary>
    /// Zero when no pattern is selected or the file cannot be read.
    /// </summary>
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

    /// <summary>
    /// The last frame of the loaded pattern, or null when none is loaded.
    /// </summary>
    public LightEffectFrame? PatternFinalFrame
    {
        get => _patternFinalFrame;
        private set
        {
            if (!ReferenceEquals(_patternFinalFrame, value))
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

    public bool HasPatternWarning => !String.IsNullOrWhiteSpace(PatternWarning);

    public bool IsLightCommand => CommandInfo.CommandType is CommandType.SetValues or CommandType.Fade;

    public bool IsTransitionLightCommand => CommandInfo.CommandType is CommandType.Fade;

    public bool IsPlayPatternCommand => CommandInfo.CommandType is CommandType.PlayLightPattern;

    public bool IsPulseCommand => CommandInfo.CommandType is CommandType.Pulse;

    public bool IsRepeatingPulseCommand => CommandInfo.CommandType is CommandType.PulseOutputRepeating;

    public bool IsValueCommand => CommandInfo.CommandType is CommandType.SetValue;

    public bool IsPlayMediaCommand => CommandInfo.CommandType is CommandType.PlayMedia;

    public bool IsStopMediaCommand => CommandInfo.CommandType is CommandType.StopMedia;

    public bool IsFadeVolumeCommand => CommandInfo.CommandType is CommandType.FadeVolume;

    public bool IsMediaVolumeCommand => CommandInfo.CommandType is CommandType.PlayMedia or CommandType.StopMedia or CommandType.FadeVolume;

    public bool IsDuckingLevelCommand => CommandInfo.CommandType is CommandType.SetDuckLevel;

    public bool IsEnableInputCommand => CommandInfo.CommandType is CommandType.SimpleAudioOpenChannel;

    public bool IsExecuteCommand => CommandInfo.CommandType is CommandType.Execute;

    public bool IsShowImageCommand => CommandInfo.CommandType is CommandType.ShowImage;

    /// <summary>
    /// A PlayScene aimed at a DMX scene object counts as a DMX scene. For scene commands, exactly
    /// one of these two flags is therefore true.
    /// </summary>
    public bool IsPlaySceneCommand => CommandInfo.CommandType is CommandType.PlayScene && !IsPlayDmxSceneCommand;

    public bool IsPlayDmxSceneCommand => CommandInfo.CommandType is CommandType.PlayDmxScene
        || (CommandInfo.CommandType is CommandType.PlayScene && _externalObjectType == SmartObjectType.DmxSceneController);

    public bool IsShowTextCommand => CommandInfo.CommandType is CommandType.ShowText;

    public bool IsTaskActionLaunchCommand => CommandInfo.CommandType is CommandType.StartOperation;

    public bool IsPercentageCommand => CommandInfo.CommandType is CommandType.SetRelativeOutput or CommandType.SetRelativeOutputProp;

    public bool IsTransitionPercentageCommand => CommandInfo.CommandType is CommandType.SetRelativeOutputProp;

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
        get => _isDmxTypeRgb;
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
        get => _isDmxTypeRgbCct;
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
    /// A change re-runs light applicability and the preview. None arises when a light command is
    /// loaded without any light attributes.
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
    /// The setter re-runs the full EnableAttributes, because this mode decides whether volume is
    /// editable and whether StopMedia times its end.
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
    /// For video and audio objects, the duration is cleared while MediaService analyses the file;
    /// other types simply get zero. The task is not awaited, and the command and room are passed as
    /// weak references, so a pending analysis does not keep them alive.
    /// </summary>
    public void UpdateMediaDuration()
    {
        // Incremented before the type check, so even a switch to a non-media object makes a
        // pending result stale.
        long version = ++_mediaDurationVersion;
        if (_externalObjectType is SmartObjectType.VideoPlayer or SmartObjectType.AudioPlayer)
        {
            var room = RoomDirector.Instance.CurrentRoom;
            // The dispatcher of the calling thread, used later to apply the result back on that
            // thread.
            var dispatcher = Dispatcher.CurrentDispatcher;
            MediaDuration = TimeSpan.Zero;
            _ = ApplyMediaDurationAsync(new(this), version, room is null ? null : new(room), dispatcher, MediaService.GetDurationAsync(_externalObjectType.Value, MediaFileAttribute));
        }
        else
        {
            MediaDuration = TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Waits for the analysis and applies the result on the captured dispatcher unless it is
    /// shutting down. The result is dropped when the command is gone, a newer lookup has started,
    /// or the current room differs from the one at request time. With versions 3 and 4 pending, a
    /// late result for 3 is ignored.
    /// </summary>
    internal static async Task ApplyMediaDurationAsync(WeakReference<CommandModel> command, long version, WeakReference<RoomModel>? room, Dispatcher dispatcher, Task<TimeSpan> analysis)
    {
        // Continues off the UI context; the dispatcher handling below brings the write back to it.
        var duration = await analysis.ConfigureAwait(false);
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            return;
        }

        if (dispatcher.CheckAccess())
        {
            Apply();
        }
        else
        {
            // Marshals Apply onto the dispatcher thread. A cancellation caused by dispatcher
            // shutdown is swallowed.
            try { await dispatcher.InvokeAsync(Apply); }
            catch (OperationCanceledException) when (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) { }
        }

        void Apply()
        {
            if (!command.TryGetTarget(out var target) || target._mediaDurationVersion != version)
            {
                return;
            }
            var currentRoom = RoomDirector.Instance.CurrentRoom;
            // If there was no room at request time, the result applies only while there is still
            // no current room. Otherwise the captured room must still be the current one.
            if (room is null ? currentRoom is null : room.TryGetTarget(out var ownerRoom) && ReferenceEquals(ownerRoom, currentRoom))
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
    /// A change re-runs light applicability and the preview.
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

    public ICollectionView? MediaFiles
    {
        get => _mediaFiles;
        set
        {
            if (!ReferenceEquals(_mediaFiles, value))
            {
                _mediaFiles = value;
                NotifyPropertyChanged(nameof(MediaFiles));
            }
        }
    }

    public ICollectionView? PatternFiles
    {
        get => _patternFiles;
        set
        {
            if (!ReferenceEquals(_patternFiles, value))
            {
                _patternFiles = value;
                NotifyPropertyChanged(nameof(PatternFiles));
            }
        }
    }

    /// <summary>
    /// Takes hue and saturation from the color and drops its brightness, scaling saturation to
    /// 0–100. The setters then rebuild ColorAttribute at full value, so a dark red becomes a
    /// full-brightness red.
    /// </summary>
    public void SetColorAttribute(Color color)
    {
        ColorHelper.ColorToHSV(color.ToBasicColor(), out var hue, out var saturation, out var _);
        ColorHueValue = hue;
        ColorSaturationValue = saturation * 100.0;
    }

    /// <summary>
    /// Unlike SetColorAttribute, this keeps the exact color, brightness included, after the hue and
    /// saturation are set.
    /// </summary>
    internal void RestoreLightColor(Color color)
    {
        SetColorAttribute(color);
        ColorAttribute = color;
    }

    // Color showed in the command visual, to be based on attributes
    public void UpdateResultingColor()
    {
        // Falls back to white, 100% intensity and temperature 100 for anything this command does
        // not set. The updated ref values are discarded.
        var color = Colors.White;
        var intensity = 100.0;
        var temperature = 100.0;
        ResultingColor = GetResultingColor(ref color, ref intensity, ref temperature);
    }

    // Calculates color showed in the command visual
    public Color GetResultingColor(ref Color defaultColor, ref double defaultIntensity, ref double defaultTemperature)
    {
        var resultingColor = Colors.Black;
        // The ref parameters carry a previous state in and the resulting state out. This command
        // overrides intensity unless its mode is Color, and overrides color or temperature unless
        // its mode is Brightness. For example, a Brightness-only command at 50% keeps the incoming
        // color and halves it.
        var noBrightnessChange = ColorPropChangeMode != ColorPropChangeModeType.Brightness;
        var noColorChange = ColorPropChangeMode != ColorPropChangeModeType.Color;

        // Byte values are turned into percent for scaling, so 128 gives about 50.2.
        defaultIntensity = noColorChange ? (UseByteValue
            ? (double)ByteValue / ByteMaximum * 100.0
            : PercentageAttribute) : defaultIntensity;

        // An RGB+CCT or CCT light in white mode previews its temperature instead of an RGB color.
        // It returns early, with the intensity passed to the white preview rather than applied
        // below.
        if (IsDmxTypeRgbCct && !RgbCctModeIsColor)
        {
            defaultTemperature = noBrightnessChange ? TemperatureAttribute : defaultTemperature;
            return LightSettingsModel.GetDmxWhitePreviewColor(defaultTemperature / 100.0, defaultIntensity / 100.0);
        }

        if (IsDmxTypeRgb || IsDmxTypeRgbCct)
        {
            defaultColor = noBrightnessChange ? ColorAttribute : defaultColor;
            resultingColor = defaultColor;
        }
        else
        {
            // Lights without RGB use the color of their DMX channel type. The type is found
            // through the fixture named by the light's channel group and the channel named by its
            // object name. Without a match, universal intensity is used; non-light commands also
            // end up on this path.
            var channelType = DmxChannelType.Dimmer;

            var lightModel = _testObject as LightModel ?? RoomDirector.Instance.ObjectCollection.OfType<LightModel>().FirstOrDefault(item => item.Id == _objectId);

            var device = Device;

            var fixture = device?.FixtureList?.FirstOrDefault(x => x.Name == lightModel?.DeviceChannel?.GroupName);
            if (fixture is not null)
            {
                var cfgDmxChannelDefinition = fixture.Channels?.FirstOrDefault(c => c.Name == lightModel?.DeviceChannel?.ExternalObjectName);

                if (cfgDmxChannelDefinition is not null)
                {
                    // Only the first channel of the expanded definition decides the color.
                    CfgDmxChannel? cfgDmxChannel = DmxChannelLayout.Expand(cfgDmxChannelDefinition).FirstOrDefault();
                    if (cfgDmxChannel is not null)
                    {
                        channelType = cfgDmxChannel.ChannelType;
                    }
                }
            }
            resultingColor = ColorHelper.GetDmxColor(channelType).ToMediaColor();
        }

        // Each channel is scaled by the intensity and truncated, so 255 at 30% gives 76.5, stored
        // as 76.
        resultingColor.R = (byte)(resultingColor.R * defaultIntensity / 100.0);
        resultingColor.G = (byte)(resultingColor.G * defaultIntensity / 100.0);
        resultingColor.B = (byte)(resultingColor.B * defaultIntensity / 100.0);

        return resultingColor;
    }

    // Set respective media collection, based on external object type
    public void SetMediaFileCollection()
    {
        // The previous source is disposed before a new one is built. Video, audio and image
        // objects list their directory's files, and any other external type gets an empty list.
        // Without an external type, MediaFiles is not replaced. The filter hides entries that
        // start with '['.
        _mediaSource?.Dispose();
        _mediaSource = null;
        if (ExternalObjectType.HasValue)
        {
            ObservableCollection<string> options = (ExternalObjectType.Value switch
            {
                SmartObjectType.VideoPlayer => MediaManager.Instance.VideoDirectory.Files,
                SmartObjectType.AudioPlayer => MediaManager.Instance.AudioDirectory.Files,
                SmartObjectType.ImageViewer => MediaManager.Instance.ImageDirectory.Files,
                _ => new(),
            });

            _mediaSource = new(options);
            MediaFiles = new ListCollectionView(_mediaSource)
            {
                Filter = (item) => item is not string s || !s.StartsWith('[')
            };
        }
    }

    /// <summary>
    /// Uses the same scheme for pattern files, but only for PlayLightPattern commands; for other types
    /// the list is cleared.
    /// </summary>
    private void SetPatternFileCollection()
    {
        _patternSource?.Dispose();
        _patternSource = null;
        if (CommandInfo.CommandType != CommandType.PlayLightPattern)
        {
            PatternFiles = null;
            return;
        }

        _patternSource = new(MediaManager.Instance.LightEffectDirectory.Files);
        PatternFiles = new ListCollectionView(_patternSource)
        {
            Filter = item => item is not string s || !s.StartsWith('[')
        };
    }

    /// <summary>
    /// Rebuilds the warning text from scratch on each call. The first warning depends only on
    /// whether the light can play patterns. The others need the pattern file to load, and any load
    /// failure leaves at most that first warning.
    /// </summary>
    private void UpdatePatternWarning()
    {
        PatternWarning = null;
        if (CommandInfo.CommandType != CommandType.PlayLightPattern)
        {
            return;
        }

        var light = RoomDirector.Instance.ObjectCollection.OfType<LightModel>()
            .FirstOrDefault(item => string.Equals(item.Id, ObjectId, StringComparison.Ordinal));
        if (light is null || !SupportsPatternPlayback(light))
        {
            AddPatternWarning("Play Pattern only runs when this Light is connected to a DMX channel. The current assignment will ignore this command.");
        }

        if (light is null || String.IsNullOrWhiteSpace(_patternFileAttribute))
        {
            return;
        }
        try
        {
            // Only the file-name part of the attribute is used, so a stored path is resolved
            // inside the light effect directory.
            string path = Path.Combine(MediaManager.Instance.LightEffectDirectory.DirectoryPath, Path.GetFileName(_patternFileAttribute));
            LightEffectDefinition definition = LightEffectFileService.Load(path);
            bool hasIntensity = LightEffectChannels.HasIntensity(definition);
            bool hasColor = LightEffectChannels.HasColorOrTemperature(definition);
            // Preview-capable here means a light type that can show color or temperature.
            bool previewCapable = light.LightType is LightType.Rgb or LightType.RgbW or LightType.Cct or LightType.RgbCct;
            if (light.LightType == LightType.Cct && LightEffectChannels.HasRgbColor(definition))
            {
                AddPatternWarning("This Light only supports white temperatures. RGB colors in this Pattern will be skipped.");
            }
            // Intensity without color is worth a warning only on lights that have a color. Color
            // without intensity is warned about on any light.
            if (hasIntensity && !hasColor && previewCapable)
            {
                AddPatternWarning("This Pattern does not provide color or color temperature. Make sure the Light color is set before Play Pattern starts.");
            }
            else if (!hasIntensity && hasColor)
            {
                AddPatternWarning("This Pattern does not provide intensity. Make sure the Light intensity is set before Play Pattern starts.");
            }
        }
        catch { }
    }

    /// <summary>
    /// True for DMX groups, or for lights whose channel's device is DMX-capable. A light without a
    /// channel counts as unsupported.
    /// </summary>
    private static bool SupportsPatternPlayback(LightModel light) =>
        light.IsDmxGroup || light.DeviceChannel?.Device?.DmxApplicable == true;

    /// <summary>
    /// Warnings are joined with line breaks in the order they are found.
    /// </summary>
    private void AddPatternWarning(string warning)
    {
        PatternWarning = String.IsNullOrWhiteSpace(PatternWarning)
            ? warning
            : PatternWarning + Environment.NewLine + warning;
    }

    /// <summary>
    /// The pattern length is frames divided by frame rate times speed: 120 frames at 30 fps give 2
    /// s at speed 2 and 8 s at speed 0.5. A file that fails to load, a non-positive frame rate or
    /// no frames leave zero length and no final frame.
    /// </summary>
    private void UpdatePatternDetails()
    {
        PatternDuration = TimeSpan.Zero;
        PatternFinalFrame = null;
        if (CommandInfo.CommandType != CommandType.PlayLightPattern || String.IsNullOrWhiteSpace(_patternFileAttribute))
        {
            return;
        }

        try
        {
            string path = Path.Combine(MediaManager.Instance.LightEffectDirectory.DirectoryPath, Path.GetFileName(_patternFileAttribute));
            LightEffectDefinition definition = LightEffectFileService.Load(path);
            if (definition.FrameRate <= 0 || definition.Frames?.Length is not > 0)
            {
                return;
            }
            PatternDuration = TimeSpan.FromSeconds(definition.Frames.Length / (definition.FrameRate * _speedFactorAttribute));
            PatternFinalFrame = definition.Frames[^1];
        }
        catch { }
    }

    // Determines device model based on external object id
    private void UpdateDevice()
    {
        // Looks the object up by id in ObjectCollection. Without a match or a channel, the device
        // becomes null.
        var externalObject = RoomDirector.Instance.ObjectCollection.FirstOrDefault(obj => obj.Id == ObjectId);
        Device = externalObject?.DeviceChannel?.Device;
    }

    /// <summary>
    /// Preview colors for cool and warm intensity channels, computed once per process.
    /// </summary>
    public static Color ColorCool { get; private set; } = ErcBasics.Helpers.ColorHelper.GetDmxColor(DmxChannelType.ColdWhite).ToMediaColor();

    public static Color ColorWarm { get; private set; } = ErcBasics.Helpers.ColorHelper.GetDmxColor(DmxChannelType.WarmWhite).ToMediaColor();

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "") =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Selects which attributes are read and written. It is replaced only by the constructors or
    /// through the CommandInfo setter.
    /// </summary>
    private CommandInfoModel _commandInfo;
    private string? _objectId;
    /// <summary>
    /// When given, it is used instead of RoomDirector for the external object, light, color and
    /// audio channel lookups. UpdatePatternWarning and UpdateDevice always search the room.
    /// </summary>
    private readonly ObjectModel? _testObject;

    /// <summary>
    /// For completion-time commands this is the end of the transition; CommandPointInTime subtracts
    /// the duration to get the start.
    /// </summary>
    private double _triggerTimeSeconds;

    /// <summary>
    /// Which parts of the light a light command changes. None means no light attribute was loaded.
    /// </summary>
    public enum ColorPropChangeModeType
    {
        None,
        Both,
        Color,
        Brightness
    }

    /// <summary>
    /// Whether a media command also sets the volume.
    /// </summary>
    public enum VolumePropChangeModeType
    {
        None,
        Volume
    }

    private string? _attributesOverview;

    /// <summary>
    /// True means an RGB+CCT light uses its RGB color; false means its white temperature.
    /// </summary>
    private bool _rgbCctModeIsColor = true;

    private ColorPropChangeModeType _colorPropChangeMode = ColorPropChangeModeType.Both;

    /// <summary>
    /// Defaults to Volume. Loading a media command without a Volume attribute switches it to None.
    /// </summary>
    private VolumePropChangeModeType _volumePropChangeMode = VolumePropChangeModeType.Volume;

    private bool _canEnableVolumeChange = true;

    private Color _colorOnlyHue = Colors.Red;

    private double _speedFactorAttribute = 1.0;
    /// <summary>
    /// The shared 0–100 value for intensity, proportion and volume, 100 by default.
    /// </summary>
    private double _percentageAttribute = 100.0;
    /// <summary>
    /// The duck level on a 0–100 scale, 100 by default.
    /// </summary>
    private double _percentage2Attribute = 100.0;

    private string? _mediaFileAttribute;

    /// <summary>
    /// Temperature on a 0–100 scale, saved as value/100.
    /// </summary>
    private double _temperatureAttribute = 50.0;

    private ICollectionView? _mediaFiles;

    /// <summary>
    /// Owned by this model and disposed whenever the media list is rebuilt.
    /// </summary>
    private WeakObservableListSource? _mediaSource;

    private WeakObservableListSource? _patternSource;

    private ICollectionView? _patternFiles;

    private Color _colorAttribute = Colors.Red;

    private Color _resultingColor = Colors.Black;

    private double _colorSaturationValue = 100.0;

    /// <summary>
    /// In seconds. Loading it also shifts the trigger time of completion-time commands.
    /// </summary>
    private double _durationAttribute;

    private double _durationAttribute2;

    private double _positionAttribute;

    private DeviceModel? _device;

    private SmartObjectType? _externalObjectType;

    private TimeSpan _mediaDuration;

    private bool _isDmxTypeRgb;

    private bool _isDmxTypeRgbCct;

    private double _colorHueValue = 0.0;

    private int _valueAttribute;

    /// <summary>
    /// Selects the light value unit. It is changed through UseByteValue, ReadLightValue or
    /// RestoreLightValue, and EnableAttributes never turns it off.
    /// </summary>
    private bool _useByteValue;
    private int _byteValue;
    /// <summary>
    /// Recomputed by every EnableAttributes call; only non-Relay lights and patterns set it.
    /// </summary>
    private bool _byteValueApplicable;

    private bool _loopMediaAttribute;

    private bool _colorAttributeApplicable;

    private bool _percentageAttributeApplicable;

    private bool _temperatureAttributeApplicable;

    private bool _durationFromPrevious;

    private bool _hideDurationFromPrevious;

    public bool _isSelected;

    private bool _isFunctionLight;

    /// <summary>
    /// Incremented on every UpdateMediaDuration call, so results carrying an older number are
    /// ignored.
    /// </summary>
    private long _mediaDurationVersion;

    private string? _patternFileAttribute;
    private string? _patternWarning;
    private TimeSpan _patternDuration;
    private LightEffectFrame? _patternFinalFrame;

    private string? _paramAttribute;
}
