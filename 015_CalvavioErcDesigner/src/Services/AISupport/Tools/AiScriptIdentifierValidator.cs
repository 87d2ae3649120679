/*
 * Checks identifiers inside a script's source text against the live project without running it,
 * and serves a Logic Component's stored script and settings as JSON. The validator tokenizes the
 * script, records string values assigned to bare names, and then scans call arguments and equality
 * comparisons. Each found value is matched by ordinal comparison against object ids, system
 * variable ids or Logic Component names read from the project at call time. AiScriptTools looks up
 * a component by exact name across four collections and reports its type and script flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.Services.AISupport.Tools;

internal static class AiScriptIdentifierValidator
{
    /// <summary>
    /// Alternatives are tried left to right, so comments and quoted strings are consumed whole
    /// before their contents could be read as identifiers. The three-character operators come
    /// before the two-character ones, so "===" is never split into "==" and "=".
    /// </summary>
    private static readonly Regex Tokens = new(@"(?<comment>//[^\r\n]*|/\*[\s\S]*?\*/)|(?<string>'(?:\\[\s\S]|[^'\\])*'|""(?:\\[\s\S]|[^""\\])*"")|(?<template>`(?:\\[\s\S]|[^`\\])*`)|[$A-Za-z_][$\w]*|===|!==|==|!=|[^\s]", RegexOptions.CultureInvariant);
    private sealed record Token(string Text, string? Literal = null);
    public static string Validate(string script) => JsonSerializer.Serialize(new { errors = Errors(script), scope = "Static literal Function/getState targets, direct single-assignment string constants, and onEvent identifier equality filters. Computed references still require exact canonical project identifiers; this is not execution or full script validation." });
    internal static string[] Errors(string script)
    {
        // Comment matches are dropped, and only single- or double-quoted strings get a decoded
        // Literal; template strings keep a null Literal.
        var tokens = Tokens.Matches(script ?? "").Cast<Match>().Where(m => !m.Groups["comment"].Success).Select(m => new Token(m.Value, m.Groups["string"].Success ? Decode(m.Value) : null)).ToArray();
        var errors = new HashSet<string>(StringComparer.Ordinal);
        var assignments = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Records each "name = value" pair. Because "==" is its own token, comparisons never count
        // as assignments, and a right-hand side that is not a quoted string stores null.
        for (var i = 0; i + 2 < tokens.Length; i++)
            if (Regex.IsMatch(tokens[i].Text, @"^[$A-Za-z_][$\w]*$") && tokens[i + 1].Text == "=")
                (assignments.TryGetValue(tokens[i].Text, out var values) ? values : assignments[tokens[i].Text] = new()).Add(tokens[i + 2].Literal!);
        // A quoted token yields its own text; a bare name resolves only when it was assigned
        // exactly once. For "x = 'Lamp'" followed by "getState(x)", x gives "Lamp", while a second
        // assignment to x leaves it unresolved.
        string? Value(Token token) => token.Literal ?? (assignments.TryGetValue(token.Text, out var values) && values.Count == 1 ? values[0] : null);
        var objectIds = RoomDirector.Instance.ObjectCollection.Select(o => o.Id).ToArray();
        var logicNames = AiOrganizationTools.LogicComponents().Select(c => c.Name).ToArray();
        var systemNames = AiSystemVariableReference.Definitions.Select(d => d.Id).ToArray();
        // Null values are skipped. A miss that matches ignoring case yields a casing error listing
        // the exact candidates; any other miss yields a not-found error. The HashSet drops
        // repeated messages.
        void Check(string? value, IEnumerable<string> allowed, string kind)
        {
            if (value is null || allowed.Contains(value, StringComparer.Ordinal)) return;
            var alternatives = allowed.Where(id => string.Equals(id, value, StringComparison.OrdinalIgnoreCase)).ToArray();
            errors.Add(alternatives.Length > 0
                ? $"{kind} '{value}' has incorrect casing. Use exactly: {string.Join(", ", alternatives)}. Runtime identifiers are case sensitive."
                : kind + " '" + value + "' does not exist. Resolve the name with Project_FindEntities and use the exact returned runtime identifier; Groups/Subgroups are not runtime targets.");
        }
        // Validate literal targets and exact argument expressions passed to targeting commands.
        var objectFilters = new HashSet<string>(new[] { "objectId" }, StringComparer.Ordinal);
        // The first token inside "onEvent(" is added to the names whose equality comparisons are
        // checked as object ids.
        for (var i = 0; i + 2 < tokens.Length; i++)
            if (tokens[i].Text == "onEvent" && tokens[i + 1].Text == "(")
                objectFilters.Add(tokens[i + 2].Text);
        for (var i = 0; i + 2 < tokens.Length; i++)
        {
            // Only the first argument of a call is examined.
            if (tokens[i + 1].Text == "(")
            {
                var command = tokens[i].Text;
                var value = Value(tokens[i + 2]);
                // The first argument must be a single token followed by "," or ")", so an
                // expression such as "getState(a + 'b')" is skipped.
                var isExactArgument = i + 3 < tokens.Length && tokens[i + 3].Text is "," or ")";
                if (!isExactArgument)
                    continue;
                if (command == "getState")
                    Check(value, objectIds.Concat(systemNames), "ObjectId");
                else
                {
                    // Calls with no known command definition, or with no parameters, are ignored.
                    // Otherwise the name of the first parameter decides which identifier list
                    // applies.
                    var definition = AiFunctionReferenceTools.GetCommand(command);
                    if (definition == null)
                        continue;
                    var parameter = AiFunctionReferenceTools.GetFunctionParameters(definition).FirstOrDefault();
                    if (parameter == null) continue;
                    if ((string)parameter["name"] == "objectId") Check(value, objectIds, "ObjectId");
                    else if ((string)parameter["name"] == "name") Check(value, logicNames, "Logic Component Name");
                }
            }
            else if (tokens[i + 1].Text is "===" or "!==" or "==" or "!=")
            {
                // Either side of the comparison may be the filter name; the opposite side is the
                // value that is checked.
                if (objectFilters.Contains(tokens[i].Text)) Check(Value(tokens[i + 2]), objectIds.Concat(systemNames), "ObjectId");
                if (objectFilters.Contains(tokens[i + 2].Text)) Check(Value(tokens[i]), objectIds.Concat(systemNames), "ObjectId");
            }
        }
        return errors.ToArray();
    }
    private static string Decode(string quoted)
    {
        var body = quoted[1..^1];
        return Regex.Replace(body, @"\\(?:u([0-9a-fA-F]{4})|x([0-9a-fA-F]{2})|(\r\n|[\s\S]))",
            m => m.Groups[1].Success ? ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString() :
                 m.Groups[2].Success ? ((char)Convert.ToInt32(m.Groups[2].Value, 16)).ToString() :
                 m.Groups[3].Value switch { "n" => "\n", "r" => "\r", "t" => "\t", "b" => "\b", "f" => "\f", "v" => "\v", "0" => "\0", "\r\n" or "\r" or "\n" or "" => "", var v => v });
    }
}

/// <summary>
/// Provides read-only access to Logic Component custom scripting.
/// </summary>
internal static class AiScriptTools
{
    /// <summary>
    /// Non-indented options keep the returned JSON on a single line.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>
    /// The name is trimmed and then compared with ordinal case sensitivity, so " Door " finds
    /// "Door" but "door" does not.
    /// </summary>
    public static string GetScript(string logicComponentName)
    {
        var normalizedName = logicComponentName?.Trim();
        var component = GetAllLogicComponents()
            .FirstOrDefault(item => string.Equals(item.Name, normalizedName, StringComparison.Ordinal));

        if (component == null)
        {
            return JsonSerializer.Serialize(new
            {
                status = "not_found",
                logicComponentName = normalizedName,
                message = "Logic Component '" + normalizedName + "' was not found. Use Project_GetLogicComponents to search the project."
            }, JsonOptions);
        }

        var logicComponentType = GetLogicComponentType(component);
        var supportsCustomScript = component.CanHaveScript;
        // A missing script model is reported as an empty script, and hasScriptContent is false for
        // blank or whitespace-only text.
        var script = component.ScriptModel?.Script ?? string.Empty;

        return JsonSerializer.Serialize(new
        {
            logicComponentName = component.Name,
            logicComponentType,
            supportsCustomScript,
            useCustomScript = component.UseCustomScript,
            hasScriptContent = !string.IsNullOrWhiteSpace(script),
            script,
            noteToAi = supportsCustomScript
                ? component.UseCustomScript
                    ? "This Logic Component uses a custom script."
                    : "This Logic Component can use a custom script, but useCustomScript is currently false."
                : "This Logic Component type does not support custom scripts."
        }, JsonOptions);
    }

    /// <summary>
    /// The item, lock, switch and operation collections are concatenated in that order, so the
    /// first match by name in that sequence wins.
    /// </summary>
    private static IEnumerable<LogicComponentModel> GetAllLogicComponents()
    {
        var viewModel = RoomDirector.Instance.LogicComponentViewModel;

        return viewModel.ItemCollection
            .Concat(viewModel.LockCollection)
            .Concat(viewModel.SwitchCollection)
            .Concat(viewModel.OperationCollection);
    }

    /// <summary>
    /// Known presentation types map to their enum names; any other value falls back to ToString.
    /// </summary>
    private static string GetLogicComponentType(LogicComponentModel component)
    {
        return component.PresentationType switch
        {
            PresentationType.System => nameof(PresentationType.System),
            PresentationType.Puzzle => nameof(PresentationType.Puzzle),
            PresentationType.Action => nameof(PresentationType.Action),
            PresentationType.Experience => nameof(PresentationType.Experience),
            PresentationType.Lock => nameof(PresentationType.Lock),
            PresentationType.Switch => nameof(PresentationType.Switch),
            PresentationType.Operation => nameof(PresentationType.Operation),
            _ => component.PresentationType.ToString()
        };
    }
}
