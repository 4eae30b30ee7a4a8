using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The tests share MeshCore's test folders and the stand-in nodes' default RPC port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrivateNetwork.Tests {
    /// <summary>
    /// Finds stubs/ and starts the stand-ins and the built program the way their users do.
    /// </summary>
    internal static class Stubs {
        internal static readonly string Root = FindRoot();

        private static string FindRoot() {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
            return Path.Combine(folder, "stubs");
        }

        /// <summary>
        /// MeshCore as Program creates it, with stubs/ as the package root.
        /// </summary>
        internal static MeshCore Mesh() {
            var mesh = new MeshCore(true);
            mesh.InstallBinaries(Root);
            mesh.UpgradeManagedRuntime();
            return mesh;
        }

        internal static string TempFolder() {
            string folder = Path.Combine(Path.GetTempPath(), "private-network-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A copy of stubs/FOLDER in a new temp folder, so that what a stand-in records stays there.
        /// </summary>
        internal static string CopyFolder(string name, string into) {
            string target = Path.Combine(into, name);
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(Path.Combine(Root, name))) File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            return target;
        }

        internal static int FreePort() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts a Python stand-in and waits for the lines it prints once it listens.
        /// </summary>
        internal static Process StartPython(string script, string arguments, out string[] lines, int count) {
            var process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root, script) + "\" " + arguments) {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            lines = new string[count];
            for (int line = 0; line < count; line++) lines[line] = process.StandardOutput.ReadLine();
            return process;
        }

        /// <summary>
        /// Runs the built program with mono from a folder that holds it and EasyTier, as a package does.
        /// </summary>
        internal static int RunProgram(string package, string arguments) {
            File.Copy(typeof(MeshCore).Assembly.Location, Path.Combine(package, "Private-Network.exe"), true);
            if (!Directory.Exists(Path.Combine(package, "EasyTier"))) CopyFolder("EasyTier", package);
            using (var program = Process.Start(new ProcessStartInfo("mono", "Private-Network.exe " + arguments) {
                UseShellExecute = false,
                WorkingDirectory = package
            })) {
                program.WaitForExit();
                return program.ExitCode;
            }
        }
    }
}
