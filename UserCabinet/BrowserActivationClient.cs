/*
 * Runs browser-based licence activation. It loads or creates the local client settings with an
 * installation id, asks the licensing service to start an activation, opens the returned link in
 * the default browser, and then polls until the service reports success, failure or expiry. On
 * success the ticket's signature is checked before the ticket and a DPAPI-protected refresh token
 * are written under the host's Licenses folder. All HTTP calls go through PostJsonAsync, which
 * turns non-success responses into exceptions carrying the server's error text when present.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuaviBex.Abstractions;
using QuaviBex.Licensing;
using Newtonsoft.Json;

namespace UserCabinet
{
    /// <summary>
    /// Returned to the caller after a successful activation, with the licence dates already parsed
    /// from the service's strings into UTC values.
    /// </summary>
    internal sealed class BrowserActivationResult
    {
        public LicenseTicket Ticket { get; set; }
        public string DeviceId { get; set; }
        public int? ActiveDevices { get; set; }
        public DateTimeOffset? LicenseExpiresAtUtc { get; set; }
        public DateTimeOffset? LicenseGraceUntilUtc { get; set; }
    }

    internal sealed class BrowserActivationClient
    {
        private const string DeviceSalt = "QuaviBex.Loader.Device.v1";
        private const string DefaultLicenseServiceBaseUrl = "https://licensing.example";
        /// <summary>
        /// Passed as entropy to ProtectedData, so reading the stored token back needs these same
        /// bytes as well as the same Windows user.
        /// </summary>
        private const string RefreshTokenProtectionPurpose = "QuaviBex.Loader.RefreshToken.v1";

        public async Task<BrowserActivationResult> ActivateAsync(
            IPluginRuntimeContext context,
            Action<string> reportStatus,
            CancellationToken cancellationToken)
        {
            var host = context?.Host;
            if (host == null)
                throw new InvalidOperationException("Runtime-контекст QuaviBex недоступен.");

            // Both files live in one folder, and the settings file is rewritten twice: once when a
            // new installation id is created and again after success.
            var licensesDir = Path.Combine(host.RootDir, "Licenses");
            var clientPath = Path.Combine(licensesDir, "license_client.json");
            var ticketPath = Path.Combine(licensesDir, "license_ticket.json");
            // Settings are loaded first because the start request needs the installation id, which
            // this call creates and saves if it is missing.
            var clientSettings = LoadOrCreateClientSettings(clientPath);
            var deviceId = DeviceFingerprintProvider.BuildDeviceId(DeviceSalt);
            var baseUrl = ResolveBaseUrl(clientSettings);

            reportStatus("Создаю заявку активации...");
            var start = await StartActivationAsync(baseUrl, context, clientSettings, deviceId, cancellationToken);

            reportStatus("Открываю браузер для входа в личный кабинет...");
            OpenBrowser(start.ActivationUrl);

            reportStatus("Ожидаю подтверждение в браузере...");
            var ticketResult = await WaitForActivationAsync(baseUrl, start, cancellationToken);
            // Verification comes before SaveTicket, so a ticket that fails the signature check
            // never replaces the ticket file on disk.
            LicenseValidation.VerifySignatureOrThrow(ticketResult.Ticket);
            SaveTicket(ticketPath, ticketResult.Ticket);
            // The ticket is already on disk at this point, so if the refresh token is missing and
            // this throws, the new ticket stays saved but the settings file is not updated.
            SaveLicensedSession(clientPath, clientSettings, ticketResult);

            return new BrowserActivationResult
            {
                Ticket = ticketResult.Ticket,
                DeviceId = deviceId,
                ActiveDevices = ticketResult.ActiveDevices,
                LicenseExpiresAtUtc = ParseOptionalUtc(ticketResult.LicenseExpiresAtUtc),
                LicenseGraceUntilUtc = ParseOptionalUtc(ticketResult.LicenseGraceUntilUtc)
            };
        }

        private static async Task<BrowserActivationStartResponse> StartActivationAsync(
            string baseUrl,
            IPluginRuntimeContext context,
            LicenseClientSettings settings,
            string deviceId,
            CancellationToken cancellationToken)
        {
            var request = new BrowserActivationStartRequest
            {
                DeviceId = deviceId,
                InstallationId = ResolveInstallationId(settings),
                DeviceName = ResolveDeviceName(settings),
                RevitYear = context.Host.RevitYear,
                Channel = context.Host.Channel,
                LoaderVersion = GetPluginVersion()
            };

            var start = await PostJsonAsync<BrowserActivationStartResponse>(
                baseUrl + "/api/license/browser/start",
                request,
                cancellationToken);

            // A null body, an empty activation id, or a missing link or poll token are all
            // rejected here, before any browser is opened.
            if (start == null || start.ActivationId == Guid.Empty ||
                string.IsNullOrWhiteSpace(start.ActivationUrl) ||
                string.IsNullOrWhiteSpace(start.PollToken))
            {
                throw new InvalidOperationException("Сервер не вернул ссылку активации.");
            }

            return start;
        }

        private static async Task<LicenseServiceResponse> WaitForActivationAsync(
            string baseUrl,
            BrowserActivationStartResponse start,
            CancellationToken cancellationToken)
        {
            // Falls back to ten minutes from now when the server sends no expiry or one that
            // cannot be parsed.
            var expiresAt = ParseOptionalUtc(start.ExpiresAtUtc) ?? DateTimeOffset.UtcNow.AddMinutes(10);
            // Floors the interval at two seconds, so a server value of 0 or a negative value gives
            // 2, while 5 stays 5.
            var pollInterval = Math.Max(start.PollIntervalSeconds, 2);

            // Allows 15 seconds past expiry, so if the link expires at 12:00:00, polls still start
            // until 12:00:15.
            while (DateTimeOffset.UtcNow <= expiresAt.AddSeconds(15))
            {
                // The wait comes before each poll, including the first one. Cancelling the token
                // throws OperationCanceledException here or during the post.
                await Task.Delay(TimeSpan.FromSeconds(pollInterval), cancellationToken);
                var pollRequest = new BrowserActivationPollRequest
                {
                    ActivationId = start.ActivationId,
                    PollToken = start.PollToken
                };

                var response = await PostJsonAsync<LicenseServiceResponse>(
                    baseUrl + "/api/license/browser/poll",
                    pollRequest,
                    cancellationToken);

                // A null response gives an empty status, which matches neither branch and ends in
                // the generic failure message.
                var status = response?.Status ?? string.Empty;
                if (string.Equals(status, "pending", StringComparison.OrdinalIgnoreCase))
                    continue;

                // A "succeeded" status without a ticket counts as a failure, not as a reason to
                // keep polling.
                if (string.Equals(status, "succeeded", StringComparison.OrdinalIgnoreCase) && response.Ticket != null)
                    return response;

                throw new InvalidOperationException(string.IsNullOrWhiteSpace(response?.Error)
                    ? "Активация не выполнена."
                    : response.Error);
            }

            throw new TimeoutException("Ссылка активации устарела. Запустите вход через браузер ещё раз.");
        }

        private static async Task<T> PostJsonAsync<T>(
            string url,
            object request,
            CancellationToken cancellationToken)
        {
            var json = JsonConvert.SerializeObject(request);
            // A new client with a 15-second timeout is created and disposed for each request.
            using (var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            using (var response = await httpClient.PostAsync(url, content, cancellationToken))
            {
                // The body is read before the status check so that an error response can supply
                // its own message.
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    LicenseServiceResponse error = null;
                    if (!string.IsNullOrWhiteSpace(body))
                        error = JsonConvert.DeserializeObject<LicenseServiceResponse>(body);
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(error?.Error)
                        ? "Сервер отклонил запрос активации."
                        : error.Error);
                }

                // An empty success body yields default(T), which is null for these classes, and
                // the callers treat null as a failure.
                return string.IsNullOrWhiteSpace(body) ? default(T) : JsonConvert.DeserializeObject<T>(body);
            }
        }

        /// <summary>
        /// Unreadable JSON is treated like a missing file and replaced with fresh settings, but I/O
        /// errors still propagate. A newly generated id is saved at once so that later runs reuse
        /// it.
        /// </summary>
        private static LicenseClientSettings LoadOrCreateClientSettings(string path)
        {
            LicenseClientSettings settings = null;
            if (File.Exists(path))
            {
                try
                {
                    settings = JsonConvert.DeserializeObject<LicenseClientSettings>(File.ReadAllText(path, Encoding.UTF8));
                }
                catch (JsonException)
                {
                    settings = null;
                }
            }

            settings = settings ?? new LicenseClientSettings();
            if (string.IsNullOrWhiteSpace(settings.InstallationId))
            {
                // The "N" format gives 32 hex digits without hyphens.
                settings.InstallationId = Guid.NewGuid().ToString("N");
                SaveClientSettings(path, settings);
            }

            return settings;
        }

        private static void SaveTicket(string path, LicenseTicket ticket)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(path, JsonConvert.SerializeObject(ticket, Formatting.Indented), new UTF8Encoding(false));
        }

        /// <summary>
        /// Builds a new settings object instead of editing the loaded one. The installation id,
        /// base URL and device name are carried over (falling back to their defaults), the
        /// refresh-token fields are replaced, and a missing expiry is stored as an empty string.
        /// </summary>
        private static void SaveLicensedSession(
            string path,
            LicenseClientSettings currentSettings,
            LicenseServiceResponse response)
        {
            var session = new LicenseClientSettings
            {
                InstallationId = ResolveInstallationId(currentSettings),
                RefreshTokenProtected = ProtectRefreshToken(response.RefreshToken),
                RefreshTokenExpiresAtUtc = response.RefreshTokenExpiresAtUtc ?? string.Empty,
                BaseUrl = ResolveBaseUrl(currentSettings),
                DeviceName = ResolveDeviceName(currentSettings)
            };

            SaveClientSettings(path, session);
        }

        private static void SaveClientSettings(string path, LicenseClientSettings settings)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllText(path, JsonConvert.SerializeObject(settings, Formatting.Indented), new UTF8Encoding(false));
        }

        private static string ProtectRefreshToken(string refreshToken)
        {
            if (string.IsNullOrWhiteSpace(refreshToken))
                throw new InvalidOperationException("Сервер не вернул refresh token.");

            // The token is trimmed before encryption. CurrentUser scope means only the same
            // Windows user can decrypt it, and Base64 lets the bytes be stored as a JSON string.
            var raw = Encoding.UTF8.GetBytes(refreshToken.Trim());
            var protectedBytes = ProtectedData.Protect(
                raw,
                Encoding.UTF8.GetBytes(RefreshTokenProtectionPurpose),
                DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        private static void OpenBrowser(string url)
        {
            // Shell execute is what lets a URL open in the default browser instead of being
            // started as an executable path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Returns null for blank or unparsable input. AssumeUniversal reads a value without an
        /// offset as UTC, and AdjustToUniversal shifts a value with "+03:00" to the same instant at
        /// offset zero.
        /// </summary>
        private static DateTimeOffset? ParseOptionalUtc(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            DateTimeOffset parsed;
            return DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out parsed)
                    ? parsed
                    : (DateTimeOffset?)null;
        }

        private static string ResolveBaseUrl(LicenseClientSettings settings)
        {
            return !string.IsNullOrWhiteSpace(settings?.BaseUrl)
                ? settings.BaseUrl.Trim().TrimEnd('/')
                : DefaultLicenseServiceBaseUrl;
        }

        private static string ResolveDeviceName(LicenseClientSettings settings)
        {
            // A configured name wins over the name built from the device fingerprint.
            return !string.IsNullOrWhiteSpace(settings?.DeviceName)
                ? settings.DeviceName.Trim()
                : DeviceFingerprintProvider.BuildDisplayName();
        }

        private static string ResolveInstallationId(LicenseClientSettings settings)
        {
            if (!string.IsNullOrWhiteSpace(settings?.InstallationId))
                return settings.InstallationId.Trim();

            // LoadOrCreateClientSettings always sets an id, so this throw is reached only if the
            // settings object passed in has none.
            throw new InvalidOperationException("InstallationId не найден в локальном состоянии Loader.");
        }

        private static string GetPluginVersion()
        {
            var version = typeof(BrowserActivationClient).Assembly.GetName().Version;
            // Prefixes the assembly version, or "0.0.0" when the assembly has no version, and
            // sends it as the loaderVersion field.
            return version != null ? "UserCabinet/" + version : "UserCabinet/0.0.0";
        }

        /// <summary>
        /// Also serves as the full shape of license_client.json. Since the file is rewritten from
        /// this class, any JSON keys not mapped here are lost on save.
        /// </summary>
        private sealed class LicenseClientSettings
        {
            [JsonProperty("installationId")]
            public string InstallationId { get; set; }
            [JsonProperty("refreshTokenProtected")]
            public string RefreshTokenProtected { get; set; }
            [JsonProperty("refreshTokenExpiresAtUtc")]
            public string RefreshTokenExpiresAtUtc { get; set; }
            [JsonProperty("baseUrl")]
            public string BaseUrl { get; set; }
            [JsonProperty("deviceName")]
            public string DeviceName { get; set; }
        }

        private sealed class BrowserActivationStartRequest
        {
            [JsonProperty("deviceId")]
            public string DeviceId { get; set; }
            [JsonProperty("installationId")]
            public string InstallationId { get; set; }
            [JsonProperty("deviceName")]
            public string DeviceName { get; set; }
            [JsonProperty("revitYear")]
            public int RevitYear { get; set; }
            [JsonProperty("channel")]
            public string Channel { get; set; }
            [JsonProperty("loaderVersion")]
            public string LoaderVersion { get; set; }
        }

        private sealed class BrowserActivationStartResponse
        {
            [JsonProperty("activationId")]
            public Guid ActivationId { get; set; }
            [JsonProperty("activationUrl")]
            public string ActivationUrl { get; set; }
            [JsonProperty("pollToken")]
            public string PollToken { get; set; }
            [JsonProperty("expiresAtUtc")]
            public string ExpiresAtUtc { get; set; }
            [JsonProperty("pollIntervalSeconds")]
            public int PollIntervalSeconds { get; set; }
        }

        private sealed class BrowserActivationPollRequest
        {
            [JsonProperty("activationId")]
            public Guid ActivationId { get; set; }
            [JsonProperty("pollToken")]
            public string PollToken { get; set; }
        }

        /// <summary>
        /// Shared by poll results and by error bodies in PostJsonAsync, which reads only the Error
        /// field from it.
        /// </summary>
        private sealed class LicenseServiceResponse
        {
            [JsonProperty("status")]
            public string Status { get; set; }
            [JsonProperty("ticket")]
            public LicenseTicket Ticket { get; set; }
            [JsonProperty("refreshToken")]
            public string RefreshToken { get; set; }
            [JsonProperty("refreshTokenExpiresAtUtc")]
            public string RefreshTokenExpiresAtUtc { get; set; }
            [JsonProperty("activeDevices")]
            public int? ActiveDevices { get; set; }
            [JsonProperty("licenseExpiresAtUtc")]
            public string LicenseExpiresAtUtc { get; set; }
            [JsonProperty("licenseGraceUntilUtc")]
            public string LicenseGraceUntilUtc { get; set; }
            [JsonProperty("errorCode")]
            public string ErrorCode { get; set; }
            [JsonProperty("error")]
            public string Error { get; set; }
        }
    }
}
