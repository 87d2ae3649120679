/*
 * Builds AI tool definitions whose Parameters value is a JSON Schema object held as nested
 * dictionaries. Each public factory chooses the property set and the required names and passes
 * both to Create. Create wraps them in an "object" schema that forbids properties not listed. A
 * tool with no parameters gets an empty properties map and an empty required list.
 */
namespace Calvavio.ErcDesigner.Services.AISupport;

/// <summary>
/// Builds the tool definitions the Designer offers the AI service; each tool's parameters are a
/// JSON Schema object whose property names are the argument names the tool service reads.
/// </summary>
internal static class AiToolDefinitionFactory
{
    public static AiToolDefinition NoParameterTool(string name, string description) =>
        Create(name, description, new Dictionary<string, object?>(), []);

    /// <summary>
    /// The single string parameter is required here; OptionalStringParameterTool below declares the
    /// same property but leaves required empty, so the model may omit it.
    /// </summary>
    public static AiToolDefinition StringParameterTool(string name, string description, string parameterName, string parameterDescription) =>
        Create(name, description, new Dictionary<string, object?> { [parameterName] = StringProperty(parameterDescription) }, [parameterName]);

    public static AiToolDefinition OptionalStringParameterTool(string name, string description, string parameterName, string parameterDescription) =>
        Create(name, description, new Dictionary<string, object?> { [parameterName] = StringProperty(parameterDescription) }, []);

    /// <summary>
    /// Both parameters are required. If firstName equals secondName, the indexer initializer keeps
    /// only the second description, while required lists the name twice.
    /// </summary>
    public static AiToolDefinition TwoStringParameterTool(string name, string description,
        string firstName, string firstDescription, string secondName, string secondDescription) =>
        Create(name, description, new Dictionary<string, object?>
        {
            [firstName] = StringProperty(firstDescription),
            [secondName] = StringProperty(secondDescription)
        }, [firstName, secondName]);

    /// <summary>
    /// The nested "items" schema restricts the array elements to strings, and the array itself is
    /// required.
    /// </summary>
    public static AiToolDefinition StringArrayParameterTool(string name, string description, string parameterName, string parameterDescription) =>
        Create(name, description, new Dictionary<string, object?>
        {
            [parameterName] = new Dictionary<string, object?>
            {
                ["type"] = "array",
                ["items"] = new Dictionary<string, object?> { ["type"] = "string" },
                ["description"] = parameterDescription
            }
        }, [parameterName]);

    private static Dictionary<string, object?> StringProperty(string description) =>
        new() { ["type"] = "string", ["description"] = description };

    /// <summary>
    /// For StringParameterTool("T", "d", "url", "u") this yields
    /// {"type":"object","properties":{"url":{"type":"string","description":"u"}},"required":["url"],"additionalProperties":false};
    /// setting additionalProperties to false tells the model to send only the listed argument
    /// names.
    /// </summary>
    private static AiToolDefinition Create(string name, string description, Dictionary<string, object?> properties, string[] required) =>
        new()
        {
            Name = name,
            Description = description,
            Parameters = new Dictionary<string, object?>
            {
                ["type"] = "object",
                ["properties"] = properties,
                ["required"] = required,
                ["additionalProperties"] = false
            }
        };
}
