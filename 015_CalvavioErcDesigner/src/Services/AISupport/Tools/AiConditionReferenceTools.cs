/*
 * Produces the JSON Schema text that describes a Condition, which compares one project Object's
 * state value against a configured value. GetSchema fills a property dictionary and hands it to
 * AiJsonSchemaHelper.ObjectSchema with all three property names marked required. It then adds a
 * schema identifier entry to the returned dictionary and serializes the result.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Calvavio.ErcDesigner.Services.AISupport.Tools
{
    internal static class AiConditionReferenceTools
    {
        public static string GetSchema()
        {
            const string title = "Condition";
            // The Active/Inactive wording is only a display alias for comparisons against zero, so
            // an Input whose value is 3, tested with NotEquals 0, reads as 'is Active'.
            const string description = "A condition compares the state value of one existing project Object to a configured value. For Input and Output objects, the Designer displays NotEquals 0 as 'is Active' and Equals 0 as 'is Inactive'.";
            Dictionary<string, object> properties = new()
            {
                ["objectId"] = AiJsonSchemaHelper.Property("Object ID", "string", "Object whose state value is evaluated. Use Project_GetObjects to retrieve existing ObjectIds."),
                ["conditionOperator"] = AiJsonSchemaHelper.Property("Operator", "string", "Comparison operator. Equals means ==, NotEquals means !=, GreaterThan means >, GreaterThanOrEqual means >=, LessThan means < and LessThanOrEqual means <=. For Input and Output active/connected/on conditions, use NotEquals with value 0. For inactive/disconnected/off conditions, use Equals with value 0.", enumValues: ["Equals", "NotEquals", "GreaterThan", "GreaterThanOrEqual", "LessThan", "LessThanOrEqual"]),
                ["value"] = AiJsonSchemaHelper.Property("Value", "string", "Comparison value stored as text. Its content must match the state value type returned by Reference_GetObjectTypeDefinitions for the referenced Object. For Input and Output active/inactive aliases, use value 0 with NotEquals or Equals.")
            };
            Dictionary<string, object> schema = AiJsonSchemaHelper.ObjectSchema(
                title,
                description,
                properties,
                required: ["objectId", "conditionOperator", "value"]);
            // Set on the dictionary that ObjectSchema returned, so the indexer replaces any schema
            // entry already present.
            schema["schema"] = "https://json-schema.org/draft/2020-12/schema";
            return AiJsonSchemaHelper.Serialize(schema);
        }
    }
}
