/*
 * Runs this PC's node of the private EasyTier mesh and keeps its account-portal session. The node
 * is easytier-core.exe, started from the saved TOML and tracked by the process id it writes;
 * easytier-cli.exe asks it over its RPC port for the node, peer and route tables. The profile that
 * started it is saved beside it, so the window and later runs see the same session. The portal
 * calls sign in, list and register the account's Sunshine hosts, and revoke the token; each
 * refused call throws HttpRequestException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PrivateNetwork {
    internal sealed class MeshCore {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// A manual profile holds only toml; a portal sign-in fills the other fields but
        /// sunshine_host_id, which BindSunshine sets.
        /// </summary>
        internal sealed class Profile {
            public string portal_url { get; set; }
            public string username { get; set; }
            public string token { get; set; }
            public string toml { get; set; }
            public string sunshine_host_id { get; set; }
        }

        internal readonly bool Test;
        internal readonly string InstallPath;
        internal readonly string DirectoryPath;
        private readonly string runtime;

        /// <summary>
        /// A test instance uses folders of its own, so that it never touches a real install.
        /// </summary>
        internal MeshCore(bool test) {
            Test = test;
            InstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                test ? "Private-Network-Test" : "Private-Network");
            DirectoryPath = Path.Combine(InstallPath, "data");
            runtime = Path.Combine(InstallPath, "EasyTier");
            Directory.CreateDirectory(DirectoryPath);
        }

        private string ProfileFile { get { return Path.Combine(DirectoryPath, "profile.json"); } }
        private string ConfigFile { get { return Path.Combine(DirectoryPath, "easytier.toml"); } }
        private string PidFile { get { return Path.Combine(DirectoryPath, "easytier.pid"); } }

        internal Profile ReadProfile() {
            return File.Exists(ProfileFile) ? Json.Deserialize<Profile>(File.ReadAllText(ProfileFile, Encoding.UTF8)) : null;
        }

        private void SaveProfile(Profile profile) {
            File.WriteAllText(ProfileFile, Json.Serialize(profile), new UTF8Encoding(false));
        }

        /// <summary>
        /// The running core may hold its old files open, so a changed file is staged as NAME.next
        /// for UpgradeManagedRuntime; equal files are left alone.
        /// </summary>
        internal void InstallBinaries(string packageRoot) {
            Directory.CreateDirectory(runtime);
            foreach (string file in Directory.GetFiles(Path.Combine(packageRoot, "EasyTier"))) {
                string target = Path.Combine(runtime, Path.GetFileName(file));
                if (!File.Exists(target)) File.Copy(file, target);
                else if (!File.ReadAllBytes(file).SequenceEqual(File.ReadAllBytes(target))) File.Copy(file, target + ".next", true);
            }
        }

        /// <summary>
        /// Puts staged files in place, stopping a running core first and starting it again after.
        /// </summary>
        internal void UpgradeManagedRuntime() {
            string[] staged = Directory.Exists(runtime) ? Directory.GetFiles(runtime, "*.next") : new string[0];
            if (staged.Length == 0) return;
            bool running = Connected;
            if (running) Stop();
            foreach (string next in staged) {
                string file = next.Substring(0, next.Length - ".next".Length);
                File.Delete(file);
                File.Move(next, file);
            }
            if (running) Start();
        }

        internal bool Connected { get { return Core() != null; } }

        internal void Connect(Profile profile) {
            Stop();
            File.WriteAllText(ConfigFile, profile.toml ?? "", new UTF8Encoding(false));
            SaveProfile(profile);
            Start();
        }

        /// <summary>
        /// Returns the removed profile, whose token the caller still needs to leave the portal.
        /// </summary>
        internal Profile Disconnect() {
            Profile profile = ReadProfile();
            Stop();
            File.Delete(ConfigFile);
            File.Delete(ProfileFile);
            return profile;
        }

        /// <summary>
        /// A JSON array of hostname, ipv4 and cost; cost "Local" is this PC.
        /// </summary>
        internal string Peers() { return Cli("-o json peer"); }

        internal string Routes() { return Cli("peer") + Environment.NewLine + Cli("route"); }

        /// <summary>
        /// Waits up to 10 seconds, 500 ms apart, for the node to answer; a core that exits or stays
        /// silent is stopped and its error output thrown.
        /// </summary>
        private void Start() {
            var errors = new StringBuilder();
            var core = Process.Start(new ProcessStartInfo(Path.Combine(runtime, "easytier-core.exe"),
                "--config-file \"" + ConfigFile + "\"") {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            });
            core.ErrorDataReceived += (sender, line) => errors.AppendLine(line.Data);
            core.BeginErrorReadLine();
            File.WriteAllText(PidFile, core.Id.ToString());
            for (int attempt = 0; attempt < 20; attempt++) {
                Thread.Sleep(500);
                // Checked before asking, so that another node on the same RPC port is not taken
                // for this one.
                if (core.HasExited) break;
                try {
                    Cli("node");
                    return;
                }
                catch (InvalidOperationException) {
                }
            }
            if (!core.HasExited) core.Kill();
            core.WaitForExit();
            File.Delete(PidFile);
            throw new InvalidOperationException("组网服务启动失败。" + errors.ToString().Trim());
        }

        private void Stop() {
            Process core = Core();
            if (core != null) {
                core.Kill();
                core.WaitForExit();
            }
            File.Delete(PidFile);
        }

        /// <summary>
        /// The process recorded in easytier.pid, or null when it no longer runs.
        /// </summary>
        private Process Core() {
            int id;
            if (!File.Exists(PidFile) || !int.TryParse(File.ReadAllText(PidFile).Trim(), out id)) return null;
            try {
                Process core = Process.GetProcessById(id);
                return core.HasExited ? null : core;
            }
            catch (ArgumentException) {
                return null;
            }
        }

        /// <summary>
        /// Asks the node on the TOML's rpc_portal, or on easytier-cli's default port when it sets
        /// none. A non-zero exit throws with what the tool wrote on stderr.
        /// </summary>
        private string Cli(string arguments) {
            Match portal = Regex.Match(File.Exists(ConfigFile) ? File.ReadAllText(ConfigFile) : "",
                "^\\s*rpc_portal\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.Multiline);
            if (portal.Success) arguments = "-p " + portal.Groups[1].Value + " " + arguments;
            using (var cli = Process.Start(new ProcessStartInfo(Path.Combine(runtime, "easytier-cli.exe"), arguments) {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            })) {
                Task<string> errors = cli.StandardError.ReadToEndAsync();
                string output = cli.StandardOutput.ReadToEnd();
                cli.WaitForExit();
                if (cli.ExitCode != 0) throw new InvalidOperationException("组网服务没有响应。" + errors.Result.Trim());
                return output;
            }
        }

        internal async Task<Profile> SignIn(string origin, string username, string password) {
            string portal = origin.TrimEnd('/');
            var answer = Json.Deserialize<Dictionary<string, string>>(await Send(HttpMethod.Post, portal + "/api/sign-in", null,
                new { username = username, password = password }));
            return new Profile { portal_url = portal, username = username, token = answer["token"], toml = answer["toml"] };
        }

        /// <summary>
        /// The body is {"hosts":[{host_id, mesh_name, certificate_sha256}]}.
        /// </summary>
        internal Task<string> ManagedHosts(Profile profile) {
            return Send(HttpMethod.Get, profile.portal_url + "/api/hosts", profile.token, null);
        }

        /// <summary>
        /// Registers the bound host under this PC's name in the mesh, the name Controller.Open
        /// matches peers against.
        /// </summary>
        internal async Task BindSunshine(Profile profile, string password) {
            SunshineHost.Host host = await Task.Run(() => SunshineHost.Bind(profile.username, password, DirectoryPath));
            string name = await Task.Run(() => Json.Deserialize<List<Dictionary<string, object>>>(Peers())
                .Where(peer => string.Equals(Convert.ToString(peer["cost"]), "Local", StringComparison.OrdinalIgnoreCase))
                .Select(peer => Convert.ToString(peer["hostname"])).FirstOrDefault());
            await Send(HttpMethod.Post, profile.portal_url + "/api/hosts", profile.token,
                new { host_id = host.Id, mesh_name = name, certificate_sha256 = host.CertificateSha256 });
            profile.sunshine_host_id = host.Id;
            SaveProfile(profile);
        }

        internal async Task UnbindSunshine(Profile profile) {
            if (string.IsNullOrEmpty(profile.sunshine_host_id)) return;
            await Send(HttpMethod.Delete, profile.portal_url + "/api/hosts/" + Uri.EscapeDataString(profile.sunshine_host_id),
                profile.token, null);
        }

        internal async Task Revoke(Profile profile) {
            await Send(HttpMethod.Post, profile.portal_url + "/api/revoke", profile.token, null);
        }

        /// <summary>
        /// Puts Sunshine's original login back, releases the portal's entry for a signed-in
        /// profile, and forgets the host id.
        /// </summary>
        internal async Task RestoreSunshine(Profile profile) {
            await Task.Run(() => SunshineHost.Restore(DirectoryPath, profile.sunshine_host_id));
            if (profile.token != null) await UnbindSunshine(profile);
            profile.sunshine_host_id = null;
            SaveProfile(profile);
        }

        private static async Task<string> Send(HttpMethod method, string url, string token, object body) {
            using (var request = new HttpRequestMessage(method, url)) {
                if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (body != null) request.Content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await Http.SendAsync(request)) {
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync();
                }
            }
        }
    }
}
