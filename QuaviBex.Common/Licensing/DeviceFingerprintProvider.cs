/*
 * Derives a device id as the lowercase hex SHA-256 of the salt, machine name, user domain, OS
 * platform and processor count joined by "|". The same salt on an unchanged machine gives the same
 * 64-character id.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace QuaviBex.Licensing
{
    public static class DeviceFingerprintProvider
    {
        public static string BuildDeviceId(string salt)
        {
            var source = string.Join("|", salt ?? string.Empty, Environment.MachineName, Environment.UserDomainName,
                Environment.OSVersion.Platform, Environment.ProcessorCount);
            using (var sha = SHA256.Create())
                return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(source))).ToLowerInvariant();
        }

        public static string BuildDisplayName()
        {
            return Environment.MachineName + " (" + Environment.UserName + ")";
        }
    }
}
