/*
 * Converts DMX channel definitions, each a named block of consecutive addresses with a resource
 * type, light type and bit resolution, to and from per-address channel lists. ChannelTypes picks
 * the ordered colour roles for a definition, and Expand turns those roles into one channel each
 * with a byte offset. Validate checks a set of definitions against each other and the 512-address
 * universe. FromLegacy rebuilds definitions from separate part and channel arrays by expanding
 * each candidate and requiring an exact match, then runs Validate. LegacyParts maps definitions
 * back to parts.
 */
using Calvavio.ErcBasics.Config;
using Calvavio.ErcBasics.Types;

namespace Calvavio.ErcBasics.Helpers;

/// <summary>
/// Converts between user-friendly visible DMX characteristics and the internal
/// one-octet addresses.
/// </summary>
public static class DmxChannelLayout
{
    /// <summary>
    /// SingleColor is not in this list; FromLegacy turns SingleColor parts into Dimmer.
    /// </summary>
    public static IReadOnlyList<LightType> BasicTypes { get; } =
    [
        LightType.Dimmer,
        LightType.Function,
        LightType.Position,
        LightType.Rgb,
        LightType.RgbW,
        LightType.RgbCct,
        LightType.Cct,
        LightType.Cmy
    ];

    /// <summary>
    /// Returns one role for each address slot, in wire order.
    /// </summary>
    public static DmxChannelType[] ChannelTypes(CfgDmxChannelDefinition entry)
    {
        // Non-light resources, Dimmer and SingleColor give one slot of ScalarType. Colour types
        // use a fixed order, and RgbW takes its fourth role from WhiteType.
        DmxChannelType[] colours = entry.ResourceType != ResourceType.Light
            ? [entry.ScalarType]
            : entry.LightType switch
            {
                LightType.Dimmer or LightType.SingleColor => [entry.ScalarType],
                LightType.Function or LightType.Position => [DmxChannelType.Control],
                LightType.Rgb => [DmxChannelType.Red, DmxChannelType.Green, DmxChannelType.Blue],
                LightType.RgbW => [DmxChannelType.Red, DmxChannelType.Green, DmxChannelType.Blue, entry.WhiteType],
                LightType.RgbCct => [DmxChannelType.Red, DmxChannelType.Green, DmxChannelType.Blue, DmxChannelType.ColdWhite, DmxChannelType.WarmWhite],
                LightType.Cct => [DmxChannelType.ColdWhite, DmxChannelType.WarmWhite],
                LightType.Cmy => [DmxChannelType.Cyan, DmxChannelType.Magenta, DmxChannelType.Yellow],
                _ => throw new InvalidDataException($"Unsupported DMX Light type: {entry.LightType}.")
            };

        // Neither dimmer flag is checked here. Validate rejects both flags together and rejects
        // them on non-colour types.
        if (entry.DimmerFirst)
        {
            colours = [DmxChannelType.Dimmer, .. colours];
        }

        if (entry.DimmerLast)
        {
            colours = [.. colours, DmxChannelType.Dimmer];
        }

        return colours;
    }

    /// <summary>
    /// Each role starts (index * Resolution) / 8 bytes after the base offset. For example, 16-bit
    /// Rgb at offset 10 gives Red 10, Green 12 and Blue 14.
    /// </summary>
    public static CfgDmxChannel[] Expand(CfgDmxChannelDefinition entry) =>
        ChannelTypes(entry)
        .Select((role, index) => new CfgDmxChannel
        {
            PartName = entry.Name,
            ChannelType = role,
            Offset = entry.Offset + (index * entry.Resolution) / 8,
            Resolution = entry.Resolution
        })
        .ToArray();

    /// <summary>
    /// Gives the first free offset after all entries, or 0 for an empty sequence. It is the largest
    /// end, not a sum, so gaps between entries count toward it.
    /// </summary>
    public static int Span(this IEnumerable<CfgDmxChannelDefinition> entries) =>
        entries.Select(e => e.Offset + e.Span).DefaultIfEmpty(0).Max();

    public static void Validate(this IEnumerable<CfgDmxChannelDefinition> definitions)
    {
        // Names are compared without case, so "Spot" and "spot" are reported as duplicates.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        // One set holds every address used by all entries, so an overlap between two different
        // definitions is caught, not only one within an entry.
        HashSet<int> addresses = [];
        foreach (CfgDmxChannelDefinition entry in definitions)
        {
            if (entry.ResourceType is not
                (ResourceType.Output or ResourceType.Light))
            {
                throw new InvalidDataException($"Unsupported DMX resource type: {entry.ResourceType}.");
            }
            if (string.IsNullOrWhiteSpace(entry.Name) || !names.Add(entry.Name))
            {
                throw new InvalidDataException("Each DMX channel needs a unique name.");
            }
            if (entry.Resolution is not (8 or 16 or 32 or 64))
            {
                throw new InvalidDataException("DMX resolution must be 8, 16, 32 or 64 bits.");
            }
            if (entry.DimmerFirst && entry.DimmerLast)
            {
                throw new InvalidDataException("A DMX channel cannot have two master dimmers.");
            }
            if ((entry.DimmerFirst || entry.DimmerLast) &&
                (entry.ResourceType != ResourceType.Light || entry.LightType is not
                    (LightType.Rgb or LightType.RgbW or LightType.RgbCct or LightType.Cct or LightType.Cmy)))
            {
                throw new InvalidDataException("A physical master dimmer is only supported for a colour channel.");
            }
            // Offsets are zero-based, so an entry may end exactly at 512, which covers DMX
            // addresses 1 to 512.
            if (entry.Offset < 0 || entry.Offset + entry.Span > 512)
            {
                throw new InvalidDataException($"Channel '{entry.Name}' is outside DMX range 1-512.");
            }
            for (int address = entry.Offset; address < entry.Offset + entry.Span; address++)
            {
                if (!addresses.Add(address))
                {
                    // The overlapping address is reported one-based, in user numbering.
                    throw new InvalidDataException($"DMX channels overlap at {address + 1}.");
                }
            }
        }
    }

    public static CfgDmxChannelDefinition[] FromLegacy(CfgDmxPart[] parts, CfgDmxChannel[]? channels)
    {
        // A null array is read as empty, and an empty parts array yields an empty result.
        parts ??= [];
        channels ??= [];
        List<CfgDmxChannelDefinition> definitions = [];
        foreach (CfgDmxPart part in parts)
        {
            // Channels are matched to a part by exact, case-sensitive name and sorted by offset.
            // The rest of the method relies on addresses[0] being the lowest.
            CfgDmxChannel[] addresses = channels.Where(c => c.PartName == part.Name).OrderBy(c => c.Offset).ToArray();
            if (addresses.Length == 0)
            {
                throw new InvalidDataException($"Channel '{part.Name}' has no DMX addresses.");
            }
            // Offset, Resolution and ScalarType come from the lowest channel, and WhiteType is the
            // first white-like role found, defaulting to White.
            CfgDmxChannelDefinition entry = new()
            {
                Name = part.Name,
                Offset = addresses[0].Offset,
                ResourceType = part.ResourceType,
                LightType = part.LightType is LightType.SingleColor ? LightType.Dimmer : part.LightType,
                Resolution = addresses[0].Resolution,
                OutputMode = part.OutputMode,
                ScalarType = addresses[0].ChannelType,
                WhiteType = addresses.FirstOrDefault(c => c.ChannelType is
                    DmxChannelType.White or DmxChannelType.ColdWhite or DmxChannelType.WarmWhite)?.ChannelType
                    ?? DmxChannelType.White
            };
            if (entry.ResourceType == ResourceType.Light &&
                entry.LightType is LightType.Rgb or LightType.RgbW or LightType.RgbCct or LightType.Cct or LightType.Cmy)
            {
                // A Dimmer role at either end sets the matching flag. If both ends are Dimmer, the
                // expand check passes and Validate then rejects the entry.
                entry.DimmerFirst = addresses[0].ChannelType == DmxChannelType.Dimmer;
                entry.DimmerLast = addresses[^1].ChannelType == DmxChannelType.Dimmer;
            }
            // The inferred definition is kept only if expanding it reproduces the channels
            // exactly. For example, 8-bit Rgb at 10 must be Red 10, Green 11 and Blue 12, so any
            // gap, reordering or mixed resolution throws.
            CfgDmxChannel[] expected = Expand(entry);
            if (addresses.Length != expected.Length || addresses.Where((c, i) =>
                    c.Offset != expected[i].Offset || c.Resolution != expected[i].Resolution || c.ChannelType != expected[i].ChannelType).Any())
            {
                throw new InvalidDataException($"Channel '{part.Name}' does not use a supported consecutive DMX layout.");
            }
            definitions.Add(entry);
        }
        // Channels whose PartName matches no part would otherwise be dropped without notice.
        if (channels.Any(c => !parts.Any(p => p.Name == c.PartName)))
        {
            throw new InvalidDataException("The personality contains DMX channels without a named channel.");
        }
        // This catches duplicate names, range and overlap across all rebuilt definitions.
        Validate(definitions);
        return definitions.ToArray();
    }

    /// <summary>
    /// Only name and type data is copied. Offsets, resolution and channel roles are not carried
    /// over.
    /// </summary>
    public static CfgDmxPart[] LegacyParts(IEnumerable<CfgDmxChannelDefinition> entries) =>
        entries.Select(e => new CfgDmxPart
        {
            Name = e.Name,
            ResourceType = e.ResourceType,
            LightType = e.LightType,
            OutputMode = e.OutputMode
        }).ToArray();
}
