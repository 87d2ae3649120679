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
        LightEffect
    }
}
