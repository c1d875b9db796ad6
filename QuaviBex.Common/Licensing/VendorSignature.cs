/*
 * Checks a vendor signature over the UTF-8 bytes of a payload. It throws CryptographicException,
 * labelled with the document name, in four cases: the signature is blank, it is not Base64, it
 * does not verify, or the public key resource is absent.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace QuaviBex.Licensing
{
    /// <summary>
    /// Проверка подписи поставщика (ECDSA P-256, SHA-256). Открытый ключ поставщика встраивается в сборку
    /// при выпуске (ресурс QuaviBex.Licensing.VendorPublicKey.pem); без него ни одна подпись не принимается.
    /// </summary>
    internal static class VendorSignature
    {
        private const string PublicKeyResource = "QuaviBex.Licensing.VendorPublicKey.pem";

        public static void VerifyOrThrow(string payload, string signatureBase64, string what)
        {
            if (string.IsNullOrWhiteSpace(signatureBase64))
                throw new CryptographicException(what + ": подпись отсутствует.");

            byte[] signature;
            try
            {
                // Trimming first lets a signature with surrounding whitespace or a trailing
                // newline still decode.
                signature = Convert.FromBase64String(signatureBase64.Trim());
            }
            catch (FormatException)
            {
                throw new CryptographicException(what + ": подпись повреждена.");
            }

            // The key is read from the resource on every call; nothing is cached.
            var pem = ReadPublicKeyPem();
            if (string.IsNullOrWhiteSpace(pem))
                throw new CryptographicException(what + ": открытый ключ поставщика не найден, подпись не может быть проверена.");

            using (var ecdsa = ECDsa.Create())
            {
                // The key and its curve come from the PEM. VerifyData hashes the payload with
                // SHA-256 and expects the signature in IEEE P1363 form (r followed by s), which is
                // the default for this overload.
                ecdsa.ImportFromPem(pem);
                if (!ecdsa.VerifyData(Encoding.UTF8.GetBytes(payload ?? string.Empty), signature, HashAlgorithmName.SHA256))
                    throw new CryptographicException(what + ": подпись недействительна.");
            }
        }

        private static string ReadPublicKeyPem()
        {
            // Looks up the resource by its manifest name in the assembly that defines this class;
            // a null stream means it was not embedded.
            using (var stream = typeof(VendorSignature).Assembly.GetManifestResourceStream(PublicKeyResource))
            {
                if (stream == null)
                    return null;

                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }
    }
}
