/*
 * Checks Controller's pairing and approval rules and SunshineHost's restore rule against processes
 * on 127.0.0.1. Pair and Approve are private static and are reached by reflection, so renaming
 * them or changing their parameters breaks these tests only when they run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace PrivateNetwork.Tests {
    public class ControllerTests {
        private const string Address = "127.0.0.1";

        /// <summary>
        /// Builds the private nested ManagedHost by reflection, setting only host_id and
        /// certificate_sha256. It passes the host with the launcher path, Address and the
        /// alice/secret login that sunshine.py was started with.
        /// </summary>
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
                // sunshine.py prints two lines; the id is the value after the first space of the
                // first line, and the certificate hash is the value after the first space of the
                // second.
                string id = lines[0].Split(' ')[1], certificate = lines[1].Split(' ')[1];
                // A fresh random GUID must be refused and must leave paired.txt unwritten in the
                // Moonlight copy. The reported id, even in upper case, must still pair and record
                // Address there.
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
        public void ApprovalThatIsNotJsonIsRefused() {
            // The pinned HTTPS port answers 200 with a page, using the portal stand-in's certificate.
            string pfx = Path.Combine(Stubs.TempFolder(), "pin.pfx");
            // Exports portal.crt and portal.key to a PFX with an empty password, so that
            // X509Certificate2 loads the certificate together with the private key that
            // AuthenticateAsServer needs.
            Process.Start("openssl", "pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -passout pass: -in \"" + Path.Combine(Stubs.Root, "portal.crt")
                + "\" -inkey \"" + Path.Combine(Stubs.Root, "portal.key") + "\" -out \"" + pfx + "\"").WaitForExit();
            var certificate = new X509Certificate2(pfx, "");
            var listener = new TcpListener(IPAddress.Parse(Address), 47990);
            listener.Start();
            Task.Run(() => {
                using (TcpClient client = listener.AcceptTcpClient())
                using (var tls = new SslStream(client.GetStream())) {
                    tls.AuthenticateAsServer(certificate);
                    var request = new StringBuilder();
                    var buffer = new byte[4096];
                    int read;
                    while (!request.ToString().Contains("}") && (read = tls.Read(buffer, 0, buffer.Length)) > 0) request.Append(Encoding.UTF8.GetString(buffer, 0, read));
                    byte[] page = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 13\r\nConnection: close\r\n\r\n<html></html>");
                    tls.Write(page, 0, page.Length);
                }
            });
            try {
                // Upper-case hex SHA-256 of the certificate's DER bytes, with BitConverter's
                // dashes removed, passed to Approve as the expected hash.
                string hash = BitConverter.ToString(SHA256.Create().ComputeHash(certificate.GetRawCertData())).Replace("-", "");
                Assert.False((bool)typeof(Controller).GetMethod("Approve", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { Address, hash, "alice", "secret", "1234" }));
            }
            finally {
                listener.Stop();
            }
        }

        [Fact]
        public void RestoreNeedsABackupForTheHostId() {
            string folder = Stubs.TempFolder();
            Guid id = Guid.NewGuid();
            File.WriteAllText(Path.Combine(folder, "sunshine-credentials-" + id.ToString("D") + ".json"), "{}");
            // The backup file is named with the GUID's D format, yet the braced upper-case B form
            // of the same GUID must match. Another GUID or a non-GUID string must not match.
            Assert.True(SunshineHost.CanRestore(folder, id.ToString("B").ToUpperInvariant()));
            Assert.False(SunshineHost.CanRestore(folder, Guid.NewGuid().ToString()));
            Assert.False(SunshineHost.CanRestore(folder, "not-a-guid"));
        }
    }
}
