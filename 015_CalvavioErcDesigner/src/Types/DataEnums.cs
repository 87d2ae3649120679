/*
 * Collects plain enumerations for audio loading, device discovery, command categories and logic
 * editor views. No member sets an explicit value, so each is numbered from zero in declaration
 * order, and the first member of each enum is its default.
 */
#pragma warning disable CA1069
// ReSharper disable InconsistentNaming


namespace Calvavio.ErcDesigner.Types
{
	public enum AudioLoadState
	{
		Success,
		NoConnection,
		WindowsOs,
		NoAudioCards,
		UnknownError
	}




	/// <summary>
	/// The comment groups are only labels, and values follow position: NotApplicable is 0, Light is
	/// 1 and Alert is 11. Inserting a member therefore shifts every later number.
	/// </summary>
	public enum CommandCategoryType
	{
		//Ignore
		NotApplicable,
		//Received from library
		Light,
		Duration,
		Duration2,
		Value,
		//Created in Designer
		Media,
		Image,
		Text,             // Modeless window
		Custom,           // Custom interface
		Operation,        // Operation editor window
		ParameterLess,    // Only COMMAND


		//New
		Alert,          // ALARM
		Percentage,
		Lock,          // LOCK
		Switch,         // SWITCH
		Scene,          // SCENE_RECALL
		AudioInput,
		DuckingLevel,
		Pattern,
	}

	public enum DiscoveryState
	{
		Unassigned,
		NotDiscovered,
		Discovered,
		Indicating,
		AssignedStateUnknown
	}



	public enum LogicDockingTab
    {
        None,
        Properties,
        EffectSequence,
        Script,
        TaskControl
    }




    public enum LogicPropertiesFocusTarget
    {
        None,
        Name,
        SolvedConditions,
        GameHostNote,
        ConditionalEffects,
        Events
    }



	public enum LogicViewType
	{
		LogicView,
		LockView,
		TriggerView,
		SwitchView,
		HintView,
		QuickControlsView
	}



	public enum ScrollRequestType
	{
		None,
        Left,
        Right
	}



	public enum ThemeType
	{
        Dark,
        Light
	}
}

#pragma warning restore CA1069
