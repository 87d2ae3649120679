/*
 * Builds a lookup table of command types once and keeps it for the life of the process. Each row
 * gives a command's category, the resource types an effect may target with it and, for lights and
 * smart objects, which light types or object kinds accept it. The static constructor fills an
 * array of CommandInfoModel rows and turns it into a dictionary keyed by command type, which
 * callers read through CommandInfoList. ValueLightTypes is set before that constructor body runs,
 * and the rows for value-setting light commands use it. The table is complete as soon as the type
 * is first touched, and no row is added or computed later.
 */
using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvavio.ErcDesigner.Helpers
{
    /// <summary>
    /// Holds no per-instance state: the one table lives in a static property, so every caller in
    /// the process reads the same rows.
    /// </summary>
    public static class CommandInfoHelper
    {
        /// <summary>
        /// Keyed by CommandType, so a lookup is a single dictionary read. The indexer throws
        /// KeyNotFoundException for a command type with no row, while TryGetValue returns false.
        /// The setter is private and only the static constructor assigns it, so the property is not
        /// replaced after initialization.
        /// </summary>
        public static Dictionary<CommandType, CommandInfoModel> CommandInfoList { get; private set; }

        /// <summary>
        /// The nine light types whose value SetValues and Fade act on. As a static field
        /// initializer it runs ahead of the static constructor body, so the array exists when the
        /// rows read it. Compared with PlayLightPattern's list, Hue, HueGradient and HueWhite
        /// appear here but are excluded there: a Hue light takes values and fades but not patterns.
        /// Relay and Vibrant are in neither list, so they take none of the three.
        /// </summary>
        private static readonly LightType[] ValueLightTypes = [ LightType.Dimmer, LightType.Function, LightType.Rgb, LightType.RgbW, LightType.Cct, LightType.RgbCct,
            LightType.Hue, LightType.HueGradient, LightType.HueWhite ];

        /// <summary>
        /// The runtime runs this once, before the first access to a static member, and guards it so
        /// concurrent first callers never see a half-built table. If anything in it throws, for
        /// example a duplicate key in ToDictionary, the type stays unusable. Every later access to
        /// CommandInfoList then throws TypeInitializationException. The array is local and is
        /// dropped once the dictionary is built.
        /// </summary>
        static CommandInfoHelper()
        {
            // One row per command type. SmartObject rows narrow the target through
            // ExternalObjectTypes: PlayScene goes only to a HueSceneController, PlayDmxScene only
            // to a DmxSceneController, and the five media rows to a VideoPlayer or an AudioPlayer.
            // SetValue is the one row listing two resource types. KeyPress sets an explicitly
            // empty list, unlike rows that leave ResourceTypes unset. PlayLightPattern takes every
            // LightType except six, so a newly added LightType becomes pattern-capable unless it
            // is put on that exclusion list.
            var commandInfoList = new CommandInfoModel[]
            {
                new CommandInfoModel() { CommandType = CommandType.None, CommandCategory = CommandCategoryType.NotApplicable },
                new CommandInfoModel() { CommandType = CommandType.RecallScene, CommandCategory = CommandCategoryType.ParameterLess, ResourceTypes = [ ResourceType.DmxScene ] },
                new CommandInfoModel() { CommandType = CommandType.RecallSceneEx, CommandCategory = CommandCategoryType.ParameterLess, ResourceTypes = [ ResourceType.DmxScene ] },
                new CommandInfoModel() { CommandType = CommandType.SceneNext, CommandCategory = CommandCategoryType.Value, ResourceTypes = [ ResourceType.DmxScene ] },
                new CommandInfoModel() { CommandType = CommandType.KeyPress, CommandCategory = CommandCategoryType.Value, ResourceTypes = [ ] },
                new CommandInfoModel() { CommandType = CommandType.OnDelay, CommandCategory = CommandCategoryType.Duration, ResourceTypes = [ ResourceType.DmxScene ] },
                new CommandInfoModel() { CommandType = CommandType.OffDelay, CommandCategory = CommandCategoryType.Duration2, ResourceTypes = [ ResourceType.DmxScene ] },
                // Each kind's effects are the commands its receiver in the core executes and CommandModel
                // fills: the DMX lights' fixture parts and the Hue bridge's lights (a value on the light
                // types whose value CommandModel edits; patterns on DMX light types), the outputs, actuators (and servos),
                // variables, the tasks CommandSequence routes the Lock/Switch/Operation commands to, the
                // Audio Box's inputs, custom handlers and the scene controllers.
                new CommandInfoModel() { CommandType = CommandType.SetValues, CommandCategory = CommandCategoryType.Light, ResourceTypes = [ ResourceType.Light ], LightTypes = ValueLightTypes },
                new CommandInfoModel() { CommandType = CommandType.Fade, CommandCategory = CommandCategoryType.Light, ResourceTypes = [ ResourceType.Light ], LightTypes = ValueLightTypes },
                new CommandInfoModel() { CommandType = CommandType.PlayLightPattern, CommandCategory = CommandCategoryType.Pattern, ResourceTypes = [ ResourceType.Light ],
                    LightTypes = Enum.GetValues<LightType>().Except([ LightType.None, LightType.Relay, LightType.Vibrant, LightType.Hue, LightType.HueGradient, LightType.HueWhite ]).ToArray() },
                new CommandInfoModel() { CommandType = CommandType.On, CommandCategory = CommandCategoryType.ParameterLess, ResourceTypes = [ ResourceType.Output ] },
                new CommandInfoModel() { CommandType = CommandType.Off, CommandCategory = CommandCategoryType.ParameterLess, ResourceTypes = [ ResourceType.Output ] },
                new CommandInfoModel() { CommandType = CommandType.Pulse, CommandCategory = CommandCategoryType.Duration, ResourceTypes = [ ResourceType.Output ] },
                new CommandInfoModel() { CommandType = CommandType.PulseOutputRepeating, CommandCategory = CommandCategoryType.Duration2, ResourceTypes = [ ResourceType.Output ] },
                new CommandInfoModel() { CommandType = CommandType.SetValue, CommandCategory = CommandCategoryType.Value, ResourceTypes = [ ResourceType.Output, ResourceType.InternalObject ] },
                new CommandInfoModel() { CommandType = CommandType.SetRelativeOutput, CommandCategory = CommandCategoryType.Percentage, ResourceTypes = [ ResourceType.Actuator ] },
                new CommandInfoModel() { CommandType = CommandType.SetRelativeOutputProp, CommandCategory = CommandCategoryType.Percentage, ResourceTypes = [ ResourceType.Actuator ] },
                new CommandInfoModel() { CommandType = CommandType.LockOperation, CommandCategory = CommandCategoryType.Lock, ResourceTypes = [ ResourceType.LogicComponentLock ] },
                new CommandInfoModel() { CommandType = CommandType.UnlockOperation, CommandCategory = CommandCategoryType.Lock, ResourceTypes = [ ResourceType.LogicComponentLock ] },
                new CommandInfoModel() { CommandType = CommandType.SwitchOnOperation, CommandCategory = CommandCategoryType.Switch, ResourceTypes = [ ResourceType.LogicComponentSwitch ] },
                new CommandInfoModel() { CommandType = CommandType.SwitchOffOperation, CommandCategory = CommandCategoryType.Switch, ResourceTypes = [ ResourceType.LogicComponentSwitch ] },
                new CommandInfoModel() { CommandType = CommandType.StartOperation, CommandCategory = CommandCategoryType.Operation, ResourceTypes = [ ResourceType.LogicComponentOperation ] },
                new CommandInfoModel() { CommandType = CommandType.CancelOperation, CommandCategory = CommandCategoryType.Operation, ResourceTypes = [ ResourceType.LogicComponentOperation ] },
                new CommandInfoModel() { CommandType = CommandType.SimpleAudioOpenChannel, CommandCategory = CommandCategoryType.AudioInput, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.AudioInput } },
                new CommandInfoModel() { CommandType = CommandType.SimpleAudioCloseChannel, CommandCategory = CommandCategoryType.ParameterLess, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.AudioInput } },
                new CommandInfoModel() { CommandType = CommandType.Execute, CommandCategory = CommandCategoryType.Custom, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.CustomHandler } },
                new CommandInfoModel() { CommandType = CommandType.PlayScene, CommandCategory = CommandCategoryType.Scene, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.HueSceneController } },
                new CommandInfoModel() { CommandType = CommandType.PlayDmxScene, CommandCategory = CommandCategoryType.Scene, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.DmxSceneController } },
                // Rows no receiver takes; effects saved with them still load.
                new CommandInfoModel() { CommandType = CommandType.Blink, CommandCategory = CommandCategoryType.Pattern },
                new CommandInfoModel() { CommandType = CommandType.SetDimmingLevel, CommandCategory = CommandCategoryType.Percentage },
                new CommandInfoModel() { CommandType = CommandType.SetDimmingLevelEx, CommandCategory = CommandCategoryType.Percentage },
                new CommandInfoModel() { CommandType = CommandType.PulseUp, CommandCategory = CommandCategoryType.Operation },
                new CommandInfoModel() { CommandType = CommandType.PulseDown, CommandCategory = CommandCategoryType.Operation },
                new CommandInfoModel() { CommandType = CommandType.LockOn, CommandCategory = CommandCategoryType.Lock },
                new CommandInfoModel() { CommandType = CommandType.LockOff, CommandCategory = CommandCategoryType.Lock },
                new CommandInfoModel() { CommandType = CommandType.SwitchOn, CommandCategory = CommandCategoryType.Switch },
                new CommandInfoModel() { CommandType = CommandType.SwitchOff, CommandCategory = CommandCategoryType.Switch },
                // The players' effects are the commands CommandModel writes a file, volume, position,
                // loop and duration for; VideoPause and VideoStart (no file) pause and resume.
                new CommandInfoModel() { CommandType = CommandType.PlayMedia, CommandCategory = CommandCategoryType.Media, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.VideoPlayer, SmartObjectType.AudioPlayer } },
                new CommandInfoModel() { CommandType = CommandType.VideoStart, CommandCategory = CommandCategoryType.Media, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.VideoPlayer, SmartObjectType.AudioPlayer } },
                new CommandInfoModel() { CommandType = CommandType.VideoPause, CommandCategory = CommandCategoryType.Media, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.VideoPlayer, SmartObjectType.AudioPlayer } },
                new CommandInfoModel() { CommandType = CommandType.StopMedia, CommandCategory = CommandCategoryType.Media, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.VideoPlayer, SmartObjectType.AudioPlayer } },
                new CommandInfoModel() { CommandType = CommandType.FadeVolume, CommandCategory = CommandCategoryType.Percentage, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.VideoPlayer, SmartObjectType.AudioPlayer } },
                // Effects saved under the earlier names still load (the players take them); they are not offered.
                new CommandInfoModel() { CommandType = CommandType.VideoStop, CommandCategory = CommandCategoryType.Media },
                new CommandInfoModel() { CommandType = CommandType.AudioFade, CommandCategory = CommandCategoryType.DuckingLevel },
                // The viewers' effects are the commands CommandModel writes the image file and the text for.
                new CommandInfoModel() { CommandType = CommandType.ShowImage, CommandCategory = CommandCategoryType.Image, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.ImageViewer } },
                new CommandInfoModel() { CommandType = CommandType.ShowText, CommandCategory = CommandCategoryType.Text, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.TextViewer } },
                new CommandInfoModel() { CommandType = CommandType.DisplayPattern, CommandCategory = CommandCategoryType.Image },
                new CommandInfoModel() { CommandType = CommandType.DisplayMsg, CommandCategory = CommandCategoryType.Text },
                // No receiver takes these; effects saved with them still load.
                new CommandInfoModel() { CommandType = CommandType.DisplayNext, CommandCategory = CommandCategoryType.ParameterLess },
                new CommandInfoModel() { CommandType = CommandType.DisplayPrev, CommandCategory = CommandCategoryType.ParameterLess },
                new CommandInfoModel() { CommandType = CommandType.VolumeUp, CommandCategory = CommandCategoryType.AudioInput },
                new CommandInfoModel() { CommandType = CommandType.VolumeDown, CommandCategory = CommandCategoryType.AudioInput },
                new CommandInfoModel() { CommandType = CommandType.SetConfig, CommandCategory = CommandCategoryType.Custom },
                new CommandInfoModel() { CommandType = CommandType.TriggerScene, CommandCategory = CommandCategoryType.Scene },
                // The commands the objects' test panels and the DMX scene command build; without resource
                // types they are not offered in effect sequences.
                new CommandInfoModel() { CommandType = CommandType.Send, CommandCategory = CommandCategoryType.Light },
                new CommandInfoModel() { CommandType = CommandType.StaticLight, CommandCategory = CommandCategoryType.Light },
                new CommandInfoModel() { CommandType = CommandType.CommandOutputMonostable, CommandCategory = CommandCategoryType.Duration },
                new CommandInfoModel() { CommandType = CommandType.SetPosition, CommandCategory = CommandCategoryType.Percentage },
                new CommandInfoModel() { CommandType = CommandType.StartMedia, CommandCategory = CommandCategoryType.Media },
                new CommandInfoModel() { CommandType = CommandType.ExternalObjectAudioPlay, CommandCategory = CommandCategoryType.Media },
                new CommandInfoModel() { CommandType = CommandType.ExternalObjectImageOpen, CommandCategory = CommandCategoryType.Image },
                new CommandInfoModel() { CommandType = CommandType.ExternalObjectTextDisplayOpen, CommandCategory = CommandCategoryType.Text },
                new CommandInfoModel() { CommandType = CommandType.ExternalObjectHintOpen, CommandCategory = CommandCategoryType.Text },
                new CommandInfoModel() { CommandType = CommandType.ExternalObjectClickCounterOpen, CommandCategory = CommandCategoryType.ParameterLess },
                new CommandInfoModel() { CommandType = CommandType.StartBrowser, CommandCategory = CommandCategoryType.ParameterLess },
                new CommandInfoModel() { CommandType = CommandType.StartShowLoaded, CommandCategory = CommandCategoryType.ParameterLess },
                new CommandInfoModel() { CommandType = CommandType.StartSmartSkinActive, CommandCategory = CommandCategoryType.ParameterLess },
                new CommandInfoModel() { CommandType = CommandType.TriggerInteraction, CommandCategory = CommandCategoryType.ParameterLess },
                new CommandInfoModel() { CommandType = CommandType.Assign, CommandCategory = CommandCategoryType.ParameterLess },
            };

            // CommandType is the key, so each command type may appear in only one row. A second
            // row for the same type throws ArgumentException here, and through the static
            // constructor that leaves the class unusable. Row order has no effect on lookup, and a
            // command type absent from the array simply has no entry.
            CommandInfoList = commandInfoList.ToDictionary(ci => ci.CommandType);
        }
    }
}
