/*
 * Immutable record tying an object id to its group light type and a channel id.
 */
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcControl.DmxControl;

internal sealed record DmxGroupRoute(
	string ObjectId,
	LightType GroupLightType,
	int ChannelId);
