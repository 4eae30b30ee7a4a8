/*
 * Lets the user pick another online computer on the mesh and opens the streaming client for it,
 * pairing the client automatically when it can. Open checks that the client executable exists and
 * the mesh is connected, then filters peers with IsRemotePeer and shows them in a modal list. If a
 * saved profile has a token and a password was given, it runs Pair on a worker thread for the one
 * registry host whose mesh name matches. Pair first confirms the server's identity, then starts
 * the client's pairing mode with a random PIN and polls Approve, which sends that PIN over a
 * certificate-pinned HTTPS call. If any step fails, the address is copied to the clipboard for
 * manual entry, and the client is launched either way.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;

namespace PrivateNetwork
{
    internal static class Controller
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        sealed class Peer { public string hostname { get; set; } public string ipv4 { get; set; } public string cost { get; set; } internal string Address { get { return (ipv4 ?? "").Split('/')[0]; } } public override string ToString() { return hostname + "  " + Address; } }
        /// <summary>
        /// certificate_sha256 is compared in Approve against the uppercase hex hash without dashes,
        /// ignoring case.
        /// </summary>
        sealed class ManagedHost { public string host_id { get; set; } public string mesh_name { get; set; } public string certificate_sha256 { get; set; } }
        sealed class Registry { public List<ManagedHost> hosts { get; set; } }

        internal static async Task Open(Form window, MeshCore mesh, string password)
        {
            string launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Moonlight", "Moonlight.exe");
            if (!File.Exists(launcher)) throw new FileNotFoundException("请解压完整的 Windows 控制端压缩包。");
            if (!mesh.Connected) throw new InvalidOperationException("请先登录组网服务器。");
            // The peer query runs on the thread pool so the window stays responsive.
            Peer[] peers = Json.Deserialize<List<Peer>>(await Task.Run(() => mesh.Peers())).Where(IsRemotePeer).ToArray();
            if (peers.Length == 0) throw new InvalidOperationException("组网中还没有发现在线电脑。");
            Peer selected;
            using (Form picker = new Form { Text = "选择被控电脑", Width = 420, Height = 300, StartPosition = FormStartPosition.CenterParent })
            using (ListBox list = new ListBox { Dock = DockStyle.Fill })
            using (Button open = new Button { Text = "打开", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK })
            {
                list.Items.AddRange(peers);
                // peers is non-empty at this point, so index 0 always exists and the OK button
                // always has a selection.
                list.SelectedIndex = 0;
                picker.Controls.Add(list); picker.Controls.Add(open); picker.AcceptButton = open;
                // Closing the picker any way other than the button returns without copying
                // anything or launching the client.
                if (picker.ShowDialog(window) != DialogResult.OK) return;
                selected = (Peer)list.SelectedItem;
            }
            MeshCore.Profile profile = mesh.ReadProfile();
            if (profile != null && !string.IsNullOrEmpty(profile.token) && !string.IsNullOrEmpty(password))
            {
                Registry registry = Json.Deserialize<Registry>(await mesh.ManagedHosts(profile));
                // Zero or several hosts with the same name skip automatic pairing and fall through
                // to the clipboard path.
                ManagedHost[] matches = registry.hosts.Where(host => host.mesh_name == selected.hostname).ToArray();
                // Pair blocks with sleeps and synchronous web calls, so it runs off the UI thread.
                if (matches.Length == 1 && await Task.Run(() => Pair(launcher, selected.Address, matches[0], profile.username, password))) { Start(launcher, ""); return; }
            }
            Clipboard.SetText(selected.Address);
            MessageBox.Show(window, "已复制组网地址 " + selected.Address + "。在 Moonlight 点添加电脑并粘贴。", "连接电脑");
            Start(launcher, "");
        }
        /// <summary>
        /// Skips the entry whose cost is "Local" (any case) and any peer whose address is not IPv4.
        /// </summary>
        static bool IsRemotePeer(Peer peer) { IPAddress address; return !String.Equals(peer.cost, "Local", StringComparison.OrdinalIgnoreCase) && IPAddress.TryParse(peer.Address, out address) && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork; }
        static bool Pair(string launcher, string address, ManagedHost host, string username, string password)
        {
            // Plain HTTP with no proxy, no redirects and a 2.5-second timeout.
            HttpWebRequest info = (HttpWebRequest)WebRequest.Create("http://" + address + ":47989/serverinfo"); info.Proxy = null; info.AllowAutoRedirect = false; info.Timeout = 2500;
            // DTDs are prohibited and no resolver is set; network or XML errors make pairing
            // return false instead of throwing.
            XmlDocument doc = new XmlDocument { XmlResolver = null }; try { using (WebResponse response = info.GetResponse()) using (XmlReader reader = XmlReader.Create(response.GetResponseStream(), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit })) doc.Load(reader); } catch (WebException) { return false; } catch (IOException) { return false; } catch (XmlException) { return false; }
            XmlNode uid = doc.SelectSingleNode("/root/uniqueid");
            Guid serverId, requiredId;
            // Pairing goes on only if the server's uniqueid and the registry host_id both parse as
            // GUIDs and are equal.
            if (uid == null || !Guid.TryParse(uid.InnerText, out serverId) || !Guid.TryParse(host.host_id, out requiredId) || serverId != requiredId) return false;
            byte[] bytes = new byte[4]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            // Four random bytes reduced to four digits: 123456789 % 10000 gives "6789", and 42
            // gives "0042".
            string pin = (BitConverter.ToUInt32(bytes, 0) % 10000).ToString("D4");
            using (Process pair = Start(launcher, "pair " + address + " --pin " + pin))
            {
                // At most 12 polls, 500 ms apart. The loop stops early if the pairing process
                // exits.
                for (int attempt = 0; attempt < 12 && !pair.HasExited; attempt++)
                {
                    System.Threading.Thread.Sleep(500);
                    // After the first approval, waits up to 12 seconds for the process. Success
                    // needs exit code 0.
                    if (Approve(address, host.certificate_sha256, username, password, pin)) return pair.WaitForExit(12000) && pair.ExitCode == 0;
                }
                // Returns true only if the process has exited with code 0.
                if (!pair.HasExited) pair.Kill(); return pair.HasExited && pair.ExitCode == 0;
            }
        }
        static bool Approve(string address, string expected, string user, string password, string pin)
        {
            // Short timeouts keep each poll to about 1.8 seconds.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://" + address + ":47990/api/pin"); request.Proxy = null; request.AllowAutoRedirect = false; request.Timeout = 1800; request.ReadWriteTimeout = 1800; request.Method = "POST"; request.ContentType = "application/json";
            // Basic authentication uses the mesh profile username and the password given to Open.
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            // Match the exact certificate paired with that host.
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => { if (certificate == null) return false; using (SHA256 sha = SHA256.Create()) return String.Equals(expected, BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", ""), StringComparison.OrdinalIgnoreCase); };
            // Success needs a "status" key whose string form is "true" in any case, so boolean
            // true counts as well. A WebException, a failed read, or a body that is empty or not JSON,
            // returns false, so polling continues.
            try { byte[] body = Encoding.UTF8.GetBytes(Json.Serialize(new { pin = pin, name = "Private Network Windows" })); request.ContentLength = body.Length; using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length); using (WebResponse response = request.GetResponse()) using (StreamReader reader = new StreamReader(response.GetResponseStream())) { Dictionary<string, object> result = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()); return result != null && result.ContainsKey("status") && String.Equals(Convert.ToString(result["status"]), "true", StringComparison.OrdinalIgnoreCase); } } catch (WebException) { return false; } catch (IOException) { return false; } catch (ArgumentException) { return false; }
        }
        /// <summary>
        /// Starts the client without a shell or console window, with its own folder as the working
        /// directory.
        /// </summary>
        static Process Start(string launcher, string arguments) { return Process.Start(new ProcessStartInfo(launcher, arguments) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(launcher) }); }
    }
}
