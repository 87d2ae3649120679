/*
 * Creates, serializes, signs with and checks a small RSA key pair whose modulus stays below 2^125.
 * TinyRsa125.Generate multiplies a 62-bit prime by a 63-bit prime and derives the private exponent
 * from 65537. Sign hashes the request with SHA-256, reduces the hash modulo the modulus, raises it
 * to the private exponent and passes the result to ManualLicenseCode for encoding. Verify decodes
 * the code, raises it to the public exponent and compares it with the same reduced hash. The key
 * records convert to and from fixed-length byte arrays that begin with format byte 1.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace Calvavio.Cloud.Common.Licensing;

/// <summary>
/// The 21-byte encoding is format byte 1, then the modulus as 16 big-endian bytes, then the public
/// exponent as 4 big-endian bytes.
/// </summary>
public sealed record TinyRsa125PublicKey(BigInteger Modulus, BigInteger PublicExponent)
{
    public const int EncodedLength = 1 + 16 + 4;

    public byte[] Export()
    {
        Validate(Modulus, PublicExponent);
        var result = new byte[EncodedLength];
        result[0] = 1;
        WriteFixedUnsigned(Modulus, result.AsSpan(1, 16));
        WriteUInt32((uint)PublicExponent, result.AsSpan(17, 4));
        return result;
    }

    public static TinyRsa125PublicKey Import(ReadOnlySpan<byte> value)
    {
        if (value.Length != EncodedLength || value[0] != 1)
            throw new CryptographicException("Unsupported manual issuer public-key format.");
        var key = new TinyRsa125PublicKey(
            new BigInteger(value.Slice(1, 16), isUnsigned: true, isBigEndian: true),
            ReadUInt32(value.Slice(17, 4)));
        Validate(key.Modulus, key.PublicExponent);
        return key;
    }

    internal static void Validate(BigInteger modulus, BigInteger publicExponent)
    {
        // A modulus below 2^125 always fits in the 16-byte field. The exponent bounds make the
        // later cast to uint lossless.
        if (modulus <= 3 || modulus >= BigInteger.One << 125 || modulus.IsEven)
            throw new CryptographicException("Invalid manual issuer modulus.");
        if (publicExponent < 3 || publicExponent > uint.MaxValue || publicExponent.IsEven)
            throw new CryptographicException("Invalid manual issuer public exponent.");
    }

    /// <summary>
    /// Left-pads with zeros to a fixed width. For example, the value 0x0102 becomes [01, 02], which
    /// is copied into the last two of 16 bytes while the first 14 stay zero.
    /// </summary>
    internal static void WriteFixedUnsigned(BigInteger value, Span<byte> destination)
    {
        destination.Clear();
        var bytes = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        if (bytes.Length > destination.Length) throw new CryptographicException("Integer does not fit in the requested encoding.");
        bytes.CopyTo(destination[(destination.Length - bytes.Length)..]);
    }

    private static void WriteUInt32(uint value, Span<byte> destination)
    {
        destination[0] = (byte)(value >> 24);
        destination[1] = (byte)(value >> 16);
        destination[2] = (byte)(value >> 8);
        destination[3] = (byte)value;
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> source)
        => ((uint)source[0] << 24) | ((uint)source[1] << 16) | ((uint)source[2] << 8) | source[3];
}

public sealed record TinyRsa125PrivateKey(
    BigInteger Modulus,
    BigInteger PublicExponent,
    BigInteger PrivateExponent)
{
    /// <summary>
    /// The 37-byte encoding is format byte 1, the modulus (16 bytes), the private exponent (16
    /// bytes), then the public exponent as 4 big-endian bytes at offsets 33 to 36.
    /// </summary>
    public const int EncodedLength = 1 + 16 + 16 + 4;
    public TinyRsa125PublicKey PublicKey => new(Modulus, PublicExponent);

    public byte[] Export()
    {
        TinyRsa125PublicKey.Validate(Modulus, PublicExponent);
        if (PrivateExponent <= 1 || PrivateExponent >= Modulus)
            throw new CryptographicException("Invalid manual issuer private exponent.");
        var result = new byte[EncodedLength];
        result[0] = 1;
        TinyRsa125PublicKey.WriteFixedUnsigned(Modulus, result.AsSpan(1, 16));
        TinyRsa125PublicKey.WriteFixedUnsigned(PrivateExponent, result.AsSpan(17, 16));
        var exponent = (uint)PublicExponent;
        result[33] = (byte)(exponent >> 24);
        result[34] = (byte)(exponent >> 16);
        result[35] = (byte)(exponent >> 8);
        result[36] = (byte)exponent;
        return result;
    }

    public static TinyRsa125PrivateKey Import(ReadOnlySpan<byte> value)
    {
        if (value.Length != EncodedLength || value[0] != 1)
            throw new CryptographicException("Unsupported manual issuer private-key format.");
        var exponent = ((uint)value[33] << 24) | ((uint)value[34] << 16) | ((uint)value[35] << 8) | value[36];
        var key = new TinyRsa125PrivateKey(
            new BigInteger(value.Slice(1, 16), isUnsigned: true, isBigEndian: true),
            exponent,
            new BigInteger(value.Slice(17, 16), isUnsigned: true, isBigEndian: true));
        // The encoded array is thrown away; Export is called only for its checks, which reject a
        // bad modulus, public exponent or private exponent.
        key.Export();
        return key;
    }
}

public static class TinyRsa125
{
    private const ulong PublicExponent = 65_537;
    private static readonly ulong[] MillerRabinBases = [2, 325, 9_375, 28_178, 450_775, 9_780_504, 1_795_265_022];

    public static TinyRsa125PrivateKey Generate()
    {
        while (true)
        {
            // Bit sizes 62 and 63 give a product between 2^123 and 2^125.
            var p = GeneratePrime(62);
            var q = GeneratePrime(63);
            if (p == q) continue;
            var modulus = new BigInteger(p) * q;
            if (modulus >= BigInteger.One << 125) continue;
            var lambda = new BigInteger(p - 1) * (q - 1);
            // 65537 needs an inverse modulo lambda, so any pair sharing a factor with it is thrown
            // away and the loop draws again.
            if (BigInteger.GreatestCommonDivisor(PublicExponent, lambda) != BigInteger.One) continue;
            // The private exponent is below lambda, which is below the modulus, so it passes the
            // range check in Export.
            return new(modulus, PublicExponent, ModularInverse(PublicExponent, lambda));
        }
    }

    public static string Sign(TinyRsa125PrivateKey privateKey, ReadOnlySpan<byte> canonicalRequest)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        // Reducing the 256-bit hash modulo the modulus keeps the message inside the range RSA can
        // sign.
        var message = HashToMessage(canonicalRequest, privateKey.Modulus);
        var signature = BigInteger.ModPow(message, privateKey.PrivateExponent, privateKey.Modulus);
        return ManualLicenseCode.Encode(signature, isSignature: true);
    }

    public static bool Verify(TinyRsa125PublicKey publicKey, ReadOnlySpan<byte> canonicalRequest, string code)
    {
        ArgumentNullException.ThrowIfNull(publicKey);
        // A decode failure or a signature at or above the modulus returns false without any
        // modular arithmetic.
        if (!ManualLicenseCode.TryDecode(code, out var signature) || signature >= publicKey.Modulus)
            return false;
        var expected = HashToMessage(canonicalRequest, publicKey.Modulus);
        var actual = BigInteger.ModPow(signature, publicKey.PublicExponent, publicKey.Modulus);
        return actual == expected;
    }

    private static BigInteger HashToMessage(ReadOnlySpan<byte> value, BigInteger modulus)
        => new BigInteger(SHA256.HashData(value), isUnsigned: true, isBigEndian: true) % modulus;

    private static ulong GeneratePrime(int bits)
    {
        Span<byte> bytes = stackalloc byte[sizeof(ulong)];
        while (true)
        {
            RandomNumberGenerator.Fill(bytes);
            var candidate = BitConverter.ToUInt64(bytes);
            var mask = (1UL << bits) - 1UL;
            // Masks the value to bits bits, then sets the top bit and the lowest bit. For bits =
            // 62, every candidate is odd and lies in [2^61, 2^62).
            candidate = (candidate & mask) | (1UL << (bits - 1)) | 1UL;
            if (IsPrime(candidate)) return candidate;
        }
    }

    private static bool IsPrime(ulong value)
    {
        if (value < 2) return false;
        ReadOnlySpan<uint> small = [2, 3, 5, 7, 11, 13, 17, 19, 23, 29, 31, 37];
        foreach (var item in small)
        {
            if (value == item) return true;
            if (value % item == 0) return false;
        }
        // Writes value - 1 as odd * 2^shifts. For value 97, 96 = 3 * 2^5, so odd = 3 and shifts =
        // 5.
        var odd = value - 1;
        var shifts = 0;
        while ((odd & 1) == 0)
        {
            odd >>= 1;
            shifts++;
        }
        foreach (var baseValue in MillerRabinBases)
        {
            // A base that is a multiple of value reduces to 0, cannot act as a witness and is
            // skipped.
            var witness = baseValue % value;
            if (witness is 0) continue;
            var x = ModularPow(witness, odd, value);
            if (x is 1 || x == value - 1) continue;
            var composite = true;
            // Squares at most shifts - 1 more times. Reaching value - 1 lets this base pass;
            // otherwise value is reported composite.
            for (var i = 1; i < shifts; i++)
            {
                x = ModularMultiply(x, x, value);
                if (x == value - 1)
                {
                    composite = false;
                    break;
                }
            }
            if (composite) return false;
        }
        return true;
    }

    private static ulong ModularPow(ulong value, ulong exponent, ulong modulus)
    {
        ulong result = 1;
        while (exponent > 0)
        {
            if ((exponent & 1UL) != 0) result = ModularMultiply(result, value, modulus);
            value = ModularMultiply(value, value, modulus);
            exponent >>= 1;
        }
        return result;
    }

    private static ulong ModularMultiply(ulong left, ulong right, ulong modulus)
        => (ulong)(((BigInteger)left * right) % modulus);

    /// <summary>
    /// Extended Euclid: signed keeps the coefficient of value for the current a. For value 3 and
    /// modulus 7, the loop ends with a = 1 and signed = -2, which becomes 5, and 3 * 5 = 15 ≡ 1
    /// (mod 7).
    /// </summary>
    private static BigInteger ModularInverse(BigInteger value, BigInteger modulus)
    {
        var a = value;
        var b = modulus;
        BigInteger signed = 1, oldSigned = 0;
        while (b != 0)
        {
            var quotient = a / b;
            (a, b) = (b, a - quotient * b);
            (signed, oldSigned) = (oldSigned, signed - quotient * oldSigned);
        }
        if (a != 1) throw new CryptographicException("The exponent has no modular inverse.");
        return signed < 0 ? signed + modulus : signed;
    }
}
