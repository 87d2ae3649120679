/*
 * Carries a condition's id, title, presentation type, optional action and action name; JSON writes
 * both enums by name, and a missing action stays null.
 */
using Calvavio.ErcBasics.Types;
using System.Text.Json.Serialization;

namespace Calvavio.ErcBasics.Dtos;

public class DtoUnreadyCondition
{
    public string Id { get; set; }

    public string Title { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PresentationType PresentationType { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ActionType? VisualTaskAction { get; set; }

    public string ActionName { get; set; }
}
