/*
 * Converts bytes to and from unpadded URL-safe Base64, and seals a JSON string for a query
 * parameter: AES-GCM encrypts it under a fresh random key, RSA-OAEP-SHA256 encrypts that key with
 * a PEM public key, and the parts are packed into one versioned blob.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text;

namespace Calvavio.Licensing.Offline;

public static class Base64Url
{
    public static string Encode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Unpadded input leaves 2 or 3 characters in the last group, for example one byte encodes
        // to 2 characters, so two '=' are restored; other remainders get none.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }
}

internal static class OfflineEnvelope
{
    public static string EncryptToQueryParam(string rsaPublicKeyPem, string json)
    {
        // CEK + Nonce
        byte[] key = RandomNumberGenerator.GetBytes(32);
        byte[] nonce = RandomNumberGenerator.GetBytes(12);

        // AES-GCM encrypt
        byte[] plain = Encoding.UTF8.GetBytes(json);
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[16];

        using (var aesgcm = new AesGcm(key, tag.Length))
            aesgcm.Encrypt(nonce, plain, cipher, tag, associatedData: null);

        // Wrap key with RSA-OAEP-SHA256
        byte[] wrapped;
        using (var rsa = RSA.Create())
        {
            rsa.ImportFromPem(rsaPublicKeyPem.AsSpan());
            wrapped = rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256);
        }

        // The wrapped key's length is stored in two bytes, so it cannot exceed 65535.
        if (wrapped.Length > 0xFFFF)
            throw new Exception("Wrapped key too large");

        // binary pack
        var packed = new byte[1 + 2 + wrapped.Length + nonce.Length + tag.Length + cipher.Length];
        int p = 0;
        // The layout is version byte 1, the wrapped-key length big-endian (256 gives 0x01 0x00),
        // the wrapped key, the 12-byte nonce, the 16-byte tag, and then the ciphertext, which is
        // as long as the UTF-8 JSON.
        packed[p++] = 1; // version
        packed[p++] = (byte)(wrapped.Length >> 8);
        packed[p++] = (byte)(wrapped.Length & 0xFF);
        Buffer.BlockCopy(wrapped, 0, packed, p, wrapped.Length); p += wrapped.Length;
        Buffer.BlockCopy(nonce, 0, packed, p, nonce.Length); p += nonce.Length;
        Buffer.BlockCopy(tag, 0, packed, p, tag.Length); p += tag.Length;
        Buffer.BlockCopy(cipher, 0, packed, p, cipher.Length);

        return Base64Url.Encode(packed);
    }
}
