/*
 * Smart object kinds; only None is pinned to 0, and the rest count up by position, as the inline
 * numbers note.
 */
namespace Calvavio.ErcBasics.Types
{
    public enum SmartObjectType
    {
        None = 0,

        VideoPlayer,         //1
        AudioPlayer,
        ImageViewer,
        TextViewer,
        TimeViewer,
        HintViewer,

        CustomViewer,       //7
        CustomHandler,      //8

        HueSceneController, //9

        /// <summary>
        /// Counting on from 9, AudioInput is 10 and VirtualIo ends the list at 29, so new members
        /// belong at the end to keep these values.
        /// </summary>
        AudioInput,
        DmxSceneController,
        AudioOutput,
        Room,
        Rtsp,
        Show,
        Browser,
        SmartSkin,
        Overlay,
        Interaction,
        Rendering,
        SmartObjectPolyDevice,
        Relay,
        Gpio,
        SceneSelector,
        LabelControl,
        Schedule,
        CounterModel,
        AudioPlayerPackage,
        VirtualIo
    }
}
