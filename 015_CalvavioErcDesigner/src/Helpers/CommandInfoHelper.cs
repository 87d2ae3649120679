using Calvavio.ErcBasics.Types;
using Calvavio.ErcDesigner.DataModels;
using Calvavio.ErcDesigner.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvavio.ErcDesigner.Helpers
{
    public static class CommandInfoHelper
    {
        public static Dictionary<CommandType, CommandInfoModel> CommandInfoList { get; private set; }

        static CommandInfoHelper()
        {
            var commandInfoList = new CommandInfoModel[]
            {
                new CommandInfoModel() { CommandType = CommandType.None, CommandCategory = CommandCategoryType.NotApplicable },
                new CommandInfoModel() { CommandType = CommandType.RecallScene, CommandCategory = CommandCategoryType.ParameterLess, ResourceTypes = [ ResourceType.DmxScene ] },
                new CommandInfoModel() { CommandType = CommandType.RecallSceneEx, CommandCategory = CommandCategoryType.ParameterLess, ResourceTypes = [ ResourceType.DmxScene ] },
                new CommandInfoModel() { CommandType = CommandType.SceneNext, CommandCategory = CommandCategoryType.Value, ResourceTypes = [ ResourceType.DmxScene ] },
                new CommandInfoModel() { CommandType = CommandType.KeyPress, CommandCategory = CommandCategoryType.Value, ResourceTypes = [ ] },
                new CommandInfoModel() { CommandType = CommandType.OnDelay, CommandCategory = CommandCategoryType.Duration, ResourceTypes = [ ResourceType.DmxScene ] },
                new CommandInfoModel() { CommandType = CommandType.OffDelay, CommandCategory = CommandCategoryType.Duration2, ResourceTypes = [ ResourceType.DmxScene ] },
                new CommandInfoModel() { CommandType = CommandType.On, CommandCategory = CommandCategoryType.Light, ResourceTypes = [ ResourceType.Light ], LightTypes = Enum.GetValues<LightType>().Where(lt => lt != LightType.None).ToArray() },
                new CommandInfoModel() { CommandType = CommandType.Off, CommandCategory = CommandCategoryType.Light, ResourceTypes = [ ResourceType.Light ], LightTypes = Enum.GetValues<LightType>().Where(lt => lt != LightType.None).ToArray() },
                new CommandInfoModel() { CommandType = CommandType.Blink, CommandCategory = CommandCategoryType.Pattern, ResourceTypes = [ ResourceType.Light ], LightTypes = Enum.GetValues<LightType>().Where(lt => lt != LightType.None).ToArray() },
                new CommandInfoModel() { CommandType = CommandType.SetDimmingLevel, CommandCategory = CommandCategoryType.Percentage, ResourceTypes = [ ResourceType.Light ] },
                new CommandInfoModel() { CommandType = CommandType.SetDimmingLevelEx, CommandCategory = CommandCategoryType.Percentage, ResourceTypes = [ ResourceType.Light ] },
                new CommandInfoModel() { CommandType = CommandType.PulseUp, CommandCategory = CommandCategoryType.Operation, ResourceTypes = [ ResourceType.LogicComponentOperation ] },
                new CommandInfoModel() { CommandType = CommandType.PulseDown, CommandCategory = CommandCategoryType.Operation, ResourceTypes = [ ResourceType.LogicComponentOperation ] },
                new CommandInfoModel() { CommandType = CommandType.LockOn, CommandCategory = CommandCategoryType.Lock, ResourceTypes = [ ResourceType.LogicComponentLock ] },
                new CommandInfoModel() { CommandType = CommandType.LockOff, CommandCategory = CommandCategoryType.Lock, ResourceTypes = [ ResourceType.LogicComponentLock ] },
                new CommandInfoModel() { CommandType = CommandType.SwitchOn, CommandCategory = CommandCategoryType.Switch, ResourceTypes = [ ResourceType.LogicComponentSwitch ] },
                new CommandInfoModel() { CommandType = CommandType.SwitchOff, CommandCategory = CommandCategoryType.Switch, ResourceTypes = [ ResourceType.LogicComponentSwitch ] },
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
                new CommandInfoModel() { CommandType = CommandType.DisplayNext, CommandCategory = CommandCategoryType.ParameterLess, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.ImageViewer, SmartObjectType.TextViewer } },
                new CommandInfoModel() { CommandType = CommandType.DisplayPrev, CommandCategory = CommandCategoryType.ParameterLess, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.ImageViewer, SmartObjectType.TextViewer } },
                new CommandInfoModel() { CommandType = CommandType.VolumeUp, CommandCategory = CommandCategoryType.AudioInput, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.AudioInput } },
                new CommandInfoModel() { CommandType = CommandType.VolumeDown, CommandCategory = CommandCategoryType.ParameterLess, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.AudioInput } },
                new CommandInfoModel() { CommandType = CommandType.SetConfig, CommandCategory = CommandCategoryType.Custom, ResourceTypes = [ ResourceType.SmartObject ], 
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.CustomHandler }},
                new CommandInfoModel() { CommandType = CommandType.TriggerScene, CommandCategory = CommandCategoryType.Scene, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.CustomHandler } },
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
                new CommandInfoModel() { CommandType = CommandType.PlayScene, CommandCategory = CommandCategoryType.Scene },
                new CommandInfoModel() { CommandType = CommandType.Assign, CommandCategory = CommandCategoryType.ParameterLess, ResourceTypes = [ ResourceType.LogicComponentOperation, ResourceType.LogicComponentLock, ResourceType.InternalObject, ResourceType.LogicComponentSwitch ] },
            };

            CommandInfoList = commandInfoList.ToDictionary(ci => ci.CommandType);
        }
    }
}
