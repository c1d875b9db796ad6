/*
 * Checks the path from ticket to plugin access. LicenseValidation.Evaluate turns a ticket, device
 * id, Revit year and clock into a snapshot with a LicenseState. A LoaderHost wraps that snapshot,
 * and QuaviBexRuntime answers access questions from the context registered for a calling assembly.
 * Contexts are kept per assembly and every test here uses the test assembly itself, so a test that
 * registers one clears it again. Signature checks and the loader's own host building with no
 * ticket and no reachable server are covered too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using QuaviBex.Abstractions;
using QuaviBex.Licensing;
using Xunit;

namespace QuaviBex.Tests.Loader
{
    public class LicensingTests
    {
        /// <summary>
        /// Fixed clock read against the ticket dates: 2026-06-01 is before ExpiresAtUtc, so the
        /// ticket is Valid; 2027-01-10 lies between expiry and GraceUntilUtc, and 2027-02-01 is
        /// past both.
        /// </summary>
        private static readonly DateTimeOffset Now = new DateTimeOffset(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// Built anew on each call because tests change it (IsTrial, Signature); it carries no
        /// signature, binds dev-1 and Revit 2025, grants only "results" and allows two devices.
        /// </summary>
        private static LicenseTicket Ticket() => new LicenseTicket
        {
            DeviceId = "dev-1",
            RevitYears = new List<int> { 2025 },
            Plugins = new List<string> { "results" },
            MaxDevices = 2,
            ExpiresAtUtc = "2026-12-31T00:00:00Z",
            GraceUntilUtc = "2027-01-15T00:00:00Z"
        };

        [Fact]
        public void TryRequirePluginAccess_FollowsTheRegisteredLoaderHost()
        {
            var assembly = typeof(LicensingTests).Assembly;
            // Clearing first keeps the refusal below independent of any context an earlier test
            // left on this assembly; with no context the call returns false and still gives a
            // non-empty reason.
            QuaviBexRuntime.ClearContext(assembly);
            Assert.False(QuaviBexRuntime.TryRequirePluginAccess(assembly, "results", out _, out var noContext));
            Assert.False(string.IsNullOrEmpty(noContext));

            var licensed = new QuaviBex.LoaderHost("root", 2025, "stable", LicenseValidation.Evaluate(Ticket(), "dev-1", 2025, Now));
            QuaviBexRuntime.RegisterContext(assembly, new QuaviBex.PluginRuntimeContext("results", "dir", licensed));
            Assert.True(QuaviBexRuntime.TryRequirePluginAccess(assembly, "results", out var context, out _));
            Assert.Equal("results", context.PluginId);
            // A context for "results" does not open a different plugin id, and the reason text
            // names the id that was asked for.
            Assert.False(QuaviBexRuntime.TryRequirePluginAccess(assembly, "intersection", out _, out var otherId));
            Assert.Contains("intersection", otherId);

            // Under a failure snapshot with state Missing the "user-cabinet" plugin is still let
            // through, while "results" is refused.
            var unlicensed = new QuaviBex.LoaderHost("root", 2025, "stable",
                LicenseContextSnapshot.CreateFailure(LicenseState.Missing, "ticket-missing", "нет билета"));
            QuaviBexRuntime.RegisterContext(assembly, new QuaviBex.PluginRuntimeContext("user-cabinet", "dir", unlicensed));
            Assert.True(QuaviBexRuntime.TryRequirePluginAccess(assembly, "user-cabinet", out _, out _));
            Assert.False(QuaviBexRuntime.TryRequirePluginAccess(assembly, "results", out _, out _));
            QuaviBexRuntime.ClearContext(assembly);
        }

        [Fact]
        public void Evaluate_AppliesDeviceYearDevicesExpiryGraceAndPluginRules()
        {
            var valid = LicenseValidation.Evaluate(Ticket(), "dev-1", 2025, Now);
            Assert.Equal(LicenseState.Valid, valid.State);
            Assert.True(valid.HasPluginAccess("results"));
            Assert.False(valid.HasPluginAccess("intersection"));

            Assert.Equal(LicenseState.DeviceMismatch, LicenseValidation.Evaluate(Ticket(), "dev-2", 2025, Now).State);
            Assert.Equal(LicenseState.RevitYearMismatch, LicenseValidation.Evaluate(Ticket(), "dev-1", 2026, Now).State);
            // activeDevices 3 exceeds MaxDevices 2; device and year match here, so only the limit
            // decides.
            Assert.Equal(LicenseState.DeviceLimitExceeded, LicenseValidation.Evaluate(Ticket(), "dev-1", 2025, Now, activeDevices: 3).State);

            // Inside the grace window the state changes but access to the ticket's plugins is
            // kept.
            var inGrace = LicenseValidation.Evaluate(Ticket(), "dev-1", 2025, new DateTimeOffset(2027, 1, 10, 0, 0, 0, TimeSpan.Zero));
            Assert.Equal(LicenseState.Grace, inGrace.State);
            Assert.True(inGrace.HasPluginAccess("results"));

            var expired = LicenseValidation.Evaluate(Ticket(), "dev-1", 2025, new DateTimeOffset(2027, 2, 1, 0, 0, 0, TimeSpan.Zero));
            Assert.Equal(LicenseState.Expired, expired.State);
            Assert.False(expired.HasPluginAccess("results"));

            // Same date as the expired case, but a trial ticket reports TrialExpired instead of
            // Expired.
            var trial = Ticket();
            trial.IsTrial = true;
            Assert.Equal(LicenseState.TrialExpired, LicenseValidation.Evaluate(trial, "dev-1", 2025, new DateTimeOffset(2027, 2, 1, 0, 0, 0, TimeSpan.Zero)).State);

            // Срок от сервера важнее срока в билете.
            Assert.Equal(LicenseState.Expired, LicenseValidation.Evaluate(Ticket(), "dev-1", 2025, Now,
                licenseExpiresAtUtc: Now.AddDays(-30), licenseGraceUntilUtc: Now.AddDays(-1)).State);
        }

        [Fact]
        public void VerifySignature_RejectsUnsignedAndForeignSignedTickets()
        {
            var ticket = Ticket();
            Assert.ThrowsAny<CryptographicException>(() => LicenseValidation.VerifySignatureOrThrow(ticket));

            // A fresh P-256 key signing unrelated bytes gives a Base64 signature that does not
            // belong to this ticket, so verification must fail on content, not only on a missing
            // field.
            using (var foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                ticket.Signature = Convert.ToBase64String(foreignKey.SignData(new byte[] { 1, 2, 3 }, HashAlgorithmName.SHA256));
                Assert.ThrowsAny<CryptographicException>(() => LicenseValidation.VerifySignatureOrThrow(ticket));
            }
        }

        [Fact]
        public void BuildHost_WithoutTicketAndUnreachableServer_GivesMissing()
        {
            var root = TestSupport.RepoPaths.NewTempDir();
            var startup = new QuaviBex.LoaderStartupContext(root, 2025, "stable");
            Directory.CreateDirectory(startup.LicensesDir);
            // The client config points at a loopback port with no listener, so any request
            // BuildHost sends to the server fails.
            File.WriteAllText(startup.LicenseClientPath, "{\"baseUrl\":\"http://127.0.0.1:" + FreePort() + "\"}");

            var host = QuaviBex.LoaderLicenseRuntime.BuildHost(startup);

            // With no ticket on disk and none fetched, the host is Missing, keeps "user-cabinet"
            // open and writes no ticket file.
            Assert.Equal(LicenseState.Missing, host.License.State);
            Assert.False(host.HasPluginAccess("results"));
            Assert.True(host.HasPluginAccess("user-cabinet"));
            Assert.False(File.Exists(startup.LicenseTicketPath));
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free port; the listener is stopped so the number can
        /// be used as an address nothing answers on.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
