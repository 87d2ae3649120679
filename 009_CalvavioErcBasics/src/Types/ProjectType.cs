namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Project kinds pinned to the values 0 to 5; Full is the default.
    /// </summary>
    public enum ProjectType
    {
        Full = 0,
        Mqtt = 1,
        MqttSbusOnly = 2,
        AdCampaign = 3,
        GameHost = 4,
        Installed = 5,
    }
}
