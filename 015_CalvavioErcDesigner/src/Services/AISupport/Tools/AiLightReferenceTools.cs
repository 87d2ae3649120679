/*
 * Serializes a fixed catalogue of Light Logic subtypes to compact JSON. Each entry records which
 * features the subtype supports: color, color temperature, intensity, and whether color and
 * temperature exclude each other.
 */
using System.Text.Json;

namespace Calvavio.ErcDesigner.Services.AISupport.Tools;

/// <summary>Reference helpers for Light Logic subtype and preset data.</summary>
internal static class AiLightReferenceTools
{
	private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
	{
		WriteIndented = false
	};

	/// <summary>Returns the guided Light subtype catalogue.</summary>
	public static string GetSubtypeCatalog()
	{
		// The boolean arguments are positional: supportsColor, supportsColorTemperature,
		// supportsIntensity, and then the exclusivity flag. Only RgbCct passes the fourth flag,
		// and every entry passes true for intensity.
		var catalog = new[]
		{
			Subtype("Single Color", "Legacy SingleColor intensity-only light. Existing references remain valid; new DMX channels use Dimmer.", false, false, true),
			Subtype("Dimmer", "Intensity-only dimmable light.", false, false, true),
			Subtype("Position", "Position channel with a neutral value slider and optional transitions.", false, false, true),
			Subtype("Function", "Generic single-channel DMX function with a neutral value slider; supports setting and transitions.", false, false, true),
			Subtype("Rgb", "RGB color light with intensity control.", true, false, true),
			Subtype("RgbW", "RGB light with an additional white channel and intensity control.", true, false, true),
			Subtype("RgbCct", "RGB plus cold/warm white light. It operates in either color mode or color-temperature mode.", true, true, true, true),
			Subtype("Cct", "Cold/warm white color-temperature light with intensity control.", false, true, true),
			Subtype("Cmy", "CMY color-mixing light with intensity control.", true, false, true)
		};
		// No naming policy is set, so the JSON keys keep the anonymous type's PascalCase names,
		// such as "SupportsColor".
		return JsonSerializer.Serialize(catalog, JsonOptions);
	}

	private static object Subtype(
		string name,
		string description,
		bool supportsColor = false,
		bool supportsColorTemperature = false,
		bool supportsIntensity = false,
		bool colorAndTemperatureAreMutuallyExclusive = false)
	{
		return new
		{
			Name = name,
			Description = description,
			SupportsColor = supportsColor,
			SupportsColorTemperature = supportsColorTemperature,
			SupportsIntensity = supportsIntensity,
			ColorAndTemperatureAreMutuallyExclusive =
				colorAndTemperatureAreMutuallyExclusive
		};
	}
}
