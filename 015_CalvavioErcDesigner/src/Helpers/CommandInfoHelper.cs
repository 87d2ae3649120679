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
                new CommandInfoModel() { CommandType = CommandType.VideoStart, CommandCategory = CommandCategoryType.Media, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.VideoPlayer, SmartObjectType.AudioPlayer } },
                new CommandInfoModel() { CommandType = CommandType.VideoPause, CommandCategory = CommandCategoryType.Media, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.VideoPlayer, SmartObjectType.AudioPlayer } },
                new CommandInfoModel() { CommandType = CommandType.VideoStop, CommandCategory = CommandCategoryType.Media, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.VideoPlayer, SmartObjectType.AudioPlayer } },
                new CommandInfoModel() { CommandType = CommandType.AudioFade, CommandCategory = CommandCategoryType.DuckingLevel, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.VideoPlayer, SmartObjectType.AudioPlayer } },
                new CommandInfoModel() { CommandType = CommandType.DisplayPattern, CommandCategory = CommandCategoryType.Image, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.ImageViewer } },
                new CommandInfoModel() { CommandType = CommandType.DisplayMsg, CommandCategory = CommandCategoryType.Text, ResourceTypes = [ ResourceType.SmartObject ],
                    ExternalObjectTypes = new SmartObjectType[]{ SmartObjectType.TextViewer } },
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
                new CommandInfoModel() { CommandType = CommandType.Assign, CommandCategory = CommandCategoryType.ParameterLess, ResourceTypes = [ ResourceType.LogicComponentOperation, ResourceType.LogicComponentLock, ResourceType.InternalObject, ResourceType.LogicComponentSwitch ] },
            };

            CommandInfoList = commandInfoList.ToDictionary(ci => ci.CommandType);
        }
    }
}
