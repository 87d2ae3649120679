/*
 * Serializes the Logic editor's current selection (component, properties tab, event, designer
 * properties and arrow) into one JSON object for the UI_GetContext tool.
 */
using System.Text.Json;

namespace Calvavio.ErcDesigner.Services.AISupport.Tools;

/// <summary>
/// Answers UI_GetContext: what the user has selected in the Logic editor.
/// </summary>
internal static class AiUiTools
{
    public static string GetContext()
    {
        var logic = RoomDirector.Instance.LogicComponentViewModel;
        var component = logic.CurrentLogicComponent;
        // SelectedArrowRelation is read only while HasCurrentArrow is true; otherwise
        // selectedArrow is reported as null.
        var arrow = logic.HasCurrentArrow ? logic.SelectedArrowRelation : null;
        // Without a selected component, the component-based fields are written as JSON null rather
        // than left out, because the default options keep null properties.
        return JsonSerializer.Serialize(new
        {
            selectedLogicComponentName = component?.Name,
            selectedPropertiesTab = logic.SelectedPropertiesTab,
            selectedEvent = component?.CurrentEvent?.Title,
            designerProperties = component is null ? null : AiLogicPropertiesContext.Describe(component),
            selectedArrow = arrow is null ? null : new
            {
                from = arrow.SourceName,
                to = arrow.TargetName,
                limitSkillLevels = arrow.LimitSkillLevels,
                skillLevels = arrow.SkillLevels
            }
        });
    }
}
