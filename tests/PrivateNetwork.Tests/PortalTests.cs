/*
 * Runs portal.py once for the whole class through the Portal fixture and checks MeshCore's portal
 * calls against it. Sign-in yields a profile whose TOML starts a working node. A revoked token and
 * a wrong password are both refused with HttpRequestException. The built program's verify modes
 * connect and disconnect using a three-line credentials file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace PrivateNetwork.Tests {
    /// <summary>
    /// The portal stand-in on a free port; its certificate is trusted by the README's setup.
    /// </summary>
    public sealed class Portal : IDisposable {
        /// <summary>
        /// The free loopback port is read back out of Origin and passed to portal.py as --port.
        /// </summary>
        internal readonly string Origin = "https://localhost:" + Stubs.FreePort();
        private readonly Process process;

        public Portal() {
            string[] lines;
            // Returns only after the one line the script prints once it listens.
            process = Stubs.StartPython("portal.py", "--user alice:secret --port " + new Uri(Origin).Port, out lines, 1);
        }

        public void Dispose() {
            process.Kill();
        }
    }

    public class PortalTests : IClassFixture<Portal> {
        private readonly Portal portal;

        public PortalTests(Portal portal) {
            this.portal = portal;
        }

        [Fact]
        public async Task SignedInProfileConnectsUntilTheTokenIsRevoked() {
            MeshCore mesh = Stubs.Mesh();
            // SignIn trims the trailing slash, so portal_url equals Origin exactly.
            MeshCore.Profile profile = await mesh.SignIn(portal.Origin + "/", "alice", "secret");
            Assert.Equal(portal.Origin, profile.portal_url);
            try {
                mesh.Connect(profile);
                Assert.NotEmpty(MeshCoreTests.LocalName(mesh));
                Assert.Contains("\"hosts\": []", await mesh.ManagedHosts(profile));
                await mesh.Revoke(profile);
                await Assert.ThrowsAsync<HttpRequestException>(() => mesh.ManagedHosts(profile));
            }
            finally {
                mesh.Disconnect();
            }
        }

        [Fact]
        public async Task WrongPasswordIsRefused() {
            await Assert.ThrowsAsync<HttpRequestException>(() => new MeshCore(true).SignIn(portal.Origin, "alice", "wrong"));
        }

        [Fact]
        public void VerifyModesConnectAndDisconnect() {
            string package = Stubs.TempFolder();
            string credentials = Path.Combine(package, "credentials.txt");
            File.WriteAllLines(credentials, new[] { portal.Origin, "alice", "secret" });
            try {
                Assert.Equal(0, Stubs.RunProgram(package, "--test --verify-connect \"" + credentials + "\""));
                // A new test-mode MeshCore reads the same pid file the program wrote, so it sees
                // the node the program left running.
                Assert.True(new MeshCore(true).Connected);
                Assert.Equal(0, Stubs.RunProgram(package, "--test --verify-disconnect"));
                Assert.False(new MeshCore(true).Connected);
            }
            finally {
                new MeshCore(true).Disconnect();
            }
        }
    }
}
