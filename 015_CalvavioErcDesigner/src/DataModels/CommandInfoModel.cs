/*
 * Describes a command type with its category and the resource, external object and light types it
 * applies to, plus derived display and camelCase names.
 */
using Calvavio.ErcBasicsUi.Helpers;
using Calvavio.ErcBasics.Types;
using System;

namespace Calvavio.ErcDesigner.DataModels
{
    public class CommandInfoModel
    {
        public CommandType CommandType { get; set; }
        public string CommandDisplayName 
        { 
            get => NameHelper.GetEnumName(CommandType);
            // Assignments are ignored; the name always comes from the enum via NameHelper.
            set { }
        }
        public Types.CommandCategoryType CommandCategory { get; set; }
        public string CommandCamelCaseName
        {
            get
            {
                var upperCamelCaseName = CommandType.ToString();
                // Lowercases only the first character: a name like AbcDef becomes abcDef.
                var camelCaseName = char.ToLowerInvariant(upperCamelCaseName[0]) + upperCamelCaseName.Substring(1);
                return camelCaseName;
            }
        }
        public ResourceType[] ResourceTypes { get; set; } = Array.Empty<ResourceType>();
        public SmartObjectType[] ExternalObjectTypes { get; set; } = Array.Empty<SmartObjectType>();
        public LightType[] LightTypes { get; set; } = Array.Empty<LightType>();
    }
}
