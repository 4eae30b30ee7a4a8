/*
 * Drives MeshCore against the EasyTier programs installed from stubs/ into the test folder. A
 * manual TOML profile is connected twice, queried and disconnected. A TOML without a network makes
 * Connect fail with nothing left running. A changed binary is staged and then put in place by an
 * upgrade that keeps the node running. The last test runs the built program and checks that a
 * two-line credentials file is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace PrivateNetwork.Tests {
    public class MeshCoreTests {
        private const string Toml = "hostname = \"test-node\"\nrpc_portal = \"127.0.0.1:15901\"\n[network_identity]\nnetwork_name = \"test\"\n";

        /// <summary>
        /// Single throws unless exactly one peer has cost "Local", and this match is
        /// case-sensitive.
        /// </summary>
        internal static string LocalName(MeshCore mesh) {
            return new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(mesh.Peers())
                .Where(peer => (string)peer["cost"] == "Local").Select(peer => (string)peer["hostname"]).Single();
        }

        [Fact]
        public void ManualProfileConnectsAndDisconnects() {
            MeshCore mesh = Stubs.Mesh();
            var profile = new MeshCore.Profile { toml = Toml };
            MeshCore.Profile removed;
            try {
                mesh.Connect(profile);
                // A second connect must stop the first node, which would otherwise hold the RPC port.
                mesh.Connect(profile);
                Assert.True(mesh.Connected);
                Assert.Equal("test-node", LocalName(mesh));
                Assert.Contains("test-node", mesh.Routes());
            }
            finally {
                // Disconnect reads the profile before deleting profile.json, so removed still
                // holds the TOML.
                removed = mesh.Disconnect();
            }
            Assert.Equal(Toml, removed.toml);
            Assert.False(mesh.Connected);
            Assert.Null(mesh.ReadProfile());
        }

        [Fact]
        public void TomlWithoutNetworkFailsAndLeavesNothingRunning() {
            MeshCore mesh = Stubs.Mesh();
            try {
                // Start appends the core's stderr to its message, so that output is expected to
                // name network_name. Peers then fails because Cli throws on a non-zero exit.
                var error = Assert.Throws<InvalidOperationException>(() => mesh.Connect(new MeshCore.Profile { toml = "" }));
                Assert.Contains("network_name", error.Message);
                Assert.False(mesh.Connected);
                Assert.Throws<InvalidOperationException>(() => mesh.Peers());
            }
            finally {
                mesh.Disconnect();
            }
        }

        [Fact]
        public void ChangedBinaryIsStagedAndUpgradeRestartsTheCore() {
            string package = Stubs.TempFolder();
            string changed = Path.Combine(Stubs.CopyFolder("EasyTier", package), "easytier-cli.exe");
            MeshCore mesh = Stubs.Mesh();
            string installed = Path.Combine(mesh.InstallPath, "EasyTier", "easytier-cli.exe");
            // The package holds the same files Mesh already installed from stubs/, so nothing is
            // staged yet.
            mesh.InstallBinaries(package);
            Assert.False(File.Exists(installed + ".next"));
            File.AppendAllText(changed, "# changed\n");
            try {
                mesh.Connect(new MeshCore.Profile { toml = Toml });
                // With the core running, the changed easytier-cli.exe is staged as .next, and the
                // installed copy keeps its old bytes. UpgradeManagedRuntime then stops the core,
                // moves the staged file into place and starts the core again.
                mesh.InstallBinaries(package);
                Assert.True(File.Exists(installed + ".next"));
                Assert.NotEqual(File.ReadAllBytes(changed), File.ReadAllBytes(installed));
                mesh.UpgradeManagedRuntime();
                Assert.False(File.Exists(installed + ".next"));
                Assert.Equal(File.ReadAllBytes(changed), File.ReadAllBytes(installed));
                Assert.True(mesh.Connected);
            }
            finally {
                mesh.Disconnect();
            }
        }

        [Fact]
        public void VerifyConnectRefusesAFileWithoutThreeLines() {
            string package = Stubs.TempFolder();
            string credentials = Path.Combine(package, "credentials.txt");
            File.WriteAllLines(credentials, new[] { "https://localhost", "alice" });
            // Exit code 1 and the message written to verification-error.txt in the package folder
            // show that a file without its third line is refused.
            Assert.Equal(1, Stubs.RunProgram(package, "--test --verify-connect \"" + credentials + "\""));
            Assert.Contains("Expected HTTPS origin", File.ReadAllText(Path.Combine(package, "verification-error.txt")));
        }
    }
}
