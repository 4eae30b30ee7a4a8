using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace PrivateNetwork.Tests {
    public class ControllerTests {
        private const string Address = "127.0.0.1";

        private static bool Pair(string launcher, string hostId, string certificate) {
            Type type = typeof(Controller).GetNestedType("ManagedHost", BindingFlags.NonPublic);
            object host = Activator.CreateInstance(type);
            type.GetProperty("host_id").SetValue(host, hostId);
            type.GetProperty("certificate_sha256").SetValue(host, certificate);
            return (bool)typeof(Controller).GetMethod("Pair", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { launcher, Address, host, "alice", "secret" });
        }

        [Fact]
        public void PairingNeedsTheRegisteredHostId() {
            string moonlight = Stubs.CopyFolder("Moonlight", Stubs.TempFolder());
            string launcher = Path.Combine(moonlight, "Moonlight.exe");
            string[] lines;
            var sunshine = Stubs.StartPython("sunshine.py",
                "--address " + Address + " --name beta --username alice --password secret", out lines, 2);
            try {
                string id = lines[0].Split(' ')[1], certificate = lines[1].Split(' ')[1];
                Assert.False(Pair(launcher, Guid.NewGuid().ToString(), certificate));
                Assert.False(File.Exists(Path.Combine(moonlight, "paired.txt")));
                Assert.True(Pair(launcher, id.ToUpperInvariant(), certificate));
                Assert.Equal(Address, File.ReadAllText(Path.Combine(moonlight, "paired.txt")).Trim());
            }
            finally {
                sunshine.Kill();
            }
        }

        [Fact]
        public void RestoreNeedsABackupForTheHostId() {
            string folder = Stubs.TempFolder();
            Guid id = Guid.NewGuid();
            File.WriteAllText(Path.Combine(folder, "sunshine-credentials-" + id.ToString("D") + ".json"), "{}");
            Assert.True(SunshineHost.CanRestore(folder, id.ToString("B").ToUpperInvariant()));
            Assert.False(SunshineHost.CanRestore(folder, Guid.NewGuid().ToString()));
            Assert.False(SunshineHost.CanRestore(folder, "not-a-guid"));
        }
    }
}
