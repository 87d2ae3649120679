/*
 * Keyboard-triggered quick controls from configuration are indexed by key plus modifiers, and key
 * presses are matched against that table. A matched control is first checked against whether the
 * game is running. It then either opens a microphone hold tracked per key, runs a local game-host
 * control, or is forwarded over the Core connection. Key releases close a hold by sending "off"
 * with the press id that opened it. Load must run before TryHandle can match anything, and Clear
 * ends open holds before emptying the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcGameHost.CoreConnection;
using Serilog;

namespace Calvavio.ErcGameHost.Services
{
    internal sealed class QuickControlShortcutService
    {
        private static QuickControlShortcutService _instance;

        /// <summary>
        /// The instance is created on first access; the private constructor makes this the only way
        /// to get one.
        /// </summary>
        internal static QuickControlShortcutService Instance
            => _instance ?? (_instance = new QuickControlShortcutService());

        /// <summary>
        /// The modifier part holds only Control, Alt, Shift and Windows bits, so it matches the
        /// masked value that TryHandle looks up.
        /// </summary>
        private readonly Dictionary<(Key, ModifierKeys), CfgQuickControl> _shortcuts = new Dictionary<(Key, ModifierKeys), CfgQuickControl>();
        /// <summary>
        /// There is at most one open hold per key, and the stored id pairs the later "off" message
        /// with its "on".
        /// </summary>
        private readonly Dictionary<Key, string> _microphonePresses = new Dictionary<Key, string>();

        private QuickControlShortcutService()
        {
        }

        internal void Load(IEnumerable<CfgQuickControl> quickControls)
        {
            // Only the table is rebuilt, so holds opened before a reload can still be released by
            // their key.
            _shortcuts.Clear();
            foreach (var quickControl in quickControls ?? Array.Empty<CfgQuickControl>())
            {
                if (quickControl?.Trigger?.TriggerType != QuickControlTriggerType.KeyboardShortcut)
                {
                    continue;
                }

                // The parse ignores case, so "f5" gives Key.F5.
                if (string.IsNullOrWhiteSpace(quickControl.Id)
                    || !Enum.TryParse(quickControl.Trigger.Key, true, out Key key)
                    || key == Key.None)
                {
                    Log.Warning("Invalid keyboard shortcut ignored. Quick Control: {QuickControlId}, Key: {Key}", quickControl?.Id, quickControl?.Trigger?.Key);
                    continue;
                }

                var shortcut = (key, ToModifierKeys(quickControl.Trigger.Modifiers));
                // When two controls share a combination, the first one loaded keeps it and later
                // ones are only logged.
                if (!_shortcuts.TryAdd(shortcut, quickControl))
                {
                    Log.Warning("Duplicate keyboard shortcut ignored. Quick Control: {QuickControlId}, Shortcut: {Modifiers}+{Key}", quickControl.Id, shortcut.Item2, shortcut.Item1);
                }
            }
        }

        internal void Clear()
        {
            // Holds are released before the table is emptied so that no microphone is left on.
            ReleaseMicrophones();
            _shortcuts.Clear();
        }

        internal bool TryRelease(Key key)
        {
            // Keys without an open hold return false, letting the caller treat an ordinary key-up
            // as unhandled.
            if (!_microphonePresses.Remove(key, out var pressId))
            {
                return false;
            }

            MicrophoneService.Instance.SendAsync(null, false, pressId);
            return true;
        }

        internal void ReleaseMicrophones()
        {
            // The keys are copied because TryRelease removes entries, and changing the dictionary
            // while enumerating it would throw.
            foreach (var key in _microphonePresses.Keys.ToArray())
            {
                TryRelease(key);
            }
        }

        internal bool TryHandle(Key key, ModifierKeys modifiers)
        {
            modifiers &= ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift | ModifierKeys.Windows;
            if (!_shortcuts.TryGetValue((key, modifiers), out var quickControl))
            {
                return false;
            }

            var available = RoomManager.Instance.GameInfo.GameIsRunning
                ? quickControl.AvailableWhenGameRunning
                : quickControl.AvailableWhenGameStopped;

            // This returns true so the key press still counts as consumed even though nothing
            // runs.
            if (!available)
            {
                Log.Information("Keyboard shortcut ignored because its Quick Control is unavailable. Quick Control: {QuickControlId}", quickControl.Id);
                return true;
            }

            if (quickControl.Command?.CommandType == QuickControlCommandType.GameHost)
            {
                if (quickControl.Command.IsMicrophoneHold)
                {
                    var control = quickControl.Command.GameHostControl;
                    // The selected-routing control takes its target from the main window at press
                    // time. Other controls use the configured destination.
                    var destination = control == GameHostControl.HoldSelectedMicrophoneRouting
                        ? (Application.Current?.MainWindow as MainWindow)?.SelectedRoutingForHold
                        : quickControl.Command.MicrophoneDestinationId;
                    // Push-to-talk and the start to the selected destination without a
                    // destination send null (the core follows the room). The selected-routing hold
                    // does nothing without one.
                    if (control == GameHostControl.HoldSelectedMicrophoneRouting && string.IsNullOrEmpty(destination))
                    {
                        return true;
                    }

                    var pressId = Guid.NewGuid().ToString("N");
                    // TryAdd fails while the key is still held, for example on auto-repeat, so
                    // repeats send no extra "on" and the new id is dropped.
                    if (_microphonePresses.TryAdd(key, pressId))
                    {
                        MicrophoneService.Instance.SendAsync(string.IsNullOrEmpty(destination) ? null : destination, true, pressId);
                    }

                    return true;
                }

                // The task is not awaited, so TryHandle returns before the control finishes.
                GameHostControlService.Instance.ExecuteAsync(quickControl.Id);
                return true;
            }

            // Any other command, including one with a null Command, is sent to the Core
            // connection.
            if (ConnectionService.Instance.ConnectionHubConnector is not { } connector)
            {
                Log.Warning("Keyboard shortcut ignored because there is no Core connection. Quick Control: {QuickControlId}", quickControl.Id);
                return true;
            }

            connector.InvokeQuickControlAsync(quickControl.Id);
            return true;
        }

        /// <summary>
        /// Each flag is copied separately, for example Control|Shift becomes
        /// ModifierKeys.Control|ModifierKeys.Shift, and any other config flag is dropped.
        /// </summary>
        private static ModifierKeys ToModifierKeys(QuickControlKeyModifiers modifiers)
        {
            var keyModifiers = ModifierKeys.None;
            if (modifiers.HasFlag(QuickControlKeyModifiers.Control))
            {
                keyModifiers |= ModifierKeys.Control;
            }

            if (modifiers.HasFlag(QuickControlKeyModifiers.Alt))
            {
                keyModifiers |= ModifierKeys.Alt;
            }

            if (modifiers.HasFlag(QuickControlKeyModifiers.Shift))
            {
                keyModifiers |= ModifierKeys.Shift;
            }

            if (modifiers.HasFlag(QuickControlKeyModifiers.Windows))
            {
                keyModifiers |= ModifierKeys.Windows;
            }

            return keyModifiers;
        }
    }
}
