/*
 * Checks an 8-digit decimal code as an RSA signature over certificate bytes: the code raised to E
 * modulo N must equal the SHA-256 hash of those bytes reduced modulo N.
 */
using System.Globalization;
using System.Numerics;

namespace Calvavio.Licensing.Offline;

public sealed class TinyRsaPublicKey
{
    public BigInteger N { get; }
    public BigInteger E { get; }

    public TinyRsaPublicKey(BigInteger n, BigInteger e)
    {
        N = n;
        E = e;
    }
}

public static class TinyRsa8
{
    public static bool Verify8Digits(TinyRsaPublicKey pk, byte[] certBytes, string sig8)
    {
        // A badly formatted code returns false before any parsing or arithmetic.
        if (!Sig8.IsValidFormat(sig8)) return false;

        BigInteger m = CertCodec.HashToMessageModN(certBytes, pk.N);
        BigInteger s = BigInteger.Parse(sig8, CultureInfo.InvariantCulture);

        BigInteger v = BigInteger.ModPow(s, pk.E, pk.N);
        return v == m;
    }
}

public static class Sig8
{
    public static bool IsValidFormat(string s) =>
    s.Length == 8 && s.All(char.IsDigit);
}
