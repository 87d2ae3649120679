/*
 * Creates and checks RSA signatures over the SHA-256 hash of a string's UTF-8 bytes, and carries
 * signatures as Base64 text. Sign takes its private key as PEM from the caller. Verify always
 * checks against the one public key embedded in it, so a signature verifies only if Sign was given
 * the matching private key and the exact same string.
 */
using System.Security.Cryptography;
using System.Text;

namespace Calvavio.Licensing.Common.EncryptionService
{
    public class RSAEncryptionService
    {
        public static string Sign(string data, string pem)
        {
            const string RS256 = "SHA256";

            using var rsa = new RSACryptoServiceProvider();

            rsa.ImportFromPem(pem);

            byte[] dataBytes = Encoding.UTF8.GetBytes(data);

            byte[] hashBytes = SHA256.Create().ComputeHash(dataBytes);

            // SignHash with the SHA-256 OID uses PKCS#1 v1.5 padding, which is what Verify expects
            // on the other side.
            byte[] signatureBytes = rsa.SignHash(hashBytes, CryptoConfig.MapNameToOID(RS256));

            return Convert.ToBase64String(signatureBytes);
        }


        public static bool Verify(string data, string signature)
        {
            const string RS256 = "SHA256";

            string pem = """
                -----BEGIN PUBLIC KEY-----
                MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQCAZ6x2JIKld6uywmN8q4I+MTCh
                BVgku7b5NAcUXCror0K+v/4Z5wEvsHhORFx7FRWS6FiSt56jtkvc5Dfwqb6Bii8I
                A27JDSIoSxAYcp+NF7jCpTcVpTE+Yh1qXGslh2jS+VttFMXTC6VifZMv4tPysRK2
                b9HJR8nuaRT/6kL25wIDAQAB
                -----END PUBLIC KEY-----
                """;

            using var rsa = new RSACryptoServiceProvider();

            // Import the public key
            rsa.ImportFromPem(pem);

            // Prepare for verification
            byte[] dataBytes = Encoding.UTF8.GetBytes(data);

            // Construct the hash
            byte[] hashBytes = SHA256.Create().ComputeHash(dataBytes);

            // A signature that is not valid Base64 throws FormatException here instead of making
            // Verify return false.
            var signedHashValue = Convert.FromBase64String(signature);

            // VerifyHash instead of SignHash
            return rsa.VerifyHash(hashBytes, CryptoConfig.MapNameToOID(RS256), signedHashValue);
        }
    }
}
