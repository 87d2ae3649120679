using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Properties;
using Calvavio.ErcDesigner.Types;
using System.Text.Json.Serialization;
using System.Windows.Media.TextFormatting;

namespace Calvavio.ErcDesigner
{
    /// <summary>
    /// Holds various UI settings
    /// </summary>
    public class Preferences
    {
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ThemeType Theme { get; set; }

        public bool StartMaximized { get; set; }

        public bool GroupDeviceTypes { get; set; }

        public bool MainGameSettingsExpanded { get; set; }

        public bool MainHintDefaultsExpanded { get; set; }

        public string DataPath { get; set; }
    public bool ShowNewVersionNotifications { get; set; } = true;
    public bool EnableCustomDmxProfiles { get; set; }

    public bool EnableModbus { get; set; } = false;
    public bool EnableMqttConnector { get; set; } // user has globally enabled MQTT Connector
    public bool EnableMqttProjects { get; set; } // user wants to show Projects and Project Management functions

    public int DaysToKeepHistory { get; set; } = 30;
}
}
