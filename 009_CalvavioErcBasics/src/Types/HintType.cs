/*
 * Kinds of hint content, numbered implicitly from None at 0 to Light at 8.
 */
namespace Calvavio.ErcBasics.Types
{
    public enum HintType
    {
        None,
        Text,
        Video,
        Audio,
        Image,
        Media,
        BackgroundImage,
        BackgroundVideo,
        Light
    }
}
