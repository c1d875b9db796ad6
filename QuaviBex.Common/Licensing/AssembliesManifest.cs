/*
 * Describes the signed list of shipped assemblies and checks it in three steps, each of which
 * throws on failure. First it verifies the signature over the manifest without its signature
 * field. Next it checks the product, Revit year and channel the manifest was issued for. Last it
 * compares the SHA-256 hash of each listed file present under the version root. Because each step
 * throws, the caller gets either success or the first failure reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace QuaviBex.Licensing
{
    /// <summary>
    /// Подписанный список сборок поставки (Manifests/Revit 20xx/assemblies.json).
    /// </summary>
    public sealed class AssembliesManifest
    {
        [JsonProperty("product")]
        public string Product { get; set; }

        [JsonProperty("revitYear")]
        public int RevitYear { get; set; }

        [JsonProperty("channel")]
        public string Channel { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("assemblies")]
        public List<AssembliesManifestEntry> Assemblies { get; set; }

        [JsonProperty("signature")]
        public string Signature { get; set; }

        public void VerifyOrThrow(string versionRoot, string product, int revitYear, string channel)
        {
            // The JSON round trip makes a copy, so clearing Signature below leaves this instance's
            // signature intact for the check.
            var unsigned = JsonConvert.DeserializeObject<AssembliesManifest>(JsonConvert.SerializeObject(this));
            unsigned.Signature = null;
            // Null properties are left out, so the payload is the compact JSON of the remaining
            // fields in declaration order. The signer has to serialize the same way, or
            // verification fails.
            var payload = JsonConvert.SerializeObject(unsigned, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            // The signature is checked first, so a changed product name or hash list fails as a
            // signature error before any other comparison.
            VendorSignature.VerifyOrThrow(payload, Signature, "assemblies.json");

            if (!string.Equals(Product, product, StringComparison.OrdinalIgnoreCase)
                || RevitYear != revitYear
                || !string.Equals(Channel, channel, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("assemblies.json выпущен для другой поставки: " + Product + " / Revit " + RevitYear + " / " + Channel + ".");
            }

            // A null list counts as empty, so such a manifest passes once its signature and
            // delivery checks pass.
            foreach (var entry in Assemblies ?? new List<AssembliesManifestEntry>())
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.RelativePath))
                    continue;

                var path = Path.Combine(versionRoot, NormalizeRelativePath(entry.RelativePath));
                // A listed file that is absent from disk is skipped; only files that exist are
                // hashed.
                if (!File.Exists(path))
                    continue;

                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(path))
                {
                    // Convert.ToHexString gives uppercase hex, and the comparison ignores case, so
                    // a lowercase hash in the manifest still matches.
                    var actual = Convert.ToHexString(sha.ComputeHash(stream));
                    if (!string.Equals(actual, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Сборка изменена после подписи: " + entry.RelativePath);
                }
            }
        }

        public static string NormalizeRelativePath(string relativePath)
        {
            // Both slash kinds become the platform separator and leading separators are stripped.
            // For example, "\Plugins\A.dll" and "/Plugins/A.dll" both become Plugins/A.dll
            // relative to the version root. A ".." segment throws instead of being resolved.
            var normalized = (relativePath ?? string.Empty).Trim()
                .Replace('\\', Path.DirectorySeparatorChar)
                .Replace('/', Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar);
            foreach (var segment in normalized.Split(Path.DirectorySeparatorChar))
            {
                if (segment == "..")
                    throw new InvalidOperationException("Недопустимый путь в assemblies.json: " + relativePath);
            }

            return normalized;
        }
    }

    public sealed class AssembliesManifestEntry
    {
        [JsonProperty("relativePath")]
        public string RelativePath { get; set; }

        [JsonProperty("sha256")]
        public string Sha256 { get; set; }
    }
}
