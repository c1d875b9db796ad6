/*
 * Holds one license evaluation behind ILicenseContext. Its terms can be set only inside this
 * assembly, where LicenseValidation.Evaluate fills them. Access checks first require a Valid or
 * Grace state, then look the id up in the plugin or feature list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaviBex.Abstractions;

namespace QuaviBex.Licensing
{
    public sealed class LicenseContextSnapshot : ILicenseContext
    {
        public LicenseContextSnapshot(LicenseState state, string statusCode, string message)
        {
            State = state;
            StatusCode = statusCode ?? string.Empty;
            Message = message ?? string.Empty;
        }

        public LicenseState State { get; }
        public string StatusCode { get; }
        public string Message { get; }
        public bool IsValid => State == LicenseState.Valid || State == LicenseState.Grace;
        public string LicenseId { get; internal set; }
        public string CustomerName { get; internal set; }
        public string Plan { get; internal set; }
        public DateTimeOffset? ExpiresAtUtc { get; internal set; }
        public DateTimeOffset? GraceUntilUtc { get; internal set; }
        public int? MaxDevices { get; internal set; }
        /// <summary>
        /// Failure snapshots set no lists, so these empty defaults make them deny every id instead
        /// of hitting a null list.
        /// </summary>
        public IReadOnlyList<string> Plugins { get; internal set; } = Array.Empty<string>();
        public IReadOnlyList<string> Features { get; internal set; } = Array.Empty<string>();

        public static LicenseContextSnapshot CreateFailure(LicenseState state, string code, string message)
        {
            return new LicenseContextSnapshot(state, code, message);
        }

        public bool HasPluginAccess(string pluginId)
        {
            return IsValid && Contains(Plugins, pluginId);
        }

        public bool HasFeature(string featureId)
        {
            return IsValid && Contains(Features, featureId);
        }

        private static bool Contains(IReadOnlyList<string> ids, string id)
        {
            // A "*" entry grants any non-blank id. Otherwise the trimmed id is compared ignoring
            // case, so " Sheets " matches "sheets". A null or blank id is refused even with "*".
            return !string.IsNullOrWhiteSpace(id)
                && ids.Any(x => x == "*" || string.Equals(x, id.Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }
}
