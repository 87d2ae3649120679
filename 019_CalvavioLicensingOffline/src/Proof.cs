/*
 * Builds a canonical newline-separated text of hardware id, UTC expiry in round-trip format and
 * nonce, then authenticates it with HMAC-SHA256 keyed by the activation key, encoded as unpadded
 * URL-safe Base64.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Calvavio.Licensing.Offline;

public static class Proof
{
    public static byte[] CanonicalProofMessage(string hardwareId, DateTime validUntilUtc, string nonce)
    {
        var s =
            $"hw={hardwareId}\n" +
            $"validUntilUtc={validUntilUtc.ToUniversalTime():O}\n" +
            $"nonce={nonce}\n";
        return Encoding.UTF8.GetBytes(s);
    }

    public static string HmacSha256Base64Url(string activationKey, byte[] msg)
    {
        var key = Encoding.UTF8.GetBytes(NormalizeActivationKey(activationKey));
        var mac = HMACSHA256.HashData(key, msg);
        return Base64Url.Encode(mac);
    }

    /// <summary>
    /// Keeps only letters and digits and upper-cases them, so "ab-12 cd" and "AB12CD" yield the
    /// same key; null becomes empty.
    /// </summary>
    public static string NormalizeActivationKey(string ak) =>
        new string((ak ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}
