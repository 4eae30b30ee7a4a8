/*
 * Sends the user to the releases page in the default shell handler instead of downloading or
 * installing anything itself.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrivateNetwork {
    internal static class WindowsUpdate {
        /// <summary>
        /// Both arguments are unused; the returned task is already completed, so an awaiting caller
        /// resumes at once.
        /// </summary>
        internal static Task OpenReleasePage(Form window, MeshCore mesh) {
            Process.Start(new ProcessStartInfo("https://downloads.example/private-network-public/releases") { UseShellExecute = true });
            return Task.FromResult(0);
        }
    }
}
