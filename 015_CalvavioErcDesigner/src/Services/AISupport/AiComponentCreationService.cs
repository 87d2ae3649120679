/*
 * Checks and applies AI-proposed Lock, Switch or Operation components that the user has approved.
 * A proposal goes through Prepare, which copies and validates it and freezes it into an Offer that
 * records the current room, a project fingerprint and the resolved Output and Input objects.
 * Approve accepts that Offer only while the room, the fingerprint and both object references are
 * unchanged, and it marks the Offer consumed before creating the component.
 * IsExplicitCreationPrompt decides whether the user's text is a request for creation or a
 * confirmation of the pending Offer. The fingerprint comes from CaptureSnapshot, which hashes each
 * configuration field of every component and object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Services.AISupport.Workflow;

namespace Calvavio.ErcDesigner.Services.AISupport;

/// <summary>
/// Validates and applies AI-assisted creation of editable Lock, Switch or Operation components.
/// The service never creates objects or executes tools: the caller must obtain approval.
/// </summary>
internal sealed class AiComponentCreationService
{
    /// <summary>
    /// Returns true in two cases: a fresh, fully explicit request that names both the component
    /// type and the proposal's name, or a confirmation of a still-valid pending Offer with the same
    /// type, mode and IDs.
    /// </summary>
    internal static bool IsExplicitCreationPrompt(string? prompt, AiComponentCreationProposal? proposal, Offer? pending, string? approvalPrompt)
    {
        if (proposal is null || string.IsNullOrWhiteSpace(prompt) || string.IsNullOrWhiteSpace(proposal.Name)) { return false; }
        var trimmed = prompt.Trim();

        // Questions, hypotheticals and negations must not be mistaken for a new request or
        // for confirmation of a pending proposal which happens to contain the same name.
        if (Regex.IsMatch(trimmed, @"^(annuleer\b|cancel\b|nee\b|no\b|do not\b|don't\b|maak\s+(geen|niet)\b|hoe\b|how\b|waarom\b|why\b|stel\b|suppose\b)", RegexOptions.IgnoreCase)) { return false; }
        // A prompt that is exactly the name, where the name itself starts like a command (for
        // example a name "Create Door"), is rejected, so a bare name is not read as a creation
        // verb.
        if (trimmed.Equals(proposal.Name, StringComparison.OrdinalIgnoreCase)
            && Regex.IsMatch(trimmed, @"^(use\s+(the\s+)?name\b|gebruik\s+(de\s+)?naam\b|maak\b|create\b|noem\b)", RegexOptions.IgnoreCase))
        { return false; }

        var nameIsPresent = trimmed.Contains(proposal.Name, StringComparison.OrdinalIgnoreCase);
        var componentWord = proposal.ComponentType switch { "Lock" => @"\b(lock|slot)\b", "Switch" => @"\b(switch|schakelaar)\b", "Operation" => @"\b(operation|operatie)\b", _ => @"(?!)" };

        // A name clause must end at punctuation, conjunction, or before a connection phrase:
        // it must not consume those words as part of the name.
        const string nameTerminator = @"(?=$|[""”'.,!?;]|\s+(?:(en|and|voor|for|die|that|om|to)\b|(?:op|met|on|with)\s+(?:(?:de|the)\s+)?(?:Output|Input)\b))";
        // Requires the exact name after "name:", "called", or the component word, and then a
        // terminator. For "maak lock Front Door en koppel", the name "Front Door" matches because
        // "en" ends the clause, while a name "Front" followed by " Door" does not.
        var named = Regex.IsMatch(trimmed, @"\b(naam|name|named|called|genaamd)\s*[:=]?\s*[""“']?" + Regex.Escape(proposal.Name) + nameTerminator, RegexOptions.IgnoreCase)
            || Regex.IsMatch(trimmed, componentWord + @"\s+[""“']?" + Regex.Escape(proposal.Name) + nameTerminator, RegexOptions.IgnoreCase);
        var explicitCreation = Regex.IsMatch(trimmed, @"\b(maak|maken|aanmaken|creëer|creeer|create|make|add|voeg)\b", RegexOptions.IgnoreCase)
            || Regex.IsMatch(trimmed, @"\b(ik\s+wil|i\s+want)\s+(graag\s+)?(een\s+|a\s+|an\s+)?(nieuwe\s+|new\s+)?" + componentWord, RegexOptions.IgnoreCase);
        // All four signals must agree. A name that only appears inside the prompt, without a
        // naming clause and a creation verb, falls through to the pending-offer checks.
        if (nameIsPresent && named && explicitCreation && Regex.IsMatch(trimmed, componentWord, RegexOptions.IgnoreCase)) { return true; }

        // Any change of room, project fingerprint, type, mode or Output/Input ID makes the pending
        // Offer unusable as something to confirm.
        if (pending is null || !ReferenceEquals(pending.Room, RoomDirector.Instance.CurrentRoom) || pending.Snapshot != Snapshot()
            || pending.Proposal.ComponentType != proposal.ComponentType || pending.Proposal.Mode != proposal.Mode
            || pending.Proposal.OutputId != proposal.OutputId || pending.Proposal.InputId != proposal.InputId)
        { return false; }

        // The owner's exact WPF approval message is an unambiguous confirmation. A model
        // revision must still be natural and name-specific; "yes" alone is too weak.
        if (pending.Proposal.Name == proposal.Name && (trimmed == approvalPrompt || Regex.IsMatch(trimmed, @"^(ja|yes)[.!\s]*$", RegexOptions.IgnoreCase))) { return true; }
        // The user typing only the proposed name confirms it, even when that name differs from the
        // pending proposal's name.
        if (trimmed.Equals(proposal.Name, StringComparison.OrdinalIgnoreCase)) { return true; }
        return nameIsPresent && Regex.IsMatch(trimmed, @"\b(use\s+(the\s+)?name|gebruik\s+(de\s+)?naam|noem)\b", RegexOptions.IgnoreCase);
    }
    /// <summary>
    /// Gathers every logic component from all four collections. Validate uses it for the uniqueness
    /// check and CaptureSnapshot uses it for the fingerprint.
    /// </summary>
    internal static IEnumerable<Calvavio.ErcDesigner.DataModels.LogicComponentModel> Components
        => RoomDirector.Instance.LogicComponentViewModel.ItemCollection
            .Concat(RoomDirector.Instance.LogicComponentViewModel.LockCollection)
            .Concat(RoomDirector.Instance.LogicComponentViewModel.SwitchCollection)
            .Concat(RoomDirector.Instance.LogicComponentViewModel.OperationCollection);

    /// <summary>
    /// The JSON round trip gives the Offer its own proposal object, so later changes to the
    /// caller's instance do not reach the Offer. Validate then throws before any Offer is built.
    /// </summary>
    internal static Offer Prepare(AiComponentCreationProposal proposal)
    {
        var copy = JsonSerializer.Deserialize<AiComponentCreationProposal>(JsonSerializer.Serialize(proposal))!;
        Validate(copy, copy?.Name);
        var outputs = RoomDirector.Instance.ObjectCollection;
        // Output and Input keep the exact object instances. Approve compares them by reference to
        // detect an object that was replaced under the same ID.
        return new Offer { Proposal = copy, Room = RoomDirector.Instance.CurrentRoom, Snapshot = Snapshot(), Description = copy.Reason.Trim(),
            Output = outputs.FirstOrDefault(item => item.Id == copy.OutputId),
            Input = outputs.FirstOrDefault(item => item.Id == copy.InputId) };
    }

    /// <summary>
    /// The name is passed separately because Approve validates a name the user may have changed,
    /// not the proposal's own name.
    /// </summary>
    internal static void Validate(AiComponentCreationProposal proposal, string? name)
    {
        if (RoomDirector.Instance.CurrentRoom is null || !RoomDirector.Instance.LogicEditEnabled) { throw new InvalidOperationException("Open a project and unload logics before creating a component."); }

        if (proposal is null || string.IsNullOrWhiteSpace(proposal.Reason)) { throw new InvalidOperationException("The AI must explain the purpose of the proposed component."); }
        // Uniqueness ignores case, so "Door" is rejected when "door" already exists.
        if (string.IsNullOrWhiteSpace(name) || name != name.Trim() || name.Length > 120 || name.Any(char.IsControl) || name.Contains(" - ") || name.Contains(" / ") || Components.Any(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))) { throw new InvalidOperationException("Choose a unique component name (1–120 characters, without control characters, ' - ' or ' / ')."); }
        // Allowed pairs: Operation/Operation, Lock with ElectroMagnetic, Mechanical or Virtual,
        // and Switch with Output or Virtual.
        var supported = proposal.ComponentType switch { "Operation" => proposal.Mode == "Operation", "Lock" => proposal.Mode is "ElectroMagnetic" or "Mechanical" or "Virtual", "Switch" => proposal.Mode is "Output" or "Virtual", _ => false };
        if (!supported) { throw new InvalidOperationException("Unsupported component type or mode."); }

        // The Output string ("Card/Module/Channel"), not a display name, is the stable
        // contract. Operations and Virtual mocks never exchange state with ERC hardware.
        var connectedToHardware = proposal.ComponentType != "Operation" && proposal.Mode != "Virtual";
        // For a hardware-connected component the ID must match an OutputModel exactly (ordinal
        // equality). Otherwise OutputId must be null; for example, Switch/Virtual with OutputId
        // "1/2/3" throws.
        var output = connectedToHardware ? RoomDirector.Instance.ObjectCollection.Any(item => item is OutputModel && item.Id == proposal.OutputId) : proposal.OutputId is null;
        if (!output) { throw new InvalidOperationException(connectedToHardware ? "The proposed Output ID must identify an existing Output Object, using its exact spelling." : "An Operation or Virtual component cannot have an Output ID."); }
        if (proposal.InputId is not null && (proposal.ComponentType != "Lock" || !RoomDirector.Instance.ObjectCollection.Any(item => item is InputModel && item.Id == proposal.InputId))) { throw new InvalidOperationException("Only a Lock can reference an existing Input Object for feedback, using its exact spelling."); }
    }

    internal static LogicComponentModel Approve(Offer offer, string name)
    {
        // When OutputId or InputId is null, FirstOrDefault returns null and so does the stored
        // reference, so the check still passes.
        if (offer is null || offer.Consumed || !ReferenceEquals(offer.Room, RoomDirector.Instance.CurrentRoom) || offer.Snapshot != Snapshot() || !ReferenceEquals(offer.Output, RoomDirector.Instance.ObjectCollection.FirstOrDefault(item => item.Id == offer.Proposal.OutputId)) || !ReferenceEquals(offer.Input, RoomDirector.Instance.ObjectCollection.FirstOrDefault(item => item.Id == offer.Proposal.InputId))) { throw new InvalidOperationException("This proposal expired because the project changed. Ask the AI for a fresh proposal."); }
        Validate(offer.Proposal, name);
        // The Offer is marked consumed before the component is created. It is single-use even if
        // creation later throws.
        offer.Consumed = true;
        var vm = RoomDirector.Instance.LogicComponentViewModel;
        // Validate has already limited the type to three values, so the fallback arm covers only
        // Operation.
        var type = offer.Proposal.ComponentType switch
        {
            "Lock" => PresentationType.Lock,
            "Switch" => PresentationType.Switch,
            _ => PresentationType.Operation
        };
        var component = vm.CreateApprovedAiComponent(type, name);
        if (type == PresentationType.Lock)
        {
            // The mode strings accepted by Validate are passed to Enum.Parse, which throws if no
            // enum member has that name.
            component.LockType = Enum.Parse<LockType>(offer.Proposal.Mode);
        }
        // Only mechanical locks get the default pulse duration.
        if (type == PresentationType.Lock && component.LockType == LockType.Mechanical) { component.LockPulseDurationMs = LogicComponentModel.DefaultMechanicalLockPulseDurationMs; }
        if (type == PresentationType.Switch) { component.SwitchType = Enum.Parse<SwitchType>(offer.Proposal.Mode); }
        component.OutputId = offer.Proposal.OutputId;
        component.InputId = offer.Proposal.InputId;
        // The properties are set before the component is added, so it enters the collection fully
        // configured.
        vm.AddApprovedAiComponent(component);
        return component;
    }

    /// <summary>Fingerprint all Config.xml-backed fields, including object configuration.</summary>
    internal static string Snapshot()
    {
        // Telemetry counters and ComponentStatus are runtime state, not editable Config.xml.
        var data = CaptureSnapshot();
        // Prepare stores this string and Approve compares it to detect any edit between proposal
        // and approval.
        return data.Fingerprint;
    }

    /// <summary>
    /// Normalizes line endings and drops trailing newlines, so "a\r\nb\r\n" and "a\nb" fingerprint
    /// the same. Null becomes empty.
    /// </summary>
    private static string NormalizeScript(string? text)
        => (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal).TrimEnd('\n');

    /// <summary>
    /// Components and objects are sorted by Id (ordinal), so collection order alone does not change
    /// the fingerprint.
    /// </summary>
    internal static ProjectSnapshot CaptureSnapshot()
    {
        // Builder properties retain their identities; compare only their values. Hashing
        // field objects preserves object, enum, number, array and null value equality.
        var data = new
        {
            Components = Components.OrderBy(component => component.Id, StringComparer.Ordinal).Select(component => new
            {
                component.Id, component.Name, component.PresentationType, component.Group, component.Subgroup,
                component.LockType, component.SwitchType, component.OutputId, component.InputId, component.LockPulseDurationMs,
                component.DoorPositionCondition, component.StartCondition, component.StartDefault, component.ResetDefault,
                component.UseCustomScript, Script = NormalizeScript(component.ScriptModel.Script), component.EstimatedDurationSeconds,
                AbsoluteDurationSeconds = component.IsCalculatedDuration ? (int?)null : component.AbsoluteDurationSeconds,
                component.SolvedDelaySeconds, component.IsCalculatedDuration, component.ManualCompletion,
                component.ConfirmationInstruction, component.SelectedSolutionImage, component.SolutionNote,
                component.ShowTriggerGameRunning, component.ShowTriggerGameStopped, component.TriggersOnGameFail,
                component.TriggersOnGameTime, component.TriggerTime,
                ObjectsToMonitor = component.ObjectsToMonitor.ToArray(),
                SolvedConditions = component.SolvedConditions.Select(condition => new { condition.ObjectId, condition.ConditionOperator, condition.Value }),
                Events = component.Events.Select(item => new { item.EventType, item.ConditionId, Conditions = item.Conditions.Select(condition => new { condition.ObjectId, condition.ConditionOperator, condition.Value }), Commands = item.CommandSequenceModel.Commands.Select(command => new { command.CommandInfo.CommandType, command.ObjectId, command.CommandPointInTime, Attributes = command.GetAttributes().Select(attribute => new { attribute.Attribute, Value = attribute.Value?.ToString() }) }) })
            }),
            Objects = RoomDirector.Instance.ObjectCollection.OrderBy(item => item.Id, StringComparer.Ordinal).Select(item => new
            {
                item.Id, Type = item.GetType().Name,
                DeviceChannel = item.DeviceChannel is null ? null : new { DeviceId = item.DeviceChannel.Device?.Id, item.DeviceChannel.Id, item.DeviceChannel.Address },
                Invert = item is InputModel input ? input.Invert : item is OutputModel output ? output.Invert : (bool?)null
            })
        };
        // The two top-level properties, Components and Objects, become the collections that
        // ProjectSnapshot walks.
        return new ProjectSnapshot(JsonSerializer.SerializeToElement(data));
    }

    /// <summary>
    /// A frozen proposal awaiting approval. Every member except Consumed is set only at creation,
    /// and Consumed makes the Offer single-use.
    /// </summary>
    internal sealed class Offer
    {
        internal AiComponentCreationProposal Proposal { get; init; } = null!;
        internal RoomModel Room { get; init; } = null!;
        internal string Snapshot { get; init; } = null!;
        internal ObjectModel? Output { get; init; }
        internal ObjectModel? Input { get; init; }
        internal bool Consumed { get; set; }
        internal string Description { get; init; } = null!;
    }

    /// <summary>
    /// Hashes each field separately, so ChangedFields can name which fields differ between two
    /// snapshots.
    /// </summary>
    internal sealed class ProjectSnapshot
    {
        private readonly SortedDictionary<string, string> _fields;
        internal string Fingerprint { get; }
        internal ProjectSnapshot(JsonElement configuration)
        {
            _fields = new(StringComparer.Ordinal);
            foreach (var collection in configuration.EnumerateObject())
            {
                var position = 0;
                foreach (var item in collection.Value.EnumerateArray())
                {
                    // The key includes the array position as well as the Id. Inserting an item
                    // earlier in sort order therefore changes the keys of every later item, for
                    // example "Components[0]/c1/Name" becomes "Components[1]/c1/Name".
                    var item_prefix = $"{collection.Name}[{position++}]/{item.GetProperty("Id").GetString()}";
                    foreach (var field in item.EnumerateObject()) { _fields[$"{item_prefix}/{field.Name}"] = Hash(field.Value.GetRawText()); }
                }
            }
            // SortedDictionary with an ordinal comparer fixes the key order, so equal field sets
            // always serialize, and therefore hash, identically.
            Fingerprint = Hash(JsonSerializer.Serialize(_fields));
        }
        private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
        /// <summary>
        /// A key present on only one side compares against null and counts as changed. At most
        /// eight keys are listed.
        /// </summary>
        internal string ChangedFields(ProjectSnapshot current)
            => string.Join(", ", _fields.Keys.Union(current._fields.Keys).Where(key => _fields.GetValueOrDefault(key) != current._fields.GetValueOrDefault(key)).Take(8));
    }
}
