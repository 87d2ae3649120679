/*
 * Wraps a light for selection lists. Its display name is the light Id followed by its device
 * channel's full name in parentheses.
 */
using Calvavio.ErcDesigner.DataModels;

namespace Calvavio.ErcDesigner.ViewModels;

internal sealed class LightEffectTargetModel
{
	public LightEffectTargetModel(LightModel light)
	{
		Light = light;
		DisplayName = light.Id + "  (" + light.DeviceChannel.FullName + ")";
	}

	public LightModel Light { get; }
	public string DisplayName { get; }
}
