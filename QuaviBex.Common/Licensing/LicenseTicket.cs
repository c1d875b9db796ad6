/*
 * Holds the signed license ticket as read with Newtonsoft.Json: identity, device binding, limits,
 * Revit years, plugins, features and terms. LicenseValidation verifies the signature over all
 * other fields and then evaluates these values. It parses the date strings there, and a date that
 * does not parse counts as absent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace QuaviBex.Licensing
{
    /// <summary>
    /// Подписанный билет лицензии (license_ticket.json). Сроки хранятся строками ISO 8601 в UTC.
    /// </summary>
    public sealed class LicenseTicket
    {
        [JsonProperty("licenseId")]
        public string LicenseId { get; set; }

        [JsonProperty("customerName")]
        public string CustomerName { get; set; }

        [JsonProperty("plan")]
        public string Plan { get; set; }

        /// <summary>
        /// Only chooses which failure an expired ticket without grace reports: TrialExpired instead
        /// of Expired.
        /// </summary>
        [JsonProperty("isTrial")]
        public bool IsTrial { get; set; }

        /// <summary>
        /// A blank value means the ticket is not bound to a device.
        /// </summary>
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        /// <summary>
        /// Compared with the active device count the caller passes; null turns the limit off.
        /// </summary>
        [JsonProperty("maxDevices")]
        public int? MaxDevices { get; set; }

        /// <summary>
        /// Null or empty allows every Revit year.
        /// </summary>
        [JsonProperty("revitYears")]
        public List<int> RevitYears { get; set; }

        [JsonProperty("plugins")]
        public List<string> Plugins { get; set; }

        [JsonProperty("features")]
        public List<string> Features { get; set; }

        [JsonProperty("issuedAtUtc")]
        public string IssuedAtUtc { get; set; }

        [JsonProperty("expiresAtUtc")]
        public string ExpiresAtUtc { get; set; }

        [JsonProperty("graceUntilUtc")]
        public string GraceUntilUtc { get; set; }

        [JsonProperty("signature")]
        public string Signature { get; set; }
    }
}
