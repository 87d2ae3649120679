/*
 * Fills a caller-supplied 512-channel DMX buffer in place with a diagnostic pattern derived from a
 * frame number.
 */
using System.Buffers.Binary;

namespace Calvavio.ErcControl.DmxControl;

/// <summary>
/// Creates complete 512-channel diagnostic frames.
/// </summary>
internal static class DmxDiagnosticFrameGenerator
{
    internal const int UniverseSize = 512;

    public static void Fill(Span<byte> destination, DmxDiagnosticPattern pattern, uint frameNumber)
    {
        if (destination.Length != UniverseSize)
        {
            throw new ArgumentException($"A DMX diagnostic frame must contain exactly {UniverseSize} channels.", nameof(destination));
        }

        if (pattern == DmxDiagnosticPattern.Constant5)
        {
            destination.Fill(5);
            return;
        }

        // Keeps only the low byte without overflow checks, so frame 300 gives 44.
        byte value = unchecked((byte)frameNumber);
        destination.Fill(value);

        if (pattern == DmxDiagnosticPattern.Counter32)
        {
            // Counter32 overwrites the first and last four channels with the full frame number, so
            // 300 becomes 2C 01 00 00.
            BinaryPrimitives.WriteUInt32LittleEndian(destination[..4], frameNumber);
            BinaryPrimitives.WriteUInt32LittleEndian(destination[^4..], frameNumber);
        }
    }
}
