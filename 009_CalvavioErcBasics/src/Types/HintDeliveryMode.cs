/*
 * Ways to deliver a hint; Immediate is 0, and the rest follow as 1 to 3.
 */
namespace Calvavio.ErcBasics.Types
{
    public enum HintDeliveryMode
    {
        Immediate = 0,
        AfterVideo,
        AfterAudio,
        None,
    }
}
