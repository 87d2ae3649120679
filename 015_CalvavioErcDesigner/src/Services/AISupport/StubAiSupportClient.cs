/*
 * Answers AI chat requests locally with canned responses and makes no service call.
 * SendMessageAsync waits briefly, then picks a response by requested capability, then by system
 * prompt, then by edit keywords in the user message. Only the light-pattern path parses the
 * request body, shaping a fixed pattern around the selected channels. The other paths return
 * constant text or a sample edit proposal, and no state is kept between calls.
 */
using System.Text.Json;

namespace Calvavio.ErcDesigner.Services.AISupport
{
    public sealed class StubAiSupportClient : IAiSupportClient
    {
        /// <summary>
        /// Order matters: a request listing both capabilities gets the planning response, and
        /// either capability wins over a DMX Light Pattern system prompt.
        /// </summary>
        public async Task<AiChatResponse> SendMessageAsync(AiChatRequest request, CancellationToken cancellationToken)
        {
            // Simulated 250 ms latency; cancelling during the wait makes the delay throw, so no
            // response is built.
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);

            // A null capability list makes the expression null, which fails == true; capability
            // names match ignoring case.
            if (request.RequestedCapabilities?.Contains("WorkItemPlanning", StringComparer.OrdinalIgnoreCase) == true)
            {
                return CreateWorkItemPlanningResponse(request);
            }

            if (request.RequestedCapabilities?.Contains("WorkItemExecution", StringComparer.OrdinalIgnoreCase) == true)
            {
                return CreateWorkItemExecutionResponse(request);
            }

            // This marker is matched case-sensitively, unlike the capability names.
            if (request.SystemPrompt?.Contains("DMX Light Pattern", StringComparison.Ordinal) == true)
            {
                return CreateLightPatternResponse(request);
            }

            // These are substring matches that ignore case, so "Please UPDATE the timer" and even
            // "exchange" (which contains "change") trigger the sample proposal; a null message
            // makes every test false.
            bool returnTestProposal = request.UserMessage?.Contains("edit", StringComparison.OrdinalIgnoreCase) == true ||
                request.UserMessage?.Contains("change", StringComparison.OrdinalIgnoreCase) == true ||
                request.UserMessage?.Contains("update", StringComparison.OrdinalIgnoreCase) == true;

            // A blank conversation id is replaced by a new GUID; otherwise the caller's id is
            // echoed back.
            return new AiChatResponse
            {
                ConversationId = string.IsNullOrWhiteSpace(request.ConversationId)
                    ? Guid.NewGuid().ToString()
                    : request.ConversationId,
                AssistantMessage = returnTestProposal
                    ? "This is the local stub client. I changed a sample script so the update UI can be tested."
                    : "This is the local stub client. The system prompt, generated user context and AI tool contracts are ready for implementation.",
                EditProposal = returnTestProposal
                    ? CreateSampleEditProposal()
                    : null
            };
        }

        /// <summary>
        /// The user message must be a JSON object with a string channelSelection: Parse throws on
        /// malformed text and GetProperty throws when that property is absent, while requestedName
        /// and instruction are optional.
        /// </summary>
        private static AiChatResponse CreateLightPatternResponse(AiChatRequest request)
        {
            using JsonDocument document = JsonDocument.Parse(request.UserMessage);
            JsonElement root = document.RootElement;
            string? requestedName = root.TryGetProperty("requestedName", out JsonElement nameElement)
                ? nameElement.GetString()
                : null;
            string channelSelection = root.GetProperty("channelSelection").GetString() ?? string.Empty;
            // A missing or null instruction becomes empty, so neither keyword check below can
            // match.
            string instruction = root.TryGetProperty("instruction", out JsonElement instructionElement)
            ? instructionElement.GetString() ?? string.Empty
            : string.Empty;

            // English and Dutch keywords, matched as case-insensitive substrings; "rainbow fade"
            // sets this flag and the intensity flag.
            bool asksForColorChannel = new[]
            {
                "color", "colour", "kleur", "rgb", "hue", "rainbow", "regenboog"
            }.Any(word => instruction.Contains(word, StringComparison.OrdinalIgnoreCase));

            bool asksForIntensityChannel = new[]
            {
                "intensity", "brightness", "dim", "fade", "flicker", "intensiteit", "helderheid", "knipper"
            }.Any(word => instruction.Contains(word, StringComparison.OrdinalIgnoreCase));

            // Covers both directions: IntensityOnly with a colour word, or ColorOrTemperatureOnly
            // with an intensity word, with each && binding before the ||. Example: "intensityonly"
            // plus "make a rainbow" gives true, which empties keyframes and modulations and fills
            // both message fields.
            bool missingColorChannel =
                string.Equals(channelSelection, "IntensityOnly", StringComparison.OrdinalIgnoreCase) && asksForColorChannel ||
                string.Equals(channelSelection, "ColorOrTemperatureOnly", StringComparison.OrdinalIgnoreCase) && asksForIntensityChannel;

            // Any other selection, including empty or unknown text, leaves both intensity and
            // colour enabled.
            bool canUseIntensity = !string.Equals(channelSelection, "ColorOrTemperatureOnly", StringComparison.OrdinalIgnoreCase);
            bool canUseColor = !string.Equals(channelSelection, "IntensityOnly", StringComparison.OrdinalIgnoreCase);

            // Serialized with default options, so property names appear as written and null values
            // stay in the JSON. IntensityOnly yields mixMode "Intensity" with ensureOff true;
            // ColorOrTemperatureOnly yields "Rgb" with ensureOff false.
            var response = new
            {
                missingRequiredChannel = missingColorChannel,
                missingChannelMessage = missingColorChannel
                    ? "The request needs DMX channels that are excluded by the selected Pattern channels."
                    : null,
                suggestedResolution = missingColorChannel
                    ? "Select a channel option that includes the requested color or intensity channels and try again."
                    : null,
                patternName = string.IsNullOrWhiteSpace(requestedName)
                    ? "Generated Pattern"
                    : requestedName,
                description = "Locally generated test Pattern.",
                cycleMs = 8,
                loop = true,
                ensureOff = canUseIntensity,
                mixMode = canUseColor ? "Rgb" : "Intensity",
                keyframes = missingColorChannel
                    ? []
                    : new object[]
                    {
                        new
                        {
                            // Two keyframes at 0 and 8 ms span the 8 ms cycle; an excluded
                            // channel's value is null, and colorTemperature is always null.
                            atMs = 0d,
                            interpolation = "Linear",
                            intensity = canUseIntensity ? 0.65 : (double?)null,
                            colorTemperature = (double?)null,
                            color = canUseColor ? "#FF9A45" : null
                        },
                        new
                        {
                            atMs = 8d,
                            interpolation = "Hold",
                            intensity = canUseIntensity ? 0.75 : (double?)null,
                            colorTemperature = (double?)null,
                            color = canUseColor ? "#FFB060" : null
                        }
                    },
                modulations = missingColorChannel || !canUseIntensity
                    ? []
                    : new object[]
                    {
                        new
                        {
                            // This modulation acts on intensity, so it is emitted only when
                            // intensity is allowed and no channel is missing; its numbers are
                            // constants, identical on every call.
                            attribute = "Intensity",
                            mode = "Noise",
                            amount = 0d,
                            ratePerSecond = 8d,
                            min = 0.08,
                            max = 8.0,
                            step = 0.5,
                            seed = 1234
                        }
                    }
            };

            // Unlike the other paths, this response always gets a fresh conversation id and
            // ignores any id in the request.
            return new AiChatResponse
            {
                ConversationId = Guid.NewGuid().ToString(),
                AssistantMessage = JsonSerializer.Serialize(response)
            };
        }

        /// <summary>
        /// Returns a fixed direct answer with no work items; the request supplies only the
        /// conversation id.
        /// </summary>
        private static AiChatResponse CreateWorkItemPlanningResponse(AiChatRequest request)
        {
            const string result = """
{
  "analysisType": "AnalyseUserPrompt",
  "responseType": "DirectAnswer",
  "chatTitle": "Test Local AI Assistant",
  "summary": "Direct answer.",
  "directAnswer": "This is the local stub client. AnalyseUserPrompt can answer directly or return edit work items.",
  "needsConfirmation": false,
  "confirmationQuestion": null,
  "workItems": [],
  "validationMessages": []
}
""";

            return new AiChatResponse
            {
                ConversationId = string.IsNullOrWhiteSpace(request.ConversationId)
                    ? Guid.NewGuid().ToString()
                    : request.ConversationId,
                AssistantMessage = result
            };
        }

        /// <summary>
        /// Returns the same constant JSON for every work item; only the conversation id comes from
        /// the request.
        /// </summary>
        private static AiChatResponse CreateWorkItemExecutionResponse(AiChatRequest request)
        {
            const string result = """
{
  "responseType": "StubWorkItemResult",
  "message": "This is a local stub response for the selected work item. The request, prompt, tools and tool loop can be inspected in the debug output."
}
""";

            return new AiChatResponse
            {
                ConversationId = string.IsNullOrWhiteSpace(request.ConversationId)
                    ? Guid.NewGuid().ToString()
                    : request.ConversationId,
                AssistantMessage = result
            };
        }

        /// <summary>
        /// Builds a new proposal on each call, independent of the request: three descriptive change
        /// rows and one ReplaceScript operation. Format "N" writes the GUID as 32 hex digits
        /// without hyphens.
        /// </summary>
        private static AiEditProposal CreateSampleEditProposal()
        {
            return new AiEditProposal
            {
                ProposalId = $"stub-{Guid.NewGuid():N}",
                Summary = "Sample script update applied.",
                ChangeRows =
                [
                    new AiEditChangeRow
                    {
                        Area = "Logic Component",
                        Target = "Mineral Puzzle",
                        Change = "Changed Duration from 60 to 90 seconds",
                        Note = "Gives players more time after adding the RFID step"
                    },
                    new AiEditChangeRow
                    {
                        Area = "Effect Sequence",
                        Target = "Mineral Puzzle / On Activate",
                        Change = "Added playMedia at 0 seconds",
                        Note = "Plays the intro audio when the puzzle starts"
                    },
                    new AiEditChangeRow
                    {
                        Area = "Script",
                        Target = "Mineral Puzzle",
                        Change = "Changed solve behavior",
                        Note = "Now waits for three RFID tags in order and resets on a wrong tag"
                    }
                ],
                Operations =
                [
                    new AiLogicEditOperation
                    {
                        // Serializing a string gives a JSON string element holding the script
                        // text, not a patch object.
                        TargetType = "Script",
                        TargetId = "Mineral Puzzle",
                        OperationType = "ReplaceScript",
                        JsonPatchOrReplacement = JsonSerializer.SerializeToElement(
                            "/* Logic summary */\n// Sample replacement script generated by the stub client.")
                    }
                ],
                ValidationMessages = []
            };
        }
    }
}
