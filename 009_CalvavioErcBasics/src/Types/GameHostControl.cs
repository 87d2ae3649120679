/*
 * Two independent enums: the groups that operator controls can be sorted into, and the controls
 * themselves. Every member has an explicit number, so a stored numeric value keeps its meaning
 * even if members are reordered.
 */
namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Categories are numbered 0 to 6; neither enum here links a control to a category.
    /// </summary>
    public enum GameHostControlCategory
    {
        General = 0,
        Hints = 1,
        ActiveTasks = 2,
        Recording = 3,
        SpecialFunctions = 4,
        Microphone = 5,
        World = 6
    }

    public enum GameHostControl
    {
        /// <summary>
        /// None is 0, which is also the default value of a GameHostControl field that was never
        /// assigned.
        /// </summary>
        None = 0,

        /// <summary>
        /// Controls run without gaps from 1 to 49, so casting 50 or more to this type gives a value
        /// with no name.
        /// </summary>
        StartGame = 1,
        ResetGame = 2,
        AddTime = 3,
        SubtractTime = 4,
        ToggleProgressOverride = 5,
        SelectNextLanguage = 6,
        ConfirmDialog = 7,
        CancelDialog = 8,

        OpenRoomHintList = 9,
        OpenPuzzleHintList = 10,
        CloseHintList = 11,
        SelectNextHint = 12,
        SelectPreviousHint = 13,
        ShowSelectedHint = 14,
        ShowSpecificHint = 15,
        RepeatLastHint = 16,
        HideActiveHint = 17,
        FocusCustomHintInput = 18,

        SelectNextActiveTask = 19,
        SelectPreviousActiveTask = 20,
        CompleteSelectedActiveTask = 21,
        StartMicrophoneToSelectedPaInterface = 22,
        StopMicrophoneToSelectedPaInterface = 23,
        HoldSelectedMicrophoneRouting = 24,
        StartMicrophone = 25,
        CancelMicrophone = 26,
        Microphone = 27,
        StartRecording = 28,
        ConfigureNextRecording = 29,
        StopRecording = 30,
        PlayRecording = 31,
        ConfigureRecordingPlayback = 32,
        StopRecordingPlayback = 33,
        ToggleRecordingPlayback = 34,
        StopAllPlayback = 35,
        ShowPrompt = 36,
        HidePrompt = 37,
        StartBossHint = 38,
        EndBossHint = 39,
        StartMusicFadeIn = 40,
        FadeDownAmbience = 41,
        EndMusicFadeOut = 42,
        PartyMicrophoneEnable = 43,
        PartyMicrophoneDisable = 44,
        MicrophoneClearDestination = 45,
        MicrophoneRouteToDestination = 46,
        EnableMobileLink = 47,
        DisableMobileLink = 48,
        MobileLinkSendToGame = 49
    }
}
