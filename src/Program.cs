/*
 * Installs the running executable into MeshCore's install folder and relaunches it from there, or,
 * when it already runs from that folder or as a controller, upgrades the runtime and opens the
 * network window. Binaries are always installed first. The --verify- modes each run one MeshCore
 * operation and return 0. Any exception returns 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace PrivateNetwork {
    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            // Set before any MeshCore call, so sign-in and binding requests use TLS 1.2.
            ServicePointSetup();
            var mesh = new MeshCore(args.Contains("--test"));
            string packageRoot = AppDomain.CurrentDomain.BaseDirectory;
            // An executable whose name ends in -Controller never self-installs.
            bool controller = Path.GetFileNameWithoutExtension(Application.ExecutablePath)
                .EndsWith("-Controller", StringComparison.OrdinalIgnoreCase);
            try {
                mesh.InstallBinaries(packageRoot);
                if (args.Contains("--verify-connect") && args.Length >= 2) {
                    // The last argument names a file that must hold exactly three lines: origin,
                    // username and password.
                    var credentials = File.ReadAllLines(args[args.Length - 1]);
                    if (credentials.Length != 3) throw new InvalidOperationException("Expected HTTPS origin, username and password.");
                    var profile = mesh.SignIn(credentials[0], credentials[1], credentials[2]).GetAwaiter().GetResult();
                    mesh.Connect(profile);
                    if (args.Contains("--verify-bind")) {
                        // Binding reuses the password from the third line.
                        mesh.BindSunshine(profile, credentials[2]).GetAwaiter().GetResult();
                    }
                    return 0;
                }
                if (args.Contains("--verify-upgrade")) { mesh.UpgradeManagedRuntime(); return 0; }
                if (args.Contains("--verify-disconnect")) { mesh.Disconnect(); return 0; }
                if (args.Contains("--verify-restore")) {
                    mesh.RestoreSunshine(mesh.ReadProfile()).GetAwaiter().GetResult();
                    return 0;
                }
                string installed = controller ? null : InstallApp(mesh, packageRoot);
                if (installed != null) {
                    // Passes --test on to the installed copy, then exits with 0.
                    Process.Start(new ProcessStartInfo(installed, mesh.Test ? "--test" : "") {
                        UseShellExecute = true,
                    });
                    return 0;
                }
                mesh.UpgradeManagedRuntime();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new NetworkWindow(mesh, controller));
                return 0;
            } catch (Exception ex) {
                // Any --verify- argument sends the error to verification-error.txt beside the
                // package, even if no mode ran.
                if (args.Any(arg => arg.StartsWith("--verify-", StringComparison.Ordinal))) {
                    File.WriteAllText(Path.Combine(packageRoot, "verification-error.txt"), ex.ToString());
                } else {
                    MessageBox.Show(ex.Message, "私人组网", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return 1;
            }
        }

        private static void ServicePointSetup() {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        private static string InstallApp(MeshCore mesh, string source) {
            string self = Application.ExecutablePath;
            string exePath = Path.Combine(mesh.InstallPath, "Private-Network.exe");
            // A null result tells Main to go on to the window.
            if (string.Equals(self, exePath, StringComparison.OrdinalIgnoreCase)) return null;
            string next = exePath + ".next";
            File.Copy(self, next, true);
            // Attempts 0 through 20 give 21 tries with 250 ms sleeps, about 5 seconds, before the
            // IOException is rethrown.
            for (int attempt = 0; ; attempt++) {
                try {
                    // File.Replace needs an existing target, so a first install uses Move.
                    if (File.Exists(exePath)) File.Replace(next, exePath, null);
                    else File.Move(next, exePath);
                    break;
                } catch (IOException) {
                    if (attempt == 20) throw;
                    Thread.Sleep(250);
                }
            }
            string package = Path.Combine(source, "version.txt");
            if (File.Exists(package)) File.Copy(package, Path.Combine(mesh.InstallPath, "version.txt"), true);
            return exePath;
        }
    }
}
