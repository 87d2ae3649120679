namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Category of a media file that the core stores for a room.
    /// </summary>
    public enum FileCategory
    {
        Audio,
        Image,
        Video,
        Language,
        LightEffect,
        // The files of a Media Box or Web Player page, named "<deviceId>_<file>" (the Designer's upload).
        Device
    }
}
