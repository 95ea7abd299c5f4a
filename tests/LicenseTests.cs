/*
 * Xunit tests for LicenseClient and Https, using a KeyStore file and the error.log under
 * Paths.DataDir. They check that a malformed key fails before any request, that network failures
 * are classified and logged, and that recent-key timers are sorted and forgotten as pairs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using RenlaNix;
using Xunit;

namespace RenlaNix.Tests
{
    public class LicenseTests : IDisposable
    {
        private readonly Sandbox box = new Sandbox();
        private readonly KeyStore store = new KeyStore("settings.txt");
        private string ErrorLog { get { return Path.Combine(Paths.DataDir, "error.log"); } }

        public void Dispose() { box.Dispose(); }

        [Fact]
        public void Verify_RefusesMalformedKeyBeforeAnyNetworkCall()
        {
            // 31 hex digits once the dashes and the X are dropped.
            var ex = Assert.Throws<LicenseException>(() => LicenseClient.Verify("0123-4567-89ab-cdef-0123-4567-89ab-cdeX", store));
            // Network false and no error log show the key was refused by its format alone.
            Assert.False(ex.Network);
            Assert.Contains("Keys are 32 characters", ex.Message);
            Assert.False(File.Exists(ErrorLog));
        }

        [Fact]
        public void Verify_WellFormedKeyWithoutItsServer_EndsInTheDnsMessageAndLogsIt()
        {
            // A well-formed key reaches the network step. The test depends on the verify host
            // failing DNS lookup where it runs, and expects the failure to be logged and nothing
            // to be cached.
            var ex = Assert.Throws<LicenseException>(() => LicenseClient.Verify("0123-4567-89ab-cdef-0123-4567-89ab-cdef", store));
            Assert.True(ex.Network);
            Assert.EndsWith("(Dns)", ex.Message);
            Assert.Contains("Key check failed (Dns)", File.ReadAllText(ErrorLog));
            Assert.Null(LicenseClient.Cached(store));
        }

        [Fact]
        public void HttpsPost_ToAClosedLoopbackPort_FailsAsConnect()
        {
            // Port 0 lets the system choose a free port. Stopping the listener leaves that port
            // closed, so the connection attempt is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            int status;
            var ex = Assert.Throws<NetException>(() => Https.Post("https://localhost:" + port + "/verify", "application/json", new byte[0], "test", out status));
            Assert.Equal(NetFailure.Connect, ex.Kind);
        }

        [Fact]
        public void RecentKeys_NewestExpiryFirst_UnreadableDateFirst_AndForgetTimerRemovesBoth()
        {
            // Expiry dates are stored under "timer:" plus the key in round-trip UTC text. The
            // software name is stored under "keysw:" plus the same key.
            store.Set("timer:OLD", "2030-01-01T00:00:00.0000000Z");
            store.Set("timer:NEW", "2031-06-01T00:00:00.0000000Z");
            store.Set("timer:BAD", "not a date");
            store.Set("keysw:NEW", "some game");

            var recent = LicenseClient.RecentKeys(store);
            // An unreadable date sorts first, then the newest expiry, so NEW (2031) comes before
            // OLD (2030).
            Assert.Equal(new[] { "BAD", "NEW", "OLD" }, recent.Select(k => k.Key).ToArray());
            Assert.Equal("some game", recent[1].Software);
            // The stored "Z" text comes back as a UTC DateTime, and the entry carries its software
            // name from "keysw:NEW".
            Assert.Equal(new DateTime(2031, 6, 1, 0, 0, 0, DateTimeKind.Utc), recent[1].ExpiresAtUtc);

            // Forgetting a key removes both its timer and software entries, and the other keys
            // stay in order.
            LicenseClient.ForgetTimer(store, "NEW");
            Assert.False(store.Has("timer:NEW"));
            Assert.False(store.Has("keysw:NEW"));
            Assert.Equal(new[] { "BAD", "OLD" }, LicenseClient.RecentKeys(store).Select(k => k.Key).ToArray());
        }
    }
}
