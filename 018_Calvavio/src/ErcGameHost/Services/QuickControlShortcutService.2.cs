/*
 * Turns keyboard input into Quick Control actions. Load rebuilds a table keyed by key and
 * modifiers from the keyboard-triggered definitions, skipping invalid and duplicate ones.
 * TryHandle normalizes the modifiers, looks up the matching definition and checks it against
 * whether the game is running. It then sends GameStop commands to the GameHost control service and
 * all others to the Core connection. The table lives on one lazily created instance, so nothing
 * matches until Load has run.
 */
using System.Windows.Input;
using Serilog;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcGameHost.Services;

/// <summary>
/// Loads the GameHost-owned keyboard shortcut table from Quick Control definitions. This service maps physical
/// input to either the existing GameHost Stop or the Core Quick Control invocation path.
/// </summary>
internal sealed class QuickControlShortcutService
{
	private static QuickControlShortcutService? _instance;

	internal static QuickControlShortcutService Instance => _instance ??= new();

	private readonly Dictionary<(Key Key, ModifierKeys Modifiers), CfgQuickControl> _shortcuts = [];

	private QuickControlShortcutService()
	{
	}

	internal void Load(IEnumerable<CfgQuickControl>? quickControls)
	{
		_shortcuts.Clear();

		// A null collection is treated as empty, which leaves the table cleared.
		foreach (var quickControl in quickControls ?? [])
		{
			if (quickControl?.Trigger?.TriggerType != QuickControlTriggerType.Keyboard)
				continue;

			// Key names parse case-insensitively, so "f5" maps to Key.F5; a name that parses to
			// Key.None is rejected like an unparseable one.
			if (string.IsNullOrWhiteSpace(quickControl.Id)
				|| !Enum.TryParse(quickControl.Trigger.Key, true, out Key key)
				|| key == Key.None)
			{
				Log.Warning("Invalid keyboard shortcut ignored. Quick Control: {QuickControlId}, Key: {Key}",
					quickControl?.Id, quickControl?.Trigger?.Key);
				continue;
			}

			(Key key, ModifierKeys modifiers) shortcut = (key, ToModifierKeys(quickControl.Trigger.Modifiers));
			// The first definition for a combination wins; later ones with the same key and
			// modifiers are logged and dropped.
			if (!_shortcuts.TryAdd(shortcut, quickControl))
			{
				Log.Warning("Duplicate keyboard shortcut ignored. Quick Control: {QuickControlId}, Shortcut: {Modifiers}+{Key}",
					quickControl.Id, shortcut.modifiers, shortcut.key);
			}
		}
	}

	internal void Clear() => _shortcuts.Clear();

	internal bool TryHandle(Key key, ModifierKeys modifiers)
	{
		// Keeps only the four modifier bits that ToModifierKeys can produce, so any other bits
		// cannot stop a lookup from matching.
		modifiers &= (ModifierKeys.Shift | ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows);
		if (!_shortcuts.TryGetValue((key, modifiers), out var quickControl))
			return false;

		bool gameRunning = RoomManager.Instance.GameInfo.GameIsRunning;
		if (!(gameRunning ? quickControl.AvailableWhenGameRunning : quickControl.AvailableWhenGameStopped))
		{
			Log.Information("Keyboard shortcut ignored because its Quick Control is unavailable. Quick Control: {QuickControlId}",
				quickControl.Id);
			// Returning true marks the key as handled even though nothing runs.
			return true;
		}

		if (quickControl.Command is not null && quickControl.Command.CommandType == QuickControlCommandType.GameStop)
		{
			GameHostControlService.Instance.ExecuteAsync(quickControl.Id);
			return true;
		}

		var connector = CoreConnection.ConnectionService.Instance.ConnectionHubConnector;
		if (connector is null)
		{
			Log.Warning("Keyboard shortcut ignored because there is no Core connection. Quick Control: {QuickControlId}",
				quickControl.Id);
			return true;
		}

		// Fire-and-forget.
		_ = connector.InvokeQuickControlAsync(quickControl.Id);
		return true;
	}

	/// <summary>
	/// Maps flag by flag rather than casting, so the numeric values of the two enums never need to
	/// line up; Control plus Shift yields ModifierKeys.Control | ModifierKeys.Shift.
	/// </summary>
	private static ModifierKeys ToModifierKeys(QuickControlKeyModifiers modifiers)
	{
		ModifierKeys result = ModifierKeys.None;
		if (modifiers.HasFlag(QuickControlKeyModifiers.Control)) result |= ModifierKeys.Control;
		if (modifiers.HasFlag(QuickControlKeyModifiers.Alt)) result |= ModifierKeys.Alt;
		if (modifiers.HasFlag(QuickControlKeyModifiers.Shift)) result |= ModifierKeys.Shift;
		if (modifiers.HasFlag(QuickControlKeyModifiers.Windows)) result |= ModifierKeys.Windows;
		return result;
	}
}
