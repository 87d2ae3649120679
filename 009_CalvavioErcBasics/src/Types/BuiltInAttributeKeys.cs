namespace Calvavio.ErcBasics.Types;

/// <summary>
/// Keys for attribute entries; their string values must stay stable wherever they are stored or
/// exchanged.
/// </summary>
public class BuiltInAttributeKeys
{
    public const string Value = "Value";
    public const string Id = "Id";
    public const string ObjectId = "ObjectId";
    public const string DeviceId = "DeviceId";
    public const string ChannelPath = "ChannelPath";
    public const string ImmediateValueLog = "ImmediateValueLog";
    public const string SuppressValueLog = "SuppressValueLog";
    /// <summary>
    /// The value stored under this key is a CommandType enum value.
    /// </summary>
    public const string CommandType = "CommandType";  // A CommandType enum
    public const string ConnectionId = "ConnectionId";
    public const string RepeatCount = "RepeatCount";
    public const string Intensity = "Intensity";
    public const string ByteValue = "ByteValue";
    public const string Proportion = "Proportion";
    public const string Duration = "Duration";
    public const string Duration2 = "Duration2";
    public const string Color = "Color";
    public const string Temperature = "Temperature";
    public const string Position = "Position";
    public const string Volume = "Volume";
    public const string Level = "Level";
    public const string Loop = "Loop";
    public const string Param = "Param";
    public const string MediaFile = "MediaFile";
    /// <summary>
    /// Paths under these file keys are relative to the folder named in the trailing comment, not
    /// absolute paths.
    /// </summary>
    public const string PatternFile = "PatternFile"; // a LightEffect file of the configuration the core runs
    public const string SpeedFactor = "SpeedFactor";
    public const string Scene = "Scene";
    public const string Hint = "Hint"; // for GameHost a hint message object can be passed as this attribute
    public const string Language = "Language"; //  a language code like "en" or "de" or "fr"
    public const string SkillLevel = "SkillLevel"; // a skill level number (0,1,2,3,....)
    public const string TeamCount = "TeamCount"; // a team count number (1,2,3,...)
    public const string TeamInfo = "TeamInfo";
    public const string GameInfo = "GameInfo";
    public const string Text = "Text"; //  typically used for the GameHost
    public const string TaskId = "TaskId";
    public const string TaskName = "TaskName";
    public const string QuickControlId = "QuickControlId";
    public const string AudioPlayerChannel = "AudioPlayerChannel";
    // For MQTT sending the topic and payload
    public const string MqttTopic = "MqttTopic";
    public const string MqttPayload = "MqttPayload";
    public const string HintAudioFile = "HintAudioFile"; // relative to Global.StoragePath/Hints
    public const string HintVideoFile = "HintVideoFile"; // relative to Global.StoragePath/Hints
    public const string HintImageFile = "HintImageFile"; // relative to Global.StoragePath/Hints
    public const string HintIntroId = "HintIntroId"; // for HintIntroduction
    public const string HintIntroMedia = "HintIntroMedia"; // for HintIntroduction
}
