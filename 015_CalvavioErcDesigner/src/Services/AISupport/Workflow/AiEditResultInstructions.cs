/*
 * Holds a fixed block of instruction text for the AI assistant on how to word the user-facing
 * result of an accepted edit. It asks for a concrete first-person summary that names the Logic
 * Component and the real ObjectIds, filenames and values. It also asks for normally one changeRow
 * per Designer page, tab or panel instead of one per field.
 */
using System.Text.Json.Serialization;

namespace Calvavio.ErcDesigner.Services.AISupport.Workflow
{
    internal static class AiEditResultInstructions
    {
        /// <summary>
        /// A C# verbatim string, so each doubled quote becomes a single quote and the line breaks
        /// are part of the value. The rules name the keys summary, changeRows, area, target, change
        /// and note, plus designerPath and designerProperties. Renaming any of them here changes
        /// which fields the text asks the model to fill or use.
        /// </summary>
        public const string Text =
@"User-facing edit result instructions:
- The top-level summary is the short overall explanation shown to the user.
- Write the summary and changeRows in natural user-facing language, as if the accepted edit is being made by Designer.
- Prefer active first-person wording such as ""I changed"", ""I set"", ""I added"", ""I removed"" or ""I replaced"".
- Do not write label-style summaries such as ""Rotary Puzzle Game Host Information: monitor RotarySensor"".
- Do not write internal/proposal wording such as ""prepared"", ""would change"", ""will update"" or ""proposed"".
- The summary must name the concrete Logic Component and, where relevant, its Designer tab and row using the supplied designerPath or designerProperties.
- When the edit action uses or changes ObjectIds, media filenames, condition values, setting values, timing values or script-relevant names, the summary must explicitly include those real names and values.
- Do not write a generic summary such as ""updated the Game Host information"" when concrete ObjectIds, media filenames or values were applied.
- changeRows are rows for the AI Assistant panel, not a raw list of every changed field.
- Normally return one changeRow for the one Designer page, tab or panel edited by this work item.
- Only return multiple changeRows when one work item intentionally changes multiple visible Designer pages, tabs or panels.
- For each changeRow, use the canonical area and target keys required by this work item. Designer formats those keys for display.
- For each changeRow, change is a compact natural-language user-facing row summary. It must list the visible names of the changed settings and concrete new ObjectIds, media filenames or values.
- For each changeRow, note is optional supporting context. Use an empty string when there is no useful extra note.
- Do not use one changeRow per field when those fields belong to the same Designer page, tab or panel.
- Do not use note to repeat the change or to say that the result matches the request.
- Do not mention unchanged fields, Objects, Events, media files or settings as changed.";
    }
}
