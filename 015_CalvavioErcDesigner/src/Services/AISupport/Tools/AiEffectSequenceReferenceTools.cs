/*
 * Produces the JSON Schema text for an Effect Sequence, the list of Effects attached to one Event.
 * Unlike the Condition schema, it builds the whole schema as nested anonymous objects and passes
 * them straight to AiJsonSchemaHelper.Serialize. The anonymous member names therefore supply the
 * schema keywords and property names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Calvavio.ErcDesigner.Services.AISupport.Tools
{
    internal static class AiEffectSequenceReferenceTools
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = false
        };

        public static string GetSchema()
        {
            const string schemaId = "https://json-schema.org/draft/2020-12/schema";
            const string title = "Effect Sequence";
            // List order and timing are independent: an Effect listed last with startTimeSecs 0
            // still starts before one listed first with startTimeSecs 5.
            const string description = "A Designer-ordered list of Effects executed for an Event. The list order is display/structure order; timing is controlled by each Effect's startTimeSecs.";
            const string typeObject = "object";
            // Nullable fields are typed as the array of string and null. Each Effect item is typed
            // only as an object, which leaves its exact shape to the per-Function schemas.
            Dictionary<string, object> properties = new()
            {
                ["logicComponentName"] = new { title = "Logic Component Name", description = "The Logic Component that owns the Event.", type = "string" },
                ["eventName"] = new { title = "Event Name", description = "The Event whose Effect Sequence is returned.", type = "string" },
                ["designerPath"] = new { title = "Designer path", description = "Optional read-only tab and row labels for user-facing text. Omit this field from edit actions.", type = new[] { "string", "null" }, readOnly = true },
                ["conditionId"] = new { title = "Condition ID", description = "The numeric ID for an On Condition Event, otherwise null.", type = new[] { "string", "null" } },
                ["effects"] = new
                {
                    title = "Effects",
                    description = "Effects in Designer display order. This order is unrelated to startTimeSecs.",
                    type = "array",
                    items = new
                    {
                        title = "Effect",
                        description = "A typed ERC Function call. Retrieve its exact schema with Reference_GetFunctionSchemas.",
                        type = typeObject
                    }
                }
            };
            // designerPath is left out of required while additionalProperties is false, so an edit
            // action may omit the read-only path but may not add keys outside these five.
            return AiJsonSchemaHelper.Serialize(new
            {
                schema = schemaId,
                title,
                description,
                type = typeObject,
                properties,
                required = new[] { "logicComponentName", "eventName", "conditionId", "effects" },
                additionalProperties = false
            });
        }
    }
}
