namespace Calvavio.ErcBasics.Types
{
    /// <summary>
    /// Explicit values keep stored or sent categories stable if members are reordered.
    /// </summary>
    public enum GameHostControlCategory
    {
        General = 0,
        Hints = 1,
        ActiveTasks = 2
    }

    /// <summary>
    /// Numbers are set explicitly so saved shortcuts and messages keep their meaning; append new
    /// controls with new numbers rather than renumbering.
    /// </summary>
    public enum GameHostControl
    {
        /// <summary>
        /// Zero doubles as the default of an unset field, so it must stay "no action".
        /// </summary>
        None = 0,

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
        Microphone = 27
    }
}
