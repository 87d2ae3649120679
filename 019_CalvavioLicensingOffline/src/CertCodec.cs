using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Calvavio.Licensing.Offline;

public static class CertCodec
{
    public static byte[] CanonicalCertBytes(string hardwareId, DateTime validUntilUtc)
    {
        var s =
            $"hardwareId={hardwareId}\n" +
            $"validUntilUtc={validUntilUtc.ToUniversalTime():O}\n";
        return Encoding.UTF8.GetBytes(s);
    }

    /// <summary>
    /// Deterministischer Hash auf [0..n-1] aus bytes (SHA256 -> BigInteger -> mod n).
    /// </summary>
    public static BigInteger HashToMessageModN(byte[] certBytes, BigInteger n)
    {
        // 32 bytes
        byte[] h = SHA256.HashData(certBytes);

        // BigInteger LSB-first: wir drehen h um (Big-Endian -> LSB-first)
        byte[] le = new byte[h.Length + 1];
        for (int i = 0; i < h.Length; i++)
            le[i] = h[^(1 + i)];

        // letztes byte als positives Vorzeichen
        le[^1] = 0;

        var m = new BigInteger(le);

        m = BigInteger.Remainder(m, n);
        if (m.Sign < 0) m += n;

        return m;
    }
}
