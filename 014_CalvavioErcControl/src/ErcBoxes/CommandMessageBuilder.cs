using Serilog;

namespace Calvavio.ErcControl.ErcBoxes {
  /// <summary>
  /// Builds command payloads in the raw format expected by the ERC box firmware.
  /// Produces the byte arrays for the DATA field of COMMAND messages.
  /// </summary>
  internal static class CommandMessageBuilder {
    /// <summary>
    /// Builds a full command message payload based on the command type and parameters.
    /// Chooses between fixed-length and dynamic length formats.
    /// </summary>
    /// <param name="commandType">Type of command to build.</param>
    /// <param name="par1">First parameter depending on command type.</param>
    /// <param name="par2">Second parameter depending on command type.</param>
    /// <param name="command">Raw command payload for dynamic commands.</param>
    /// <returns>Payload byte array or null if invalid.</returns>
    public static byte[] BuildCommandPayload(BoxCommandType commandType, int par1, int par2, byte[] command) {
      switch (commandType) {
        case BoxCommandType.SetLow:
        case BoxCommandType.SetHigh:
          return new byte[] { (byte)(((int)commandType) & 0x0F) };

        case BoxCommandType.SetOutput:
          return BuildFixed(
              (byte)commandType,
              BitConverter.GetBytes((short)par1)
          );

        case BoxCommandType.PulseLow:
        case BoxCommandType.PulseHigh:
          return BuildFixed(
              (byte)commandType,
              BitConverter.GetBytes((ushort)par1)
          );

        case BoxCommandType.PulseTrain:
          return BuildFixed(
              (byte)commandType,
              BitConverter.GetBytes((ushort)par1),
              BitConverter.GetBytes((ushort)par2)
          );

        case BoxCommandType.SetProportion:
          return BuildSetProportion((byte)commandType, par1, par2);

        case BoxCommandType.ExecuteCommand:
          return BuildRaw((byte)commandType, command);

        default:
          return LogAndReturnNull($"Unsupported command type: {commandType}");
      }
    }

    /// <summary>
    /// Builds the SetProportion command with a 10-bit value and 14-bit duration.
    /// </summary>
    /// <param name="command">Command byte.</param>
    /// <param name="par1">Value as signed integer (-512...511).</param>
    /// <param name="par2">Duration as unsigned integer (0...16383).</param>
    /// <returns>Command byte followed by the 24-bit combined value.</returns>
    private static byte[] BuildSetProportion(byte command, int par1, int par2) {
      par1 = Math.Clamp(par1, -512, 511);   // 10 bits signed
      par2 = Math.Clamp(par2, 0, 16383);    // 14 bits unsigned

      var combined = ((uint)(par1 & 0x3FF) << 14) | (uint)par2;

      return new byte[] {
        command,
        (byte)((combined >> 16) & 0xFF),
        (byte)((combined >> 8) & 0xFF),
        (byte)(combined & 0xFF)
    };
    }

    /// <summary>
    /// Builds a fixed-length command payload from the command byte and 2-byte parameter blocks.
    /// </summary>
    /// <param name="command">Command byte.</param>
    /// <param name="parameterBlocks">2-byte parameter blocks.</param>
    /// <returns>Command byte followed by the parameter blocks, or null if a block is not 2 bytes.</returns>
    private static byte[] BuildFixed(byte command, params byte[][] parameterBlocks) {
      if (parameterBlocks.Any(p => p.Length != 2)) {
        Log.Error("Invalid parameter length detected in fixed command. All parameters must be 2 bytes.");
        return null;
      }

      byte[] payload = new byte[1 + parameterBlocks.Length * 2];
      payload[0] = command;

      int offset = 1;
      foreach (var p in parameterBlocks) {
        payload[offset++] = p[0];
        payload[offset++] = p[1];
      }

      return payload;
    }

    /// <summary>
    /// Builds a dynamic-length command payload including length byte.
    /// </summary>
    /// <param name="command">Command byte.</param>
    /// <param name="payload">Raw command payload bytes.</param>
    /// <returns>Full command payload with length prefix.</returns>
    private static byte[] BuildRaw(byte command, byte[] payload) {
      if (payload == null || payload.Length == 0) {
        Log.Error("ExecuteCommand called with empty payload.");
        return null;
      }

      if (payload.Length > 255) {
        Log.Error("Payload too large. Max supported length is 255 bytes.");
        return null;
      }

      byte[] result = new byte[2 + payload.Length];
      result[0] = command;
      result[1] = (byte)payload.Length;
      Buffer.BlockCopy(payload, 0, result, 2, payload.Length);
      return result;
    }

    private static byte[] LogAndReturnNull(string message) {
      Log.Error(message);
      return null;
    }
  }
}
