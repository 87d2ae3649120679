/*
 * Checks that the offline licence checks refuse codes that are not valid, and that the manual code
 * format round-trips and folds look-alike characters. Only public keys are used, so the verify
 * tests can assert nothing but refusals.
 */
using System.Numerics;
using Calvavio.Cloud.Common.Licensing;
using Calvavio.Licensing.Offline;

namespace Calvavio.Tests.Licensing;

public class CodeCheckTests
{
    // A public key made up for the test; no private key belongs to it here.
    private static readonly BigInteger Modulus = (BigInteger.One << 124) + 0x1F3;

    [Fact]
    public void TinyRsa8RefusesWrongCode()
    {
        var key = new TinyRsaPublicKey(new BigInteger(99_999_989), 65_537);
        var cert = CertCodec.CanonicalCertBytes("hw-1", new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc));

        Assert.False(TinyRsa8.Verify8Digits(key, cert, "12345678"));
        // A seven-digit code is refused as well.
        Assert.False(TinyRsa8.Verify8Digits(key, cert, "1234567"));
    }

    [Fact]
    public void TinyRsa125RefusesWrongCode()
    {
        var key = new TinyRsa125PublicKey(Modulus, 65_537);
        var request = "request"u8.ToArray();

        Assert.False(TinyRsa125.Verify(key, request, ManualLicenseCode.Encode(12_345, isSignature: true)));
        // A code whose value equals the modulus itself is refused.
        Assert.False(TinyRsa125.Verify(key, request, ManualLicenseCode.Encode(Modulus, isSignature: true)));
        // A code of only two groups is refused.
        Assert.False(TinyRsa125.Verify(key, request, "ABCDE-FGHJK"));
    }

    [Fact]
    public void ManualLicenseCodeRoundTrips()
    {
        var value = (BigInteger.One << 124) + 987_654_321;
        var code = ManualLicenseCode.Encode(value, isSignature: true);

        // Five groups of five characters plus four dashes give 29 characters.
        Assert.Equal(29, code.Length);
        Assert.True(ManualLicenseCode.TryDecode(code, out var decoded));
        Assert.Equal(value, decoded);
    }

    [Fact]
    public void ManualLicenseCodeFoldsLookAlikes()
    {
        Assert.True(ManualLicenseCode.TryDecode("11000-ABCDE-FGHJK-MNPQR-STVWX", out var plain));
        // Lower case, spaces as separators, i and L in place of 1, and O and o in place of 0 all
        // decode to the same value as "11000".
        Assert.True(ManualLicenseCode.TryDecode("iLOo0 abcde fghjk mnpqr stvwx", out var lookAlike));
        Assert.Equal(plain, lookAlike);
        // U is neither accepted nor folded, so decoding fails.
        Assert.False(ManualLicenseCode.TryDecode("U1000-ABCDE-FGHJK-MNPQR-STVWX", out _));
    }
}
