/*
 * Reports whether an object id is an override target and applies a sourced override value to
 * several objects with a fade.
 */
using System;
using System.Collections.Generic;

namespace Calvavio.ErcControl.Lighting
{
    public interface ILightingOverrideOutput
    {
        bool HasOverrideTarget(string objectId);

        void SetLightingOverride(
            IReadOnlyList<string> objectIds,
            LightingOverrideSource source,
            LightingOverrideValue value,
            TimeSpan fade);
    }
}
