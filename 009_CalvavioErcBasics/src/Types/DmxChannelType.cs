namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// What a DMX channel of a fixture drives.
    /// </summary>
    public enum DmxChannelType
    {
        Unknown,
        Red,
        Green,
        Blue,
        White,
        WarmWhite,
        ColdWhite,
        Cyan,
        Magenta,
        Yellow,
        RedYellow,
        RedMagenta,
        GreenYellow,
        GreenCyan,
        BlueCyan,
        BlueMagenta,
        Dimmer,
        Control
    }
}
