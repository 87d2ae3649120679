/*
 * Pairs a display label with a channel selection for choice lists.
 */
using Calvavio.ErcDesigner.Services.AISupport;

namespace Calvavio.ErcDesigner.ViewModels;

internal sealed record LightPatternChannelOption(string DisplayName, LightPatternChannelSelection Value);
