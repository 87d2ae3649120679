/*
 * Immutable record with the optional intensity, temperature, color and byte level of one frame.
 */
using System.Drawing;

namespace Calvavio.ErcControl.DmxControl;

internal sealed record LightPatternFrame(double? Intensity, double? Temperature, Color? Color, int? ByteValue = null);
