using System.Numerics;
using System.Text;

namespace Calvavio.Cloud.Common.Licensing;

/// <summary>
/// Typed form of offline manual license codes: Crockford Base32 symbols (no I, L, O, U) in groups
/// of five joined by hyphens. A signature has 25 symbols (125 bits), other values 30 (150 bits).
/// Decoding ignores case, hyphens and white space and reads I and L as 1 and O as 0.
/// </summary>
public static class ManualLicenseCode
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    public const int SignatureSymbols = 25;
    public const int ValueSymbols = 30;

    public static string Encode(BigInteger value, bool isSignature)
    {
        var symbols = isSignature ? SignatureSymbols : ValueSymbols;
        if (value.Sign < 0 || value >= BigInteger.One << (5 * symbols))
            throw new ArgumentOutOfRangeException(nameof(value), "Value does not fit in the code.");
        var code = new StringBuilder();
        for (var i = symbols - 1; i >= 0; i--)
        {
            code.Append(Alphabet[(int)((value >> (5 * i)) & 31)]);
            if (i > 0 && i % 5 == 0) code.Append('-');
        }
        return code.ToString();
    }

    public static bool TryDecode(string code, out BigInteger value)
    {
        value = BigInteger.Zero;
        var symbols = 0;
        foreach (var c in code ?? string.Empty)
        {
            if (c == '-' || char.IsWhiteSpace(c)) continue;
            var digit = Alphabet.IndexOf(char.ToUpperInvariant(c) switch { 'I' or 'L' => '1', 'O' => '0', var s => s });
            if (digit < 0) return false;
            value = (value << 5) | digit;
            symbols++;
        }
        return symbols is SignatureSymbols or ValueSymbols;
    }
}
