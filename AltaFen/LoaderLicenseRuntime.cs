/*
 * Decides the license state at loader startup and wraps it in a LoaderHost. BuildHost reads the
 * stored signed ticket and the client settings file. If the settings hold a protected refresh
 * token, it refreshes the session with the license service; otherwise, when no ticket is stored,
 * it asks the service for a trial ticket. Fresh tickets are signature-checked and saved, and the
 * settings are rewritten with the new DPAPI-protected refresh token. A service rejection ends in a
 * failure context mapped from its status code, while any other error is only kept as a reason and
 * the stored ticket is still verified and evaluated.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace QuaviBex
{
    internal static class LoaderLicenseRuntime
    {
        private const string DefaultLicenseServiceBaseUrl = "https://license-service.example";
        /// <summary>
        /// Used as DPAPI optional entropy in both protect and unprotect, so changing it makes every
        /// stored token unreadable, which then surfaces as a refresh-token-unavailable rejection.
        /// </summary>
        private const string RefreshTokenProtectionPurpose = "QuaviBex.Loader.RefreshToken.v1";
        /// <summary>
        /// Replaces the server's own text for every trial-expired outcome, whether it comes from
        /// the trial endpoint or from a rejected refresh.
        /// </summary>
        private const string TrialExpiredMessage = "Пробный период закончился. Купите подписку.";

        /// <summary>
        /// Makes at most one network call per start: a refresh when a session is stored, or a trial
        /// request when neither a session nor a ticket exists. A stored ticket without a session is
        /// evaluated with no network call at all.
        /// </summary>
        public static LoaderHost BuildHost(LoaderStartupContext startupContext)
        {
            // Computed once so that the id sent to the service and the id passed to Evaluate are
            // the same.
            var currentDeviceId = QuaviBex.Licensing.DeviceFingerprintProvider.BuildDeviceId(
                "QuaviBex.Loader.Device.v1");

            string overrideReason = null;
            string overrideStatusCode = null;
            // Set only by LicenseServiceRejectedException. When it is true, the stored ticket is
            // ignored even if it would still be valid.
            var hasAuthoritativeRejection = false;
            LicenseRuntimeDetails runtimeDetails = null;
            var ticket = LoadTicket(startupContext.LicenseTicketPath);
            // On first run this creates and saves an InstallationId, so a disk write can happen
            // here before any request is made.
            var clientSettings = LoadOrCreateClientSettings(startupContext.LicenseClientPath);
            // Any protected token, even one that can no longer be decrypted, takes this path
            // rather than the trial path.
            if (HasLicensedSessionState(clientSettings))
            {
                try
                {
                    var response = RefreshOrStartLicensedSession(
                        startupContext,
                        clientSettings,
                        currentDeviceId);
                    // A 2xx reply with an empty body gives null. In that case the stored ticket,
                    // if any, is evaluated without runtime details.
                    if (response != null)
                    {
                        // Validation and signature checks run before either file is written, so a
                        // bad reply leaves both the stored ticket and the stored session
                        // unchanged.
                        ValidateLicensedSessionResponse(response);
                        QuaviBex.Licensing.LicenseValidation.VerifySignatureOrThrow(response.Ticket);
                        SaveTicket(startupContext.LicenseTicketPath, response.Ticket);
                        SaveLicensedSession(startupContext.LicenseClientPath, clientSettings, response);
                        ticket = response.Ticket;
                        runtimeDetails = LicenseRuntimeDetails.FromResponse(response);
                    }
                }
                catch (LicenseServiceRejectedException ex)
                {
                    overrideReason = ex.Message;
                    overrideStatusCode = ex.StatusCode;
                    hasAuthoritativeRejection = true;
                }
                catch (Exception ex)
                {
                    overrideReason = ex.Message;
                }
            }
            else if (ticket == null)
            {
                try
                {
                    var trialTicket = StartTrialTicket(
                        startupContext,
                        clientSettings,
                        currentDeviceId);
                    if (trialTicket != null)
                    {
                        QuaviBex.Licensing.LicenseValidation.VerifySignatureOrThrow(trialTicket);
                        SaveTicket(startupContext.LicenseTicketPath, trialTicket);
                        ticket = trialTicket;
                        // A trial counts as one active device and takes its expiry and grace times
                        // from the ticket itself.
                        runtimeDetails = LicenseRuntimeDetails.ForSingleDeviceTrial(trialTicket);
                    }
                }
                catch (LicenseServiceRejectedException ex)
                {
                    overrideReason = ex.Message;
                    overrideStatusCode = ex.StatusCode;
                    hasAuthoritativeRejection = true;
                }
                catch (Exception ex)
                {
                    overrideReason = ex.Message;
                }
            }

            // A rejection takes priority over any ticket that is still stored.
            if (hasAuthoritativeRejection)
            {
                return new LoaderHost(
                    startupContext.RootDir,
                    startupContext.RevitYear,
                    startupContext.Channel,
                    CreateRejectedLicenseContext(overrideStatusCode, overrideReason));
            }

            if (ticket == null)
            {
                // For example, if the trial request timed out with message X, the reason becomes
                // the not-found sentence followed by X.
                var missingReason = string.IsNullOrWhiteSpace(overrideReason)
                    ? "Signed license_ticket.json was not found."
                    : "Signed license_ticket.json was not found. " + overrideReason;
                return new LoaderHost(
                    startupContext.RootDir,
                    startupContext.RevitYear,
                    startupContext.Channel,
                    QuaviBex.Licensing.LicenseContextSnapshot.CreateFailure(
                        QuaviBex.Abstractions.LicenseState.Missing,
                        "ticket-missing",
                        missingReason));
            }

            try
            {
                // Freshly fetched tickets were already verified above; this check also covers a
                // ticket loaded from disk.
                QuaviBex.Licensing.LicenseValidation.VerifySignatureOrThrow(ticket);
            }
            catch (Exception ex)
            {
                return new LoaderHost(
                    startupContext.RootDir,
                    startupContext.RevitYear,
                    startupContext.Channel,
                    QuaviBex.Licensing.LicenseContextSnapshot.CreateFailure(
                        QuaviBex.Abstractions.LicenseState.InvalidSignature,
                        "invalid-signature",
                        ex.Message));
            }

            // runtimeDetails is null when the ticket came from disk or from an empty refresh
            // reply, so all three optional arguments are then null.
            var context = QuaviBex.Licensing.LicenseValidation.Evaluate(
                ticket,
                currentDeviceId,
                startupContext.RevitYear,
                DateTimeOffset.UtcNow,
                runtimeDetails?.ActiveDevices,
                runtimeDetails?.LicenseExpiresAtUtc,
                runtimeDetails?.LicenseGraceUntilUtc);

            return new LoaderHost(
                startupContext.RootDir,
                startupContext.RevitYear,
                startupContext.Channel,
                context);
        }

        /// <summary>
        /// Matches the code case-insensitively. For example, "Device-Mismatch" gives DeviceMismatch
        /// with the lower-case code. Codes that are not listed fall through to ServiceRejected, and
        /// an empty code is reported as "service-rejected".
        /// </summary>
        private static QuaviBex.Abstractions.ILicenseContext CreateRejectedLicenseContext(
            string statusCode,
            string statusMessage)
        {
            if (string.Equals(statusCode, "trial-expired", StringComparison.OrdinalIgnoreCase))
            {
                return QuaviBex.Licensing.LicenseContextSnapshot.CreateFailure(
                    QuaviBex.Abstractions.LicenseState.TrialExpired,
                    "trial-expired",
                    GetTrialExpiredMessage());
            }

            if (string.Equals(statusCode, "device-mismatch", StringComparison.OrdinalIgnoreCase))
            {
                return QuaviBex.Licensing.LicenseContextSnapshot.CreateFailure(
                    QuaviBex.Abstractions.LicenseState.DeviceMismatch,
                    "device-mismatch",
                    statusMessage);
            }

            if (string.Equals(statusCode, "session-expired", StringComparison.OrdinalIgnoreCase))
            {
                // The server's message is used when present; otherwise a fixed activation hint is
                // used.
                return QuaviBex.Licensing.LicenseContextSnapshot.CreateFailure(
                    QuaviBex.Abstractions.LicenseState.SessionExpired,
                    "session-expired",
                    string.IsNullOrWhiteSpace(statusMessage)
                        ? "Stored loader session has expired. Start a new activation."
                        : statusMessage);
            }

            // Covers both a refresh refused by the server without its own code and a token that
            // could not be decrypted locally.
            if (string.Equals(statusCode, "invalid-refresh-token", StringComparison.OrdinalIgnoreCase)
                || string.Equals(statusCode, "refresh-token-unavailable", StringComparison.OrdinalIgnoreCase))
            {
                return QuaviBex.Licensing.LicenseContextSnapshot.CreateFailure(
                    QuaviBex.Abstractions.LicenseState.InvalidSession,
                    string.IsNullOrWhiteSpace(statusCode) ? "service-rejected" : statusCode,
                    statusMessage);
            }

            return QuaviBex.Licensing.LicenseContextSnapshot.CreateFailure(
                QuaviBex.Abstractions.LicenseState.ServiceRejected,
                string.IsNullOrWhiteSpace(statusCode) ? "service-rejected" : statusCode,
                statusMessage);
        }

        /// <summary>
        /// Has three outcomes. A readable token triggers a network refresh. A protected value that
        /// cannot be decoded, for example under another Windows user, is rejected without any
        /// request. Nothing stored returns null.
        /// </summary>
        private static LicenseServiceResponse RefreshOrStartLicensedSession(
            LoaderStartupContext startupContext,
            LicenseClientSettings clientSettings,
            string deviceId)
        {
            var refreshToken = TryReadRefreshToken(clientSettings);
            if (!string.IsNullOrWhiteSpace(refreshToken))
            {
                return RefreshLicensedSession(startupContext, clientSettings, refreshToken, deviceId);
            }

            if (!string.IsNullOrWhiteSpace(clientSettings.RefreshTokenProtected))
            {
                throw new LicenseServiceRejectedException(
                    "refresh-token-unavailable",
                    "Stored loader session is unavailable on this Windows profile. Start a new activation.");
            }

            return null;
        }

        /// <summary>
        /// A non-2xx reply becomes a rejection built from the server's ErrorCode and Error or the
        /// fallbacks. A 2xx result is returned unchecked, and the caller validates it.
        /// </summary>
        private static LicenseServiceResponse RefreshLicensedSession(
            LoaderStartupContext startupContext,
            LicenseClientSettings clientSettings,
            string refreshToken,
            string deviceId)
        {
            var baseUrl = ResolveBaseUrl(clientSettings);
            var payload = new LicenseSessionRefreshRequest
            {
                InstallationId = ResolveInstallationId(clientSettings),
                RefreshToken = refreshToken,
                DeviceId = deviceId,
                DeviceName = ResolveDeviceName(clientSettings),
                RevitYear = startupContext.RevitYear,
                Channel = startupContext.Channel,
                LoaderVersion = GetLoaderVersion()
            };

            int statusCode;
            // A timeout throws from HttpClient as an ordinary exception rather than a rejection,
            // so BuildHost keeps the stored ticket.
            var result = PostLicenseRequest(
                $"{baseUrl}/api/license/refresh",
                payload,
                out statusCode);

            if (statusCode < 200 || statusCode >= 300)
            {
                ThrowServiceRejected(result, "invalid-refresh-token", "Loader session refresh was rejected by the server.");
            }

            return result;
        }

        /// <summary>
        /// Checks only that a ticket and a token are present and that any given expiry parses. It
        /// does not compare the expiry with the current time, and the signature is verified by the
        /// caller.
        /// </summary>
        private static void ValidateLicensedSessionResponse(LicenseServiceResponse model)
        {
            if (model?.Ticket == null)
            {
                throw new InvalidOperationException("Server did not return a signed license ticket.");
            }

            if (string.IsNullOrWhiteSpace(model.RefreshToken))
            {
                throw new InvalidOperationException("Server did not return a refresh token.");
            }

            // An absent expiry is accepted and is stored as an empty string by
            // SaveLicensedSession.
            if (!string.IsNullOrWhiteSpace(model.RefreshTokenExpiresAtUtc))
            {
                DateTimeOffset parsedExpiresAt;
                if (!DateTimeOffset.TryParse(
                    model.RefreshTokenExpiresAtUtc,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out parsedExpiresAt))
                {
                    throw new InvalidOperationException("Server returned an invalid refresh token expiration.");
                }
            }
        }

        /// <summary>
        /// Always throws. The code is trimmed but the message is not: an ErrorCode of "
        /// device-mismatch " becomes "device-mismatch", and a missing ErrorCode becomes the
        /// fallback.
        /// </summary>
        private static void ThrowServiceRejected(LicenseServiceResponse model, string fallbackStatusCode, string fallbackMessage)
        {
            var statusCode = string.IsNullOrWhiteSpace(model?.ErrorCode)
                ? fallbackStatusCode
                : model.ErrorCode.Trim();
            var message = string.IsNullOrWhiteSpace(model?.Error)
                ? fallbackMessage
                : model.Error;

            throw new LicenseServiceRejectedException(statusCode, message);
        }

        /// <summary>
        /// Returns the ticket unverified; BuildHost checks its signature before saving it.
        /// </summary>
        private static QuaviBex.Licensing.LicenseTicket StartTrialTicket(
            LoaderStartupContext startupContext,
            LicenseClientSettings clientSettings,
            string deviceId)
        {
            var payload = new TrialStartRequest
            {
                InstallationId = ResolveInstallationId(clientSettings),
                DeviceId = deviceId,
                DeviceName = ResolveDeviceName(clientSettings),
                RevitYear = startupContext.RevitYear,
                Channel = startupContext.Channel,
                LoaderVersion = GetLoaderVersion()
            };

            int statusCode;
            var baseUrl = ResolveBaseUrl(clientSettings);
            var result = PostLicenseRequest(
                $"{baseUrl}/api/trial/start",
                payload,
                out statusCode);

            if (statusCode < 200 || statusCode >= 300)
            {
                var errorCode = result?.ErrorCode;
                var errorMessage = result?.Error;
                // "trial-expired" is recognised in either the code or the message field.
                if (string.Equals(errorCode, "trial-expired", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(errorMessage, "trial-expired", StringComparison.OrdinalIgnoreCase))
                {
                    throw new LicenseServiceRejectedException("trial-expired", GetTrialExpiredMessage());
                }

                if (string.IsNullOrWhiteSpace(errorMessage))
                {
                    errorMessage = "Trial start was rejected by the server.";
                }

                // Unlike ThrowServiceRejected, this path applies no code fallback and no trimming.
                // A null code becomes an empty StatusCode, which CreateRejectedLicenseContext
                // reports as "service-rejected".
                throw new LicenseServiceRejectedException(
                    errorCode,
                    errorMessage);
            }

            // A 2xx reply with no body or no ticket is raised as an ordinary error, not a
            // rejection.
            if (result?.Ticket == null)
            {
                throw new InvalidOperationException("Server did not return a signed trial license ticket.");
            }

            return result.Ticket;
        }

        /// <summary>
        /// Blocks on the async HttpClient calls and uses a new client for each request. The status
        /// is captured before the body is read. The body is deserialized regardless of status, so
        /// error replies can supply ErrorCode and Error, while a non-JSON body throws a
        /// JsonException.
        /// </summary>
        private static LicenseServiceResponse PostLicenseRequest(
            string url,
            object requestModel,
            out int statusCode)
        {
            var requestBody = JsonConvert.SerializeObject(requestModel);

            using (var http = new System.Net.Http.HttpClient())
            using (var content = new System.Net.Http.StringContent(requestBody, Encoding.UTF8, "application/json"))
            {
                // Set before the request is sent, because HttpClient does not allow Timeout to be
                // changed once a request has started.
                http.Timeout = TimeSpan.FromSeconds(5);
                var response = http.PostAsync(url, content).GetAwaiter().GetResult();
                statusCode = (int)response.StatusCode;
                var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (string.IsNullOrWhiteSpace(responseText))
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<LicenseServiceResponse>(responseText);
            }
        }

        /// <summary>
        /// Corrupt JSON is treated as empty settings, and the new InstallationId then overwrites
        /// that file, losing any stored token. Read errors other than JsonException propagate.
        /// </summary>
        private static LicenseClientSettings LoadOrCreateClientSettings(string path)
        {
            LicenseClientSettings settings = null;
            if (File.Exists(path))
            {
                try
                {
                    settings = JsonConvert.DeserializeObject<LicenseClientSettings>(
                        File.ReadAllText(path, Encoding.UTF8));
                }
                catch (JsonException)
                {
                    settings = null;
                }
            }

            settings = settings ?? new LicenseClientSettings();

            // Guarantees that ResolveInstallationId will not throw for the returned settings.
            if (string.IsNullOrWhiteSpace(settings.InstallationId))
            {
                settings.InstallationId = CreateInstallationId();
                SaveClientSettings(path, settings);
            }

            return settings;
        }

        /// <summary>
        /// Returns null only when the file does not exist.
        /// </summary>
        private static QuaviBex.Licensing.LicenseTicket LoadTicket(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var json = File.ReadAllText(path, Encoding.UTF8);
            return JsonConvert.DeserializeObject<QuaviBex.Licensing.LicenseTicket>(json);
        }

        /// <summary>
        /// Creates the parent folder when needed and overwrites the file as UTF-8 without a
        /// byte-order mark.
        /// </summary>
        private static void SaveTicket(string path, QuaviBex.Licensing.LicenseTicket ticket)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonConvert.SerializeObject(ticket, Formatting.Indented);
            File.WriteAllText(path, json, new UTF8Encoding(false));
        }

        /// <summary>
        /// Builds a new settings object, so only these five values are written to the file.
        /// </summary>
        private static void SaveLicensedSession(
            string path,
            LicenseClientSettings currentSettings,
            LicenseServiceResponse response)
        {
            var settings = new LicenseClientSettings
            {
                InstallationId = ResolveInstallationId(currentSettings),
                RefreshTokenProtected = ProtectRefreshToken(response.RefreshToken),
                RefreshTokenExpiresAtUtc = response.RefreshTokenExpiresAtUtc ?? string.Empty,
                BaseUrl = ResolveBaseUrl(currentSettings),
                DeviceName = ResolveDeviceName(currentSettings)
            };

            SaveClientSettings(path, settings);
        }

        private static string ResolveBaseUrl(LicenseClientSettings clientSettings)
        {
            if (!string.IsNullOrWhiteSpace(clientSettings?.BaseUrl))
            {
                return clientSettings.BaseUrl.Trim().TrimEnd('/');
            }

            return DefaultLicenseServiceBaseUrl;
        }

        /// <summary>
        /// The computed display name is used as a fallback. SaveLicensedSession then persists it,
        /// so later runs reuse that name.
        /// </summary>
        private static string ResolveDeviceName(LicenseClientSettings clientSettings)
        {
            if (!string.IsNullOrWhiteSpace(clientSettings?.DeviceName))
            {
                return clientSettings.DeviceName.Trim();
            }

            return QuaviBex.Licensing.DeviceFingerprintProvider.BuildDisplayName();
        }

        /// <summary>
        /// Throws when the value is missing; LoadOrCreateClientSettings makes sure it is set before
        /// any request.
        /// </summary>
        private static string ResolveInstallationId(LicenseClientSettings clientSettings)
        {
            if (!string.IsNullOrWhiteSpace(clientSettings?.InstallationId))
            {
                return clientSettings.InstallationId.Trim();
            }

            throw new InvalidOperationException("InstallationId is missing from local loader state.");
        }

        private static bool HasLicensedSessionState(LicenseClientSettings clientSettings)
        {
            return clientSettings != null
                   && !string.IsNullOrWhiteSpace(clientSettings.RefreshTokenProtected);
        }

        /// <summary>
        /// Returns null for bad base64, a decryption failure (wrong user or damaged data) or a
        /// token that decrypts to whitespace.
        /// </summary>
        private static string TryReadRefreshToken(LicenseClientSettings clientSettings)
        {
            if (clientSettings == null || string.IsNullOrWhiteSpace(clientSettings.RefreshTokenProtected))
            {
                return null;
            }

            try
            {
                var protectedBytes = Convert.FromBase64String(clientSettings.RefreshTokenProtected.Trim());
                var optionalEntropy = Encoding.UTF8.GetBytes(RefreshTokenProtectionPurpose);
                var unprotected = ProtectedData.Unprotect(
                    protectedBytes,
                    optionalEntropy,
                    DataProtectionScope.CurrentUser);
                var token = Encoding.UTF8.GetString(unprotected).Trim();
                return string.IsNullOrWhiteSpace(token) ? null : token;
            }
            catch (FormatException)
            {
                return null;
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// Inverse of TryReadRefreshToken: the trimmed UTF-8 text is protected for the current
        /// Windows user with the purpose entropy and then base64-encoded.
        /// </summary>
        private static string ProtectRefreshToken(string refreshToken)
        {
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                throw new InvalidOperationException("Refresh token is empty.");
            }

            var refreshTokenBytes = Encoding.UTF8.GetBytes(refreshToken.Trim());
            var optionalEntropy = Encoding.UTF8.GetBytes(RefreshTokenProtectionPurpose);
            var protectedBytes = ProtectedData.Protect(
                refreshTokenBytes,
                optionalEntropy,
                DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        /// <summary>
        /// Same write rules as SaveTicket: creates the folder and writes UTF-8 without a byte-order
        /// mark.
        /// </summary>
        private static void SaveClientSettings(string path, LicenseClientSettings settings)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
            File.WriteAllText(path, json, new UTF8Encoding(false));
        }

        private static string CreateInstallationId()
        {
            // Format "N" gives 32 hex digits with no dashes.
            return Guid.NewGuid().ToString("N");
        }

        private static string GetTrialExpiredMessage()
        {
            return TrialExpiredMessage;
        }

        /// <summary>
        /// Reports the version of the assembly that contains LoaderApp, or "0.0.0" if it has none.
        /// </summary>
        private static string GetLoaderVersion()
        {
            var version = typeof(LoaderApp).Assembly.GetName().Version;
            return version == null ? "0.0.0" : version.ToString();
        }

        /// <summary>
        /// Extra values from the service passed to Evaluate alongside the ticket. They are absent
        /// when the ticket comes only from disk.
        /// </summary>
        private sealed class LicenseRuntimeDetails
        {
            public int? ActiveDevices { get; set; }
            public DateTimeOffset? LicenseExpiresAtUtc { get; set; }
            public DateTimeOffset? LicenseGraceUntilUtc { get; set; }

            /// <summary>
            /// Dates that cannot be parsed become null here, whereas
            /// ValidateLicensedSessionResponse throws on an unparseable token expiry.
            /// </summary>
            public static LicenseRuntimeDetails FromResponse(LicenseServiceResponse response)
            {
                if (response == null)
                {
                    return null;
                }

                return new LicenseRuntimeDetails
                {
                    ActiveDevices = response.ActiveDevices,
                    LicenseExpiresAtUtc = ParseOptionalUtc(response.LicenseExpiresAtUtc),
                    LicenseGraceUntilUtc = ParseOptionalUtc(response.LicenseGraceUntilUtc)
                };
            }

            public static LicenseRuntimeDetails ForSingleDeviceTrial(QuaviBex.Licensing.LicenseTicket ticket)
            {
                if (ticket == null)
                {
                    return null;
                }

                return new LicenseRuntimeDetails
                {
                    ActiveDevices = 1,
                    LicenseExpiresAtUtc = ParseOptionalUtc(ticket.ExpiresAtUtc),
                    LicenseGraceUntilUtc = ParseOptionalUtc(ticket.GraceUntilUtc)
                };
            }

            /// <summary>
            /// Text without an offset is read as UTC, and a bad value gives null instead of
            /// throwing.
            /// </summary>
            private static DateTimeOffset? ParseOptionalUtc(string value)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return null;
                }

                DateTimeOffset parsed;
                return DateTimeOffset.TryParse(
                    value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out parsed)
                    ? parsed
                    : (DateTimeOffset?)null;
            }
        }

        /// <summary>
        /// Marks a definitive answer, from the service or from an unreadable local token, which
        /// BuildHost treats differently from other failures. StatusCode is never null.
        /// </summary>
        private sealed class LicenseServiceRejectedException : Exception
        {
            public LicenseServiceRejectedException(string statusCode, string message)
                : base(message)
            {
                StatusCode = statusCode ?? string.Empty;
            }

            public string StatusCode { get; }
        }
    }
}
