using System.Text.Json;

namespace Calvavio.ErcDesigner.Services.AISupport.Workflow;

/// <summary>
/// Reads the JSON object an AI answer carries, with or without surrounding text or code fences.
/// </summary>
internal static class AiWorkflowJson
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static string ExtractJson(string text)
    {
        int start = text?.IndexOf('{') ?? -1;
        int end = text?.LastIndexOf('}') ?? -1;
        if (start < 0 || end < start)
            throw new InvalidOperationException("The AI response did not contain a JSON object.");
        return text!.Substring(start, end - start + 1);
    }

    public static T ParseJsonResponse<T>(string text) =>
        JsonSerializer.Deserialize<T>(ExtractJson(text), Options)
        ?? throw new InvalidOperationException("The AI response did not contain a JSON object.");
}

/// <summary>
/// Payload of a ReplaceScript edit: whether the custom script is used, and its full text.
/// </summary>
internal sealed record ScriptPayload(bool UseCustomScript, string Script);
