/*
 * Turns ShowText and ClearText commands into byte payloads for a character LCD channel and hands
 * them to the device driver. HandleCommand picks the row and column limits from the channel's
 * variant. Translate then localizes the text for the current game language and walks it character
 * by character. It copies printable characters, unescapes doubled braces and passes each braced
 * directive to ProcessDirective, which appends control bytes, with TryParseNumber parsing the
 * position directive. Payloads are capped at cMaxPayloadLength bytes, and an empty result is never
 * sent.
 */
using System.Collections.Generic;
using System.Linq;
using Calvavio.ErcBasics.Helpers;
using Calvavio.ErcBasics.Types;
using Calvavio.ErcControl.Dispatcher;
using Calvavio.ErcControl.IoControl;
using Serilog;

namespace Calvavio.ErcControl.PodControllers;

internal class DisplayController(IoDevice ioDevice, string objectId, DeviceChannel channel) : ICommandSubscriber
{
    public string Id => _id;
    /// <summary>
    /// Upper bound on a payload. Translate stops once the buffer grows past it and trims the result
    /// to at most this many bytes.
    /// </summary>
    private const int cMaxPayloadLength = 62;
    private readonly string _id = objectId;
    private readonly IoDevice _ioDevice = ioDevice;
    private readonly DeviceChannel _channel = channel;

    public void HandleCommand(DispatchableCommand command)
    {
        switch (command.CommandType)
        {
            case CommandType.ShowText:
            {
                // A command without a string Text attribute is ignored, and nothing is logged.
                if (!command.TryGetAttribute<string>("Text", out var text))
                {
                    return;
                }

                byte[] output = null;
                // Variants other than 1, 2 and 3 leave output null, so nothing is sent to the
                // driver.
                switch (_channel.VariantId)
                {
                    case 1: // LCD screen 2x16
                        output = Translate(text, 2, 16);
                        break;
                    case 2: // Remote LCD screen 4x16
                        output = Translate(text, 4, 16);
                        break;
                    case 3: // LCD screen 4x20
                        output = Translate(text, 4, 20);
                        break;
                }

                if (output == null || output.Length == 0)
                {
                    return;
                }

                _ioDevice?.Driver?.ExecuteCommand(_channel, output);
            }
                break;
            case CommandType.ClearText:
            {
                // Clearing sends a single zero byte without going through Translate, so it does
                // not depend on the language or the variant.
                _ioDevice?.Driver?.ExecuteCommand(_channel, new byte[1]);
            }
                break;
        }
    }

    public byte[] Translate(string input, int maxRows, int maxCols)
    {
        // Null or whitespace-only input yields an empty array, which HandleCommand treats as
        // nothing to send.
        if (string.IsNullOrWhiteSpace(input))
        {
            return Array.Empty<byte>();
        }

        // Without an IoDevice the language is null, and the helper is still called with it.
        var currentLanguage = _ioDevice?.GameInfoService.GetGameInfo()?.CurrentLanguage;
        var processedText = GameLanguageHelper.GetLanguageBasedText(input, currentLanguage);
        var buffer = new List<byte>(cMaxPayloadLength);

        var i = 0;

        while (i < processedText.Length)
        {
            var ch = processedText[i];

            // Doubled braces are escapes: "{{" emits one '{' byte and "}}" emits one '}' byte,
            // each consuming two characters. A single '}' falls through and is copied as a normal
            // character.
            if (ch == '{' && i + 1 < processedText.Length && processedText[i + 1] == '{')
            {
                buffer.Add((byte)'{');
                i += 2;

                continue;
            }

            if (ch == '}' && i + 1 < processedText.Length && processedText[i + 1] == '}')
            {
                buffer.Add((byte)'}');
                i += 2;

                continue;
            }

            // A lone '{' starts a directive that runs to the next '}'. For example, "{P2,5}"
            // passes "P2,5" to ProcessDirective, and parsing resumes after the closing brace.
            if (ch == '{')
            {
                var closing = processedText.IndexOf('}', i + 1);

                // Without a closing brace parsing stops, but the bytes gathered so far are still
                // returned.
                if (closing < 0)
                {
                    Log.Warning("Unclosed directive starting at position {Position}", i);

                    break;
                }

                var directive = processedText.Substring(i + 1, closing - i - 1);
                ProcessDirective(directive, buffer, maxRows, maxCols);
                i = closing + 1;

                continue;
            }

            // Characters below space are dropped with a warning, and all others are cast to a
            // byte.
            if (ch >= ' ')
            {
                buffer.Add((byte)ch);
            }
            else
            {
                Log.Warning("Ignoring unsupported control character: {Char}", (int)ch);
            }

            i++;

            // Directives continue before reaching this check, so the final Take is what guarantees
            // the limit.
            if (buffer.Count > cMaxPayloadLength)
            {
                Log.Warning("LCD payload exceeded {Max} bytes. Truncating.", cMaxPayloadLength);

                break;
            }
        }

        return buffer.Take(cMaxPayloadLength).ToArray();
    }

    private static void ProcessDirective(string directive, List<byte> buffer, int maxRows, int maxCols)
    {
        if (string.IsNullOrWhiteSpace(directive))
        {
            return;
        }

        // Matching is case-insensitive and ignores surrounding spaces, so "{ sl }" acts like
        // "{SL}".
        directive = directive.Trim().ToUpperInvariant();

        switch (directive)
        {
            case "C":
                buffer.Add( 0x01);

                return;
            case "H": // Equivalent to position 0
                buffer.Add(0x02);

                return;
            case "SL": // shift display left
                buffer.Add(0x04);

                return;
            case "SR": // shift display right
                buffer.Add(0x05);

                return;
        }

        // Any directive starting with P is handled here. If it is malformed, nothing is added and,
        // unlike other unknown directives, no warning is logged.
        if (directive.StartsWith('P'))
        {
            // Provide {Prow,col}
            var payload = directive.AsSpan(1);
            var commaIndex = payload.IndexOf(',');

            // Both parts must be non-empty runs of plain digits no greater than 255, so "P2, 5"
            // fails on the space.
            if (commaIndex > 0 && TryParseNumber(payload[..commaIndex], out var parsedRow) && TryParseNumber(payload[(commaIndex + 1)..], out var parsedCol))
            {
                int row = parsedRow;
                int col = parsedCol;

                // Row and column are clamped to 1..maxRows and 1..maxCols and then made
                // zero-based. For example, {P9,30} on a 2x16 screen gives the bytes 0x03, 1, 15.
                if (row < 1)
                {
                    row = 1;
                }

                if (col < 1)
                {
                    col = 1;
                }

                if (row > maxRows)
                {
                    row = maxRows; // cap
                }

                if (col > maxCols)
                {
                    col = maxCols; // cap
                }

                row--; // convert to 0-base
                col--; // convert to 0-base

                buffer.Add( 0x03);
                buffer.Add((byte)row);
                buffer.Add((byte)col);
            }

            return;
        }

        Log.Warning("Unknown LCD directive: {Directive}", directive);
    }

    /// <summary>
    /// Accepts unsigned decimal digits only, with no sign or whitespace, and fails on empty input.
    /// </summary>
    private static bool TryParseNumber(ReadOnlySpan<char> span, out byte value)
    {
        value = 0;

        if (span.IsEmpty)
        {
            return false;
        }

        var accumulator = 0;

        foreach (var c in span)
        {
            if (c < '0' || c > '9')
            {
                return false;
            }

            accumulator = accumulator * 10 + (c - '0');

            // Fails as soon as the running total passes 255, so "256" is rejected and a long digit
            // string cannot overflow the int.
            if (accumulator > 0xFF)
            {
                return false;
            }
        }

        value = (byte)accumulator;

        return true;
    }
}
