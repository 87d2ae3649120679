/*
 * Plain settable data classes for AI chat traffic. The request carries the user message, prompt,
 * tool definitions, tool results and requested capabilities. The response carries assistant text,
 * an optional edit proposal and tool requests, along with the tool, proposal, change-row,
 * operation and validation-message shapes they contain. Every list property starts as an empty
 * collection, so a freshly built object holds no null lists, although a setter or deserializer may
 * still assign null.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Calvavio.ErcDesigner.Services.AISupport;
public sealed class AiChatRequest
{
    public string? ConversationId { get; set; }
    public string? UserMessage { get; set; }
    public string? DesignerVersion { get; set; }
    public string? SystemPrompt { get; set; }
    public string? PreviousProviderResponseId { get; set; }
    public IReadOnlyList<AiToolDefinition> Tools { get; set; } = [];
    public IReadOnlyList<AiToolResult> ToolResults { get; set; } = [];
    public IReadOnlyList<string> RequestedCapabilities { get; set; } = [];
}

public sealed class AiChatResponse
{
    public string? ConversationId { get; set; }
    public string? AssistantMessage { get; set; }
    public AiEditProposal? EditProposal { get; set; }
    public string? ProviderResponseId { get; set; }
    public IReadOnlyList<AiToolRequest> ToolRequests { get; set; } = [];
}
public sealed class AiToolRequest
{
    public string? RequestId { get; set; }
    public string? ToolName { get; set; }
    /// <summary>
    /// Arguments are kept as raw JsonElement values keyed by name, so the consumer reads each one
    /// with its own expected type.
    /// </summary>
    public Dictionary<string, JsonElement> Arguments { get; set; } = [];
}

public sealed class AiToolDefinition
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public object? Parameters { get; set; }
}

public sealed class AiToolResult
{
    public string? RequestId { get; set; }
    public string? ToolName { get; set; }
    public string? Output { get; set; }
}

public sealed class AiEditProposal
{
    public string? ProposalId { get; set; }
    public string? Summary { get; set; }
    public IReadOnlyList<AiEditChangeRow> ChangeRows { get; set; } = [];
    public IReadOnlyList<AiLogicEditOperation> Operations { get; set; } = [];
    public IReadOnlyList<AiValidationMessage> ValidationMessages { get; set; } = [];
}

public sealed class AiEditChangeRow
{
    public string? Area { get; set; }
    public string? Target { get; set; }
    public string? Change { get; set; }
    public string? Note { get; set; }
}

public sealed class AiLogicEditOperation
{
    public string? TargetType { get; set; }
    public string? TargetId { get; set; }
    public string? OperationType { get; set; }
    public string? SourceText { get; set; }
    /// <summary>
    /// A default JsonElement has ValueKind Undefined, which is what this holds when no patch or
    /// replacement has been assigned.
    /// </summary>
    public JsonElement JsonPatchOrReplacement { get; set; }
    public bool TargetsNewConditionalEvent { get; set; }
}

public sealed class AiValidationMessage
{
    public string? Severity { get; set; }
    public string? Message { get; set; }
}
