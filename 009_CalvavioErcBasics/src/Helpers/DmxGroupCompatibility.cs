using Calvavio.ErcBasics.Types;


namespace Calvavio.ErcBasics.Helpers
{
    /// <summary>
    /// Describes which DMX member lights may be used by a Light component of multiple lights.
    /// </summary>
    public static class DmxGroupCompatibility
    {
        /// <summary>
        /// Keys are the only valid group types; a type absent here, such as None or SingleColor,
        /// is rejected as a group Light. Function and Position accept every member type except
        /// None.
        /// </summary>
        static readonly IReadOnlyDictionary<LightType, LightType[]> CompatibleMemberTypes = new Dictionary<LightType, LightType[]>
        {
            [LightType.Dimmer] = [LightType.Dimmer, LightType.SingleColor, LightType.Function, LightType.Position, LightType.Rgb, LightType.RgbW, LightType.RgbCct, LightType.Cct, LightType.Cmy],
            [LightType.Function] = Enum.GetValues<LightType>().Where(type => type != LightType.None).ToArray(),
            [LightType.Position] = Enum.GetValues<LightType>().Where(type => type != LightType.None).ToArray(),
            [LightType.Rgb] = [LightType.Rgb, LightType.RgbW, LightType.RgbCct, LightType.Cmy],
            [LightType.RgbW] = [LightType.Rgb, LightType.RgbW, LightType.RgbCct, LightType.Cmy],
            [LightType.RgbCct] = [LightType.RgbCct],
            [LightType.Cct] = [LightType.Cct, LightType.RgbCct],
            [LightType.Cmy] = [LightType.Rgb, LightType.RgbW, LightType.RgbCct, LightType.Cmy]
        };

        /// <summary>
        /// Gets the Light types that may be used as DMX group Lights.
        /// </summary>
        public static IReadOnlyList<LightType> AllowedGroupLightTypes { get; } = [LightType.Dimmer, LightType.Function, LightType.Position, LightType.Rgb, LightType.RgbW, LightType.RgbCct, LightType.Cct, LightType.Cmy];

        /// <summary>
        /// Returns whether a Light type is valid as DMX group Light type.
        /// </summary>
        /// <param name="groupLightType">DMX group Light type.</param>
        /// <returns>Whether the Light type is valid as DMX group Light type.</returns>
        public static bool IsValidGroupType(LightType groupLightType)
        {
            // Validity is decided by the table keys alone, so AllowedGroupLightTypes must be kept
            // in step with them by hand.
            return CompatibleMemberTypes.ContainsKey(groupLightType);
        }

        /// <summary>
        /// Gets the Light types that are compatible as member lights for a DMX group Light type.
        /// </summary>
        /// <param name="groupLightType">DMX group Light type.</param>
        /// <returns>Compatible member Light types.</returns>
        public static IReadOnlyList<LightType> GetCompatibleMemberTypes(LightType groupLightType)
        {
            // An unknown group type throws instead of returning an empty list, so callers should
            // check IsValidGroupType first.
            if (!CompatibleMemberTypes.TryGetValue(groupLightType, out var result))
            {
                throw new ArgumentException($"{groupLightType} cannot be used as a DMX group Light type.", nameof(groupLightType));
            }

            // The stored array is returned directly; callers must not cast it back and change it,
            // since that would alter the shared table.
            return result;
        }

        /// <summary>
        /// Returns whether a member Light type is compatible with a DMX group Light type.
        /// </summary>
        /// <param name="groupLightType">DMX group Light type.</param>
        /// <param name="memberLightType">Member Light type.</param>
        /// <returns>Whether the member type is compatible.</returns>
        public static bool IsCompatibleMemberType(LightType groupLightType, LightType memberLightType)
        {
            // Unlike GetCompatibleMemberTypes, an invalid group type yields false here instead of
            // throwing.
            return CompatibleMemberTypes.TryGetValue(groupLightType, out var compatibleTypes)
                && compatibleTypes.Contains(memberLightType);
        }
    }
}
