/*
 * Holds a generated pattern's name together with its light effect definition.
 */
using Calvavio.ErcBasics;
using Calvavio.ErcBasics.LightEffects;

namespace Calvavio.ErcDesigner.Services.AISupport
{
    internal sealed record GeneratedLightPattern(string Name, LightEffectDefinition Definition);
}
