/*
 * Runs BrowserActivationClient against a real LicenseServer on a free loopback port, and the
 * server refuses the activation. The call must throw InvalidOperationException and report only the
 * first status step. It must also write no ticket file and leave the context's license object in
 * place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using QuaviBex.Abstractions;
using QuaviBex.Licensing;
using QuaviBex.Tests.TestSupport;
using UserCabinet;
using Xunit;

namespace QuaviBex.Tests.UserCabinet
{
    public class BrowserActivationTests
    {
        [Fact]
        public async Task ActivateAsync_RefusingServer_EndsInRefusal_NoTicket_LicenseUnchanged()
        {
            var port = FreeLoopbackPort();
            var server = LicenseServer.Program.Start(port);
            var context = new TestPluginContext("user-cabinet");
            var license = LicenseContextSnapshot.CreateFailure(LicenseState.Missing, "ticket-missing", "Билет лицензии не найден.");
            // The snapshot is kept in a local so Assert.Same can later prove the very same object
            // is still set.
            context.License = license;
            var licensesDir = Path.Combine(context.RootDir, "Licenses");
            Directory.CreateDirectory(licensesDir);
            File.WriteAllText(Path.Combine(licensesDir, "license_client.json"), "{ \"baseUrl\": \"http://127.0.0.1:" + port + "/\" }");
            var status = new List<string>();
            try
            {
                var ex = await Assert.ThrowsAsync<InvalidOperationException>(
                    () => new BrowserActivationClient().ActivateAsync(context, status.Add, CancellationToken.None));

                Assert.Contains("отклонил", ex.Message);
                Assert.Equal(new[] { "Создаю заявку активации..." }, status);
                Assert.False(File.Exists(Path.Combine(licensesDir, "license_ticket.json")));
                Assert.Same(license, context.License);
            }
            finally
            {
                // Stopping the server and deleting the root run even when an assertion fails.
                server.Stop();
                Directory.Delete(context.RootDir, true);
            }
        }

        private static int FreeLoopbackPort()
        {
            // Port 0 makes the OS choose a free port, read back before the probe is stopped.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
