/*
 * Verifies and evaluates license tickets. Evaluate does not check the signature, so callers need
 * VerifySignatureOrThrow first. Evaluate applies its rules in a fixed order: device, Revit year,
 * device count, then expiry and grace. It returns the first failure as a snapshot with no terms.
 * On success the snapshot carries the ticket's terms, and dates from the server take precedence
 * over the ticket's own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using QuaviBex.Abstractions;

namespace QuaviBex.Licensing
{
    public static class LicenseValidation
    {
        /// <summary>
        /// Проверяет подпись билета: подписаны все поля билета, кроме самой подписи.
        /// </summary>
        public static void VerifySignatureOrThrow(LicenseTicket ticket)
        {
            if (ticket == null)
                throw new ArgumentNullException(nameof(ticket), "Билет лицензии пуст.");

            // Uses the same scheme as the assemblies manifest: a JSON copy with Signature cleared,
            // serialized compactly without nulls. The payload is therefore every non-null field
            // except the signature, including IsTrial even when it is false.
            var unsigned = JsonConvert.DeserializeObject<LicenseTicket>(JsonConvert.SerializeObject(ticket));
            unsigned.Signature = null;
            var payload = JsonConvert.SerializeObject(unsigned, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            VendorSignature.VerifyOrThrow(payload, ticket.Signature, "license_ticket.json");
        }

        /// <summary>
        /// Правила билета: устройство, версия Revit, число устройств, срок и льготный период.
        /// Сроки, пришедшие от сервера, важнее сроков билета.
        /// </summary>
        public static ILicenseContext Evaluate(
            LicenseTicket ticket,
            string deviceId,
            int revitYear,
            DateTimeOffset now,
            int? activeDevices = null,
            DateTimeOffset? licenseExpiresAtUtc = null,
            DateTimeOffset? licenseGraceUntilUtc = null)
        {
            if (ticket == null)
                return LicenseContextSnapshot.CreateFailure(LicenseState.Missing, "ticket-missing", "Билет лицензии не найден.");

            // Server dates win even when the ticket has its own. A ticket date that fails to parse
            // becomes null, which turns off that part of the expiry check.
            var expiresAt = licenseExpiresAtUtc ?? ParseUtc(ticket.ExpiresAtUtc);
            var graceUntil = licenseGraceUntilUtc ?? ParseUtc(ticket.GraceUntilUtc);

            // A blank ticket DeviceId skips this check. Otherwise the trimmed ticket id must equal
            // the caller's id, ignoring case; a null caller id is compared as empty and fails.
            if (!string.IsNullOrWhiteSpace(ticket.DeviceId)
                && !string.Equals(ticket.DeviceId.Trim(), deviceId ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                return LicenseContextSnapshot.CreateFailure(LicenseState.DeviceMismatch, "device-mismatch", "Лицензия выдана другому устройству.");
            }

            // For example, a ticket for [2024, 2025] checked under Revit 2023 fails here.
            if (ticket.RevitYears != null && ticket.RevitYears.Count > 0 && !ticket.RevitYears.Contains(revitYear))
            {
                return LicenseContextSnapshot.CreateFailure(LicenseState.RevitYearMismatch, "revit-year-mismatch",
                    "Лицензия не распространяется на Revit " + revitYear + ".");
            }

            // Fails only when both the limit and the count are known and the count is strictly
            // greater: 3 of 3 passes, 4 of 3 fails.
            if (ticket.MaxDevices.HasValue && activeDevices.HasValue && activeDevices.Value > ticket.MaxDevices.Value)
            {
                return LicenseContextSnapshot.CreateFailure(LicenseState.DeviceLimitExceeded, "device-limit",
                    "Превышено число устройств по лицензии: " + activeDevices.Value + " из " + ticket.MaxDevices.Value + ".");
            }

            var state = LicenseState.Valid;
            var message = "Лицензия действительна.";
            // A moment equal to expiresAt is still Valid. Past it, a grace date at or after now
            // gives Grace; for example, expiry ten days ago with grace ending in five days gives
            // Grace. Without grace, the trial flag picks TrialExpired or Expired.
            if (expiresAt.HasValue && now > expiresAt.Value)
            {
                if (graceUntil.HasValue && now <= graceUntil.Value)
                {
                    state = LicenseState.Grace;
                    message = "Срок лицензии истёк, действует льготный период до " + graceUntil.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".";
                }
                else if (ticket.IsTrial)
                {
                    return LicenseContextSnapshot.CreateFailure(LicenseState.TrialExpired, "trial-expired", "Пробный период закончился. Купите подписку.");
                }
                else
                {
                    return LicenseContextSnapshot.CreateFailure(LicenseState.Expired, "expired", "Срок лицензии истёк.");
                }
            }

            // Only Valid and Grace reach this point, so the code is "ok" or "grace". ToArray
            // copies the lists, so later changes to the ticket do not alter the snapshot.
            return new LicenseContextSnapshot(state, state == LicenseState.Valid ? "ok" : "grace", message)
            {
                LicenseId = ticket.LicenseId,
                CustomerName = ticket.CustomerName,
                Plan = ticket.Plan,
                ExpiresAtUtc = expiresAt,
                GraceUntilUtc = graceUntil,
                MaxDevices = ticket.MaxDevices,
                Plugins = (ticket.Plugins ?? new List<string>()).ToArray(),
                Features = (ticket.Features ?? new List<string>()).ToArray()
            };
        }

        private static DateTimeOffset? ParseUtc(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // AssumeUniversal reads a value without an offset as UTC. AdjustToUniversal shifts a
            // value with an offset to UTC, so a +03:00 time moves back three hours.
            return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
                ? parsed
                : (DateTimeOffset?)null;
        }
    }
}
