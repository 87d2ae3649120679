/*
 * Reports, as compact JSON, the effect commands configured on one event of a logic component,
 * converted into function-call objects with named arguments. GetEffectSequence finds the component
 * by exact, case-sensitive name across items, locks, switches and operations, then returns a
 * status object instead when the component is missing, is a non-virtual lock or switch, names a
 * conditional event without its number, or has no matching event. For a valid event each command
 * passes through CreateFunctionCall, which adds the target reference and start time, then the
 * arguments that AddFunctionSpecificArguments selects by command type, with AddLightArguments
 * supplying colour, temperature and intensity for light commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Helpers;
using Calvavio.ErcDesigner.ViewModels;

namespace Calvavio.ErcDesigner.Services.AISupport.Tools;

/// <summary>
/// Project AI read tools for logic component effect sequences.
/// </summary>
static class AiProjectEffectTools
{
    /// <summary>
    /// Passed to every Serialize call in this class, so each response is a single unindented line.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = false };

    /// <summary>
    /// Returns the effect sequence configured for a logic component and function event.
    /// </summary>
    public static string GetEffectSequence(string? logicComponentName, string? eventName)
    {
        // The name is trimmed but not case-folded: " Door " finds Door, while "door" returns
        // not_found.
        var normalizedComponentName = logicComponentName?.Trim();
        // If several collections hold the same name, the first in item, lock, switch, operation
        // order wins.
        var component = GetAllLogicComponents().FirstOrDefault(item => string.Equals(item.Name, normalizedComponentName, StringComparison.Ordinal));
        if (component == null)
        {
            return JsonSerializer.Serialize(new
            {
                status = "not_found",
                logicComponentName = normalizedComponentName,
                message = $"Logic Component '{normalizedComponentName}' was not found. Use Project_GetLogicComponents to search the project."
            }, JsonOptions);
        }

        // Only non-virtual locks and switches stop here; virtual ones and all other components
        // continue to the event lookup.
        if (component.IsLockOrSwitch && !component.IsVirtual)
        {
            return JsonSerializer.Serialize(new
            {
                status = "effect_sequences_not_available",
                logicComponentName = component.Name,
                eventName = eventName?.Trim(),
                effects = Array.Empty<string>(),
                message = $"Logic Component '{component.Name}' is not Virtual. Select Virtual in Designer before configuring sequences on the Effects tab."
            }, JsonOptions);
        }

        // Parse turns the event text into a selector for this component; conditional events also
        // need the ConditionId, the number shown on the Conditional Effects tab.
        var selector = AiEventNameParser.Parse(eventName, component);
        // The or pattern binds to EventType only, so this reads: type is Condition or OnCondition,
        // and the condition id is blank.
        if (selector.EventType is EventType.Condition or EventType.OnCondition && string.IsNullOrWhiteSpace(selector.ConditionId))
        {
            return JsonSerializer.Serialize(new
            {
                status = "missing_event_number",
                logicComponentName = component.Name,
                eventType = "On Condition",
                message = "Specify the number shown on the Conditional Effects tab, for example Conditional effect 1. Use Project_GetLogicComponentDetails to retrieve the available entries."
            }, JsonOptions);
        }

        var evt = AiEventNameParser.Find(component, selector);
        if (evt == null)
        {
            // availableEventYamlPaths drops events for which EffectPath yields null, so it can be
            // shorter than availableEvents.
            return JsonSerializer.Serialize(new
            {
                status = "invalid_event",
                logicComponentName = component.Name,
                eventName = eventName?.Trim(),
                availableEvents = component.ApplicableEvents.Select(item => item.Title).ToArray(),
                availableEventYamlPaths = component.ApplicableEvents.Select(item => LogicPropertiesPresentation.EffectPath(component, item)).Where(path => path != null).ToArray(),
                message = $"Event '{eventName?.Trim()}' was not found on Logic Component '{component.Name}'."
            }, JsonOptions);
        }

        // Commands are converted in their stored order and materialized before serialization.
        var effectCalls = evt.CommandSequenceModel.Commands.Select(CreateFunctionCall).ToArray();

        // conditionId is written only for conditional events and is null for all others.
        return JsonSerializer.Serialize(new
        {
            logicComponentName = component.Name,
            eventName = evt.Title,
            eventYamlPath = LogicPropertiesPresentation.EffectPath(component, evt),
            conditionId = evt.EventType is EventType.Condition or EventType.OnCondition ? evt.ConditionId : null,
            effects = effectCalls
        }, JsonOptions);
    }

    /// <summary>
    /// Same collections and order as AiOrganizationTools.LogicComponents, so name lookups here see
    /// the same components.
    /// </summary>
    static IEnumerable<LogicComponentModel> GetAllLogicComponents()
    {
        var logicComponentViewModel = RoomDirector.Instance.LogicComponentViewModel;
        return logicComponentViewModel.ItemCollection
            .Concat(logicComponentViewModel.LockCollection)
            .Concat(logicComponentViewModel.SwitchCollection)
            .Concat(logicComponentViewModel.OperationCollection);
    }

    static object CreateFunctionCall(CommandModel command)
    {
        var arguments = new Dictionary<string, object?>();

        /* Return the human-readable logic component name for Lock, Switch and Operation commands. */
        var usesLogicComponentReference = command.CommandInfo.ResourceTypes.Any(type => type is ResourceType.LogicComponentLock or ResourceType.LogicComponentSwitch or ResourceType.LogicComponentOperation);
        // Commands whose resource types include a lock, switch or operation get a name key holding
        // the component's display name; all others get objectId with the raw stored value.
        arguments[usesLogicComponentReference ? "name" : "objectId"] = usesLogicComponentReference ? GetLogicComponentName(command.ObjectId) : command.ObjectId;
        // startTimeSecs is taken from TotalSeconds of the command's point in time.
        arguments["startTimeSecs"] = command.CommandPointInTime.TotalSeconds;

        // Type-specific keys are added after the base keys and none of them reuses name, objectId
        // or startTimeSecs, so nothing is overwritten.
        AddFunctionSpecificArguments(arguments, command);

        return new
        {
            name = AiFunctionReferenceTools.GetFunctionName(command.CommandInfo),
            arguments
        };
    }

    static string GetLogicComponentName(string objectIdOrName)
    {
        // The stored ObjectId may hold either a component's Id or its Name; both are compared
        // ignoring case, e.g. a stored lock1 resolves to a component named Lock1, and with no
        // match the input is returned as is.
        return GetAllLogicComponents().FirstOrDefault(item => string.Equals(item.Id, objectIdOrName, StringComparison.OrdinalIgnoreCase) || string.Equals(item.Name, objectIdOrName, StringComparison.OrdinalIgnoreCase))?.Name ?? objectIdOrName;
    }

    /// <summary>
    /// Converts UI command attributes to strict JSON argument names.
    /// Non-applicable optional Designer attributes are emitted as null.
    /// </summary>
    static void AddFunctionSpecificArguments(IDictionary<string, object?> arguments, CommandModel command)
    {
        // Command types not listed get only the target and start-time arguments. Paired cases
        // share one argument layout, e.g. Value and SetValue both put ValueAttribute into
        // intValue.
        switch (command.CommandInfo.CommandType)
        {
            case CommandType.Param:
                arguments["value"] = command.ParamAttribute;
                break;
            case CommandType.Value:
            case CommandType.SetValue:
                arguments["intValue"] = command.ValueAttribute;
                break;
            case CommandType.Delay:
            case CommandType.Pulse:
                arguments["durationSecs"] = command.DurationAttribute;
                break;
            // These carry two durations: DurationAttribute as the length and DurationAttribute2 as
            // the repeat interval.
            case CommandType.Repeat:
            case CommandType.PulseOutputRepeating:
                arguments["durationSecs"] = command.DurationAttribute;
                arguments["repeatIntervalSecs"] = command.DurationAttribute2;
                break;
            case CommandType.LightColor:
            case CommandType.SetValues:
                AddLightArguments(arguments, command);
                break;
            // Light arguments are written first and durationSecs is appended after them.
            case CommandType.LightColorTransition:
            case CommandType.Fade:
                AddLightArguments(arguments, command);
                arguments["durationSecs"] = command.DurationAttribute;
                break;
            case CommandType.PlayLightPattern:
                arguments["patternFile"] = command.PatternFileAttribute;
                arguments["loop"] = command.LoopMediaAttribute;
                arguments["masterIntensity"] = command.PercentageAttribute;
                arguments["speedFactor"] = command.SpeedFactorAttribute;
                break;
            case CommandType.LightIntensity:
            case CommandType.SetRelativeOutput:
                arguments["percentage"] = command.PercentageAttribute;
                break;
            case CommandType.LightIntensityTransition:
            case CommandType.SetRelativeOutputProp:
                arguments["percentage"] = command.PercentageAttribute;
                arguments["durationSecs"] = command.DurationAttribute;
                break;
            // ValueAttribute is read as the repeat count and DurationAttribute as the interval for
            // both of these types.
            case CommandType.Loop:
            case CommandType.StartOperation:
                arguments["repeatCount"] = command.ValueAttribute;
                arguments["repeatInterval"] = command.DurationAttribute;
                break;
            case CommandType.PlayMedia:
                arguments["mediaFile"] = command.MediaFileAttribute;
                arguments["startPosSecs"] = command.PositionAttribute;
                // Only volume depends on the applicability flag; media file, start position and
                // loop are written for every PlayMedia command.
                arguments["volume"] = command.PercentageAttributeApplicable ? command.PercentageAttribute : null;
                arguments["loop"] = command.LoopMediaAttribute;
                break;
            case CommandType.AudioPlayerVolume:
            case CommandType.StopMedia:
                arguments["volume"] = command.PercentageAttributeApplicable ? command.PercentageAttribute : null;
                arguments["durationSecs"] = command.DurationAttribute;
                break;
            case CommandType.AudioPlayerMasterVolume:
            case CommandType.FadeVolume:
                arguments["volume"] = command.PercentageAttribute;
                arguments["durationSecs"] = command.DurationAttribute;
                break;
            case CommandType.LightMasterFXOnly:
                // Reads Percentage2Attribute, not the PercentageAttribute used by the other
                // percentage-based cases.
                arguments["level"] = command.Percentage2Attribute;
                break;
            case CommandType.AlternateMedia:
            case CommandType.ShowImage:
                arguments["mediaFile"] = command.MediaFileAttribute;
                break;
            case CommandType.AudioPlayerTextToSpeech:
            case CommandType.ShowText:
                // ParamAttribute also feeds value, audioPlayerChannel, customParams and scene in
                // other cases; only the key name tells them apart.
                arguments["text"] = command.ParamAttribute;
                break;
            case CommandType.AudioPlayerStop:
            case CommandType.SimpleAudioOpenChannel:
                arguments["audioPlayerChannel"] = command.ParamAttribute;
                arguments["volume"] = command.PercentageAttributeApplicable ? command.PercentageAttribute : null;
                break;
            case CommandType.Custom:
            case CommandType.Execute:
                arguments["customParams"] = command.ParamAttribute;
                break;
            case CommandType.CallScene:
            case CommandType.PlayScene:
            case CommandType.PlayDmxScene:
                arguments["scene"] = command.ParamAttribute;
                break;
        }
    }

    /// <summary>
    /// Lights may use different command controls. Values the command does not use are emitted as null.
    /// </summary>
    static void AddLightArguments(IDictionary<string, object?> arguments, CommandModel command)
    {
        // The colour passes through Helper.ToHexNoAlpha and then
        // AiFunctionConversionTools.ToHtmlColor before it becomes rgbColor.
        arguments["rgbColor"] = command.ColorAttributeApplicable ? AiFunctionConversionTools.ToHtmlColor(Helper.ToHexNoAlpha(command.ColorAttribute)) : null;
        // Each of the three keys is gated by its own Applicable flag, so a command can report a
        // colour with a null temperature or the reverse.
        arguments["temperature"] = command.TemperatureAttributeApplicable ? command.TemperatureAttribute : null;
        arguments["intensity"] = command.PercentageAttributeApplicable ? command.PercentageAttribute : null;
    }
}
