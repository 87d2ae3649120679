/*
 * The JSON shape of the preferences file, which PreferencesService copies to and from the view
 * model.
 */
using System.Text.Json.Serialization;

using Calvavio.ErcDesigner.Types;

namespace Calvavio.ErcDesigner;

public class Preferences
{
    /// <summary>
    /// Written as the enum member's name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ThemeType Theme { get; set; }
    public bool StartMaximized { get; set; }

    public bool GroupDeviceTypes { get; set; }

    /// <summary>
    /// Initializers also apply when a key is absent from the file, because the deserializer builds
    /// the object with the default constructor.
    /// </summary>
    public bool ShowNewVersionNotifications { get; set; } = true;

    public string DataPath { get; set; }

    public int DaysToKeepHistory { get; set; } = 30;

    public bool EnableCustomDmxProfiles { get; set; }

    public bool EnableModbus { get; set; }

    public bool EnableMqttConnector { get; set; }

    public bool EnableMqttProjects { get; set; }
}
