/*
 * Installs and prepares a Sunshine Windows service, then points its web login at a given username
 * and password. Bind first runs EnsureInstalled, which may run the embedded installer and swap in
 * a verified capture executable. It then finds the config of the single running sunshine.exe,
 * rewrites the salted credential hash while the service is stopped, restarts it, and proves the
 * result over the local serverinfo and HTTPS config endpoints. Every file change is snapshotted
 * first and put back, with a service restart, if any later step throws. Restore later copies the
 * original credential fields back from a per-host backup file that Bind writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Diagnostics;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;

namespace PrivateNetwork {
    internal static class SunshineHost {
        private const string InstallerResource = "PrivateNetwork.FoundationInstaller.exe";
        /// <summary>
        /// Embedded files and the driver are compared against these uppercase hex SHA-256 strings,
        /// which is the form Hex produces.
        /// </summary>
        private const string InstallerSha256 =
            "B7A5CA782B2154660501326BCC0721809182C7738908AB95863DE1FF58EF755E";
        private const string CaptureResource = "PrivateNetwork.SunshineCapture.exe";
        private const string CaptureSha256 = "F7F53B2E18830AE68E95A8CC682E35DBF6170BDA20B4443C3B57079C7872B4DE";
        private const string DriverSha256 = "226B9D87C497BE60511A62C9F9EC0886E6F14F4460C36B32F2954C0324AA31ED";
        private const string ServiceName = "SunshineService";
        /// <summary>
        /// The 16 MiB limit lets large state or credential JSON files deserialize without the
        /// serializer's length error.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };

        /// <summary>
        /// Result of a successful bind: Id is the host GUID in "D" form and CertificateSha256 is
        /// the lowercase hex digest of the HTTPS certificate.
        /// </summary>
        internal sealed class Host {
            internal string Id;
            internal string Name;
            internal string CertificateSha256;
        }

        /// <summary>
        /// Snapshot of /serverinfo; Busy is true while the host reports a state ending in "_BUSY".
        /// </summary>
        private sealed class Server {
            internal string Id;
            internal string Name;
            internal bool Busy;
        }

        /// <summary>
        /// If the stored hash already matches, no file is touched. Otherwise the service is
        /// stopped, credentials rewritten, and it is restarted. The bind counts only if the host id
        /// is unchanged and the new login is accepted.
        /// </summary>
        internal static Host Bind(string username, string password, string backupDirectory) {
            EnsureInstalled(backupDirectory);
            using (var service = new ServiceController(ServiceName)) {
                Start(service);
                string state, credentials;
                int port;
                ReadInstallation(out state, out credentials, out port);
                Server server = ReadServer(port);
                Dictionary<string, object> current = ReadCredentialFile(credentials);
                if (Matches(current, username, password)) return VerifiedHost(server, port, username, password);
                if (server.Busy) throw new InvalidOperationException("Sunshine 正在运行串流应用。结束串流后再次登录即可完成绑定。");

                // Raw texts are kept so the catch block can put back exactly what was on disk, or
                // delete a file that did not exist before.
                string oldCredentials = File.Exists(credentials)
                    ? File.ReadAllText(credentials, Encoding.UTF8) : null;
                // The credentials path defaults to the state path, so usually both are one file;
                // split means two files need separate handling.
                bool split = !string.Equals(state, credentials, StringComparison.OrdinalIgnoreCase);
                string oldState = split && File.Exists(state)
                    ? File.ReadAllText(state, Encoding.UTF8) : null;
                // The backup name uses the host GUID, matching the name CanRestore and Restore
                // look for.
                string backup = Path.Combine(backupDirectory,
                    "sunshine-credentials-" + server.Id + ".json");
                try {
                    Stop(service);
                    // Re-read after the service has stopped, so the edit starts from the file as
                    // the stopped service left it.
                    current = ReadCredentialFile(credentials);
                    // The backup is written only once, so repeated binds keep the first original
                    // username, salt and password rather than an earlier bound account.
                    if (!File.Exists(backup)) {
                        var original = new Dictionary<string, object>();
                        foreach (string key in new[] { "username", "salt", "password" }) {
                            if (current.ContainsKey(key)) original.Add(key, current[key]);
                        }
                        File.WriteAllText(backup, Json.Serialize(original), new UTF8Encoding(false));
                    }
                    // 12 random bytes encode to a 16-character Base64 salt.
                    var random = new byte[12];
                    using (var source = RandomNumberGenerator.Create()) source.GetBytes(random);
                    string salt = Convert.ToBase64String(random);
                    current["username"] = username;
                    current["salt"] = salt;
                    current["password"] = PasswordHash(password, salt);
                    // When not split, target is the same dictionary as current, so a uniqueid
                    // added here is saved by the credentials write below.
                    var target = split ? ReadCredentialFile(state) : current;
                    // Pinning root.uniqueid to the id read before the change is what lets the
                    // post-restart check expect the same id.
                    bool changedState = SetInitialIdentity(target, server.Id);
                    if (changedState && split) WriteState(state, Json.Serialize(target));
                    WriteState(credentials, Json.Serialize(current));
                    Start(service);
                    Server changed = ReadServer(port);
                    if (server.Id != changed.Id
                        || !Matches(ReadCredentialFile(credentials), username, password)) {
                        throw new InvalidDataException("Sunshine 重启后未通过身份和账号校验。");
                    }
                    return VerifiedHost(changed, port, username, password);
                }
                catch {
                    Stop(service);
                    if (oldCredentials == null) File.Delete(credentials);
                    else WriteState(credentials, oldCredentials);
                    if (split) {
                        if (oldState == null) File.Delete(state);
                        else WriteState(state, oldState);
                    }
                    Start(service);
                    ReadServer(port);
                    throw;
                }
            }
        }

        /// <summary>
        /// The marker file carries the capture work across calls. It is written before installing,
        /// so if the installer throws, for example because a reboot is needed, the next call still
        /// applies direct capture. It is deleted only after ApplyDirectCapture succeeds.
        /// </summary>
        private static void EnsureInstalled(string directory) {
            string pending = Path.Combine(directory, "foundation-direct-capture.pending");
            if (!ServiceController.GetServices().Any(service => service.ServiceName == ServiceName)) {
                // With no service registered, a running sunshine process is a standalone instance
                // and the install stops here.
                if (Process.GetProcessesByName("sunshine").Length != 0)
                    throw new InvalidOperationException("检测到独立运行的 Sunshine。请先结束该实例，再登录绑定。");
                File.WriteAllText(pending, CaptureSha256);
                InstallFoundation(directory);
            }
            if (!File.Exists(pending)) return;
            using (var service = new ServiceController(ServiceName)) {
                Start(service);
                // Uses the fixed port 47989 because ReadInstallation, which reads the configured
                // port, has not run yet.
                if (ReadServer(47989).Busy) throw new InvalidOperationException("请结束串流后再完成 Zako 直采设置。");
                ApplyDirectCapture(service);
            }
            File.Delete(pending);
        }

        private static void InstallFoundation(string directory) {
            // A GUID file name avoids clashing with an earlier copy, since CopyVerifiedResource
            // creates the file with FileMode.CreateNew.
            string installer = Path.Combine(directory, "sunshine-" + Guid.NewGuid().ToString("N") + ".exe");
            bool timedOut = false;
            try {
                CopyVerifiedResource(InstallerResource, InstallerSha256, installer);
                using (var process = Process.Start(new ProcessStartInfo(installer,
                    "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /RESTARTEXITCODE=3010 /SP- /TYPE=recommended") {
                    UseShellExecute = false,
                    CreateNoWindow = true
                })) {
                    // Waits at most 180 seconds. The /RESTARTEXITCODE=3010 argument makes exit
                    // code 3010 mean the install finished but Windows must restart.
                    timedOut = !process.WaitForExit(180000);
                    if (timedOut) throw new InvalidOperationException("Sunshine 安装仍在运行，完成后可以再次登录。");
                    if (process.ExitCode == 3010)
                        throw new InvalidOperationException("Sunshine 已安装，重启 Windows 后再次登录即可完成绑定。");
                    if (process.ExitCode != 0) throw new InvalidOperationException("Foundation Sunshine 安装失败，错误码 " + process.ExitCode + "。");
                }
            }
            finally {
                // On timeout the installer may still be running from this file, so it is left in
                // place.
                if (!timedOut) File.Delete(installer);
            }
        }

        /// <summary>
        /// Hashes the whole embedded stream, rewinds it, then copies it; a missing resource or a
        /// hash mismatch throws before anything is written.
        /// </summary>
        private static void CopyVerifiedResource(string name, string hash, string destination) {
            using (Stream resource = typeof(SunshineHost).Assembly.GetManifestResourceStream(name))
            using (var digest = SHA256.Create()) {
                if (resource == null || Hex(digest.ComputeHash(resource)) != hash)
                    throw new InvalidDataException("随附的 Sunshine 文件校验失败。");
                resource.Position = 0;
                using (Stream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write))
                    resource.CopyTo(output);
            }
        }

        /// <summary>
        /// Replaces the service executable with the verified embedded capture build and merges the
        /// embedded options into the active config. Before that it requires a matching driver DLL
        /// under tools\vdd or scripts\driver\latest and a driver registry entry pointing at this
        /// install's config folder.
        /// </summary>
        private static void ApplyDirectCapture(ServiceController service) {
            string executable;
            string active = ActiveConfig(out executable);
            string bin = Path.GetDirectoryName(executable);
            string[] drivers = new[] {
                Path.Combine(bin, "tools", "vdd"),
                Path.Combine(bin, "scripts", "driver", "latest")
            };
            if (!drivers.Select(path => Path.Combine(path, "ZakoVDD.dll"))
                .Any(path => File.Exists(path) && FileHash(path) == DriverSha256))
                throw new InvalidDataException("Foundation 安装目录没有匹配的 Zako 显示驱动。");
            AllowZakoSettingsRead(Path.Combine(bin, "config"));
            string original = File.Exists(active) ? File.ReadAllText(active, Encoding.UTF8) : null;
            // Staged beside the executable so File.Replace can swap it in place; the old
            // executable is moved to the .bak path.
            string staged = executable + "." + Guid.NewGuid().ToString("N") + ".new";
            string backup = staged + ".bak";
            Server server;
            try {
                CopyVerifiedResource(CaptureResource, CaptureSha256, staged);
                server = ReadServer(47989);
                if (server.Busy) throw new InvalidOperationException("请结束串流后再完成 Zako 直采设置。");
                Stop(service);
                try {
                    // The executable is swapped only while the service is stopped.
                    File.Replace(staged, executable, backup);
                    WriteState(active, WithDirectCapture(original ?? ""));
                    Start(service);
                    // The check confirms the new executable is on disk and the host id survived
                    // the restart.
                    if (FileHash(executable) != CaptureSha256
                        || ReadServer(47989).Id != server.Id) throw new InvalidDataException("重启后 Sunshine 直采程序或主机身份校验失败。");
                }
                catch {
                    Stop(service);
                    // File.Replace moves the old executable back over the new one, leaving no .bak
                    // behind.
                    if (File.Exists(backup)) File.Replace(backup, executable, null);
                    if (original == null) File.Delete(active);
                    else WriteState(active, original);
                    Start(service);
                    throw;
                }
                // The backup is deleted only after the restart checks have passed.
                File.Delete(backup);
            }
            finally {
                // After a successful replace the staged path no longer exists. This only clears a
                // copy left by an early failure.
                File.Delete(staged);
            }
        }

        /// <summary>
        /// The registry VDDPATH must resolve to the same directory as bin\config, ignoring case and
        /// trailing backslashes. Only then does the settings XML get an allow-Read rule for the
        /// LocalService account.
        /// </summary>
        private static void AllowZakoSettingsRead(string directory) {
            using (var driver = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\ZakoTech\\ZakoDisplayAdapter")) {
                string path = driver == null ? null : driver.GetValue("VDDPATH") as string;
                if (string.IsNullOrWhiteSpace(path) || !string.Equals(
                    Path.GetFullPath(path).TrimEnd('\\'),
                    directory.TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("Zako 驱动未指向本次安装的虚拟屏配置目录。");
                }
            }
            string settings = Path.Combine(directory, "vdd_settings.xml");
            var security = File.GetAccessControl(settings, System.Security.AccessControl.AccessControlSections.Access);
            var account = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.LocalServiceSid, null);
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                account, System.Security.AccessControl.FileSystemRights.Read,
                System.Security.AccessControl.AccessControlType.Allow));
            File.SetAccessControl(settings, security);
        }

        /// <summary>
        /// Drops every existing line whose key, meaning the text before the first '=', also appears
        /// in the embedded fragment, then appends the fragment. Example: "port = 47989" and "key =
        /// a" merged with "key = b" give "port = 47989", "key = b". Empty input yields just the
        /// fragment, and a trailing newline is always added.
        /// </summary>
        private static string WithDirectCapture(string input) {
            string[] additions;
            using (Stream added = typeof(SunshineHost).Assembly.GetManifestResourceStream("PrivateNetwork.SunshineDirectCapture.conf"))
            using (var reader = new StreamReader(added, Encoding.UTF8)) {
                string[] lines = reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                var keys = new HashSet<string>(lines.Select(line => line.Split('=')[0].Trim()), StringComparer.Ordinal);
                string[] retained = (input.Length == 0 ? new string[0]
                    : input.TrimEnd('\r', '\n').Replace("\r\n", "\n").Split('\n'))
                    .Where(line => !keys.Contains(line.Split('=')[0].Trim())).ToArray();
                return string.Join(Environment.NewLine, retained.Concat(lines)) + Environment.NewLine;
            }
        }

        private static string FileHash(string file) {
            using (var stream = File.OpenRead(file))
            using (var sha256 = SHA256.Create()) return Hex(sha256.ComputeHash(stream));
        }

        /// <summary>
        /// The GUID is reformatted to "D" form so the name matches the one Bind builds from the
        /// server id.
        /// </summary>
        internal static bool CanRestore(string directory, string hostId) {
            Guid id;
            return Guid.TryParse(hostId, out id)
                && File.Exists(Path.Combine(directory, "sunshine-credentials-" + id.ToString("D") + ".json"));
        }

        /// <summary>
        /// Assumes the service is already running, since ReadServer is called before any Start.
        /// Only username, salt and password are copied from the backup, and a key missing from the
        /// backup is removed from the target. The backup file is left in place.
        /// </summary>
        internal static void Restore(string directory, string hostId) {
            string state, credentials;
            int port;
            ReadInstallation(out state, out credentials, out port);
            Server server = ReadServer(port);
            // An exact string compare, so hostId must be the lowercase "D" form that ReadServer
            // returns.
            if (server.Id != hostId || !CanRestore(directory, server.Id))
                throw new InvalidOperationException("没有找到这台主机的 Sunshine 账号备份。");
            if (server.Busy) throw new InvalidOperationException("请结束串流后再恢复 Sunshine 账号。");
            string backup = Path.Combine(directory, "sunshine-credentials-" + server.Id + ".json");
            Dictionary<string, object> source = ReadCredentialFile(backup);
            using (var service = new ServiceController(ServiceName)) {
                string originalCredentials = null;
                try {
                    Stop(service);
                    // If this read throws, originalCredentials stays null and the catch block
                    // restarts the service without rewriting the file.
                    originalCredentials = File.ReadAllText(credentials, Encoding.UTF8);
                    Dictionary<string, object> target = ReadCredentialFile(credentials);
                    foreach (string key in new[] { "username", "salt", "password" }) {
                        if (source.ContainsKey(key)) target[key] = source[key];
                        else target.Remove(key);
                    }
                    WriteState(credentials, Json.Serialize(target));
                    Start(service);
                    if (ReadServer(port).Id != server.Id)
                        throw new InvalidDataException("恢复后的 Sunshine 主机身份发生变化。");
                }
                catch {
                    Stop(service);
                    if (originalCredentials != null) WriteState(credentials, originalCredentials);
                    Start(service);
                    throw;
                }
            }
        }

        /// <summary>
        /// Creates root when it is missing or not an object. Returns false without changes when
        /// root.uniqueid already exists, so the caller can skip rewriting a separate state file.
        /// </summary>
        private static bool SetInitialIdentity(Dictionary<string, object> state, string identity) {
            object rootObject;
            state.TryGetValue("root", out rootObject);
            var root = rootObject as Dictionary<string, object>;
            if (root == null) state["root"] = root = new Dictionary<string, object>();
            if (root.ContainsKey("uniqueid")) return false;
            root["uniqueid"] = identity;
            return true;
        }

        /// <summary>
        /// Relative paths resolve against the config file's folder. An absolute credentials
        /// fallback is the already-resolved state path, which Path.Combine returns unchanged. The
        /// port must parse and lie in 3..65000, and then must still be 47989.
        /// </summary>
        private static void ReadInstallation(out string state, out string credentials, out int port) {
            string executable;
            string config = ActiveConfig(out executable);
            string directory = Path.GetDirectoryName(config);
            Dictionary<string, string> values = ReadOptions(config);
            state = ResolvePath(directory, Value(values, "file_state", "sunshine_state.json"));
            credentials = ResolvePath(directory, Value(values, "credentials_file", state));
            if (!int.TryParse(Value(values, "port", "47989"), out port) || port < 3 || port > 65000)
                throw new InvalidDataException("Sunshine 端口配置无法识别。");
            if (port != 47989) throw new InvalidOperationException("自动绑定需要 Sunshine 使用默认串流端口 47989。");
        }

        /// <summary>
        /// Start is issued only from Stopped; a pending state is just waited on. WaitForStatus
        /// throws if Running is not reached within 75 seconds.
        /// </summary>
        private static void Start(ServiceController service) {
            service.Refresh();
            if (service.Status == ServiceControllerStatus.Stopped) service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(75));
        }

        private static void Stop(ServiceController service) {
            service.Refresh();
            if (service.Status == ServiceControllerStatus.Running) service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(75));
        }

        /// <summary>
        /// Polls WMI up to 16 times, 500 ms apart, until exactly one sunshine.exe exposes its path.
        /// More than one throws at once. The first rooted .conf argument after the executable token
        /// wins; otherwise bin\config\sunshine.conf is used.
        /// </summary>
        private static string ActiveConfig(out string executable) {
            for (int attempt = 0; attempt <= 15; attempt++) {
                using (var processes = new ManagementObjectSearcher(
                    "SELECT ExecutablePath,CommandLine FROM Win32_Process WHERE Name = 'sunshine.exe'"))
                using (ManagementObjectCollection results = processes.Get()) {
                    var matches = results.Cast<ManagementObject>()
                        .Where(row => row["ExecutablePath"] is string).ToArray();
                    if (matches.Length == 1) {
                        ManagementObject row = matches[0];
                        executable = (string)row["ExecutablePath"];
                        string directory = Path.GetDirectoryName(executable);
                        string command = Convert.ToString(row["CommandLine"]);
                        // Quoted tokens keep their spaces, so "C:\My Dir\a.conf" is one argument.
                        MatchCollection arguments = Regex.Matches(command, "\"([^\"]+)\"|([^\\s]+)");
                        foreach (Match argument in arguments.Cast<Match>().Skip(1)) {
                            string value = argument.Value.Trim('"');
                            if (value.EndsWith(".conf", StringComparison.OrdinalIgnoreCase) && Path.IsPathRooted(value))
                                return value;
                        }
                        return Path.Combine(directory, "config", "sunshine.conf");
                    }
                    if (matches.Length > 1)
                        throw new InvalidOperationException("请确认 Windows 只运行一个 Sunshine 实例。");
                }
                if (attempt == 15) throw new InvalidOperationException("Sunshine 服务已启动，但主机进程未就绪。");
                Thread.Sleep(500);
            }
            throw new InvalidOperationException("Sunshine 服务已启动，但主机进程未就绪。");
        }

        /// <summary>
        /// A missing file yields an empty map, so every caller falls back to defaults. Text after
        /// '#' is dropped, the key is the text before the first '=', and a later duplicate key
        /// overwrites an earlier one.
        /// </summary>
        private static Dictionary<string, string> ReadOptions(string config) {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!File.Exists(config)) return values;
            foreach (string line in File.ReadLines(config, Encoding.UTF8)) {
                string stripped = line.Split('#')[0];
                int index = stripped.IndexOf('=');
                if (index > 0) values[stripped.Substring(0, index).Trim()] = stripped.Substring(index + 1).Trim();
            }
            return values;
        }

        private static string Value(Dictionary<string, string> values, string key, string fallback) {
            string value;
            // An empty value is treated like a missing key.
            return values.TryGetValue(key, out value) && value.Length > 0 ? value : fallback;
        }

        private static string ResolvePath(string directory, string value) {
            return Path.GetFullPath(Path.Combine(directory, value.Trim('"')));
        }

        /// <summary>
        /// Retries only WebException: 15 attempts with 1.8-second timeouts and 500 ms sleeps. Parse
        /// errors and a non-GUID uniqueid throw immediately.
        /// </summary>
        private static Server ReadServer(int port) {
            for (int attempt = 0; ; attempt++) {
                try {
                    var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/serverinfo");
                    request.Proxy = null;
                    request.AllowAutoRedirect = false;
                    request.Timeout = 1800;
                    // Both the null resolver and DtdProcessing.Prohibit keep the loader from
                    // fetching or expanding external entities.
                    var document = new XmlDocument { XmlResolver = null };
                    using (WebResponse response = request.GetResponse())
                    using (var reader = XmlReader.Create(response.GetResponseStream(),
                        new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit })) document.Load(reader);
                    Guid id;
                    if (!Guid.TryParse(document.SelectSingleNode("/root/uniqueid").InnerText, out id))
                        throw new InvalidDataException("Sunshine 主机身份不可用。");
                    return new Server {
                        Id = id.ToString("D"),
                        Name = document.SelectSingleNode("/root/hostname").InnerText,
                        Busy = document.SelectSingleNode("/root/state").InnerText.EndsWith("_BUSY", StringComparison.Ordinal)
                    };
                }
                catch (WebException) {
                    if (attempt == 14) throw;
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// The web config API sits one port above the stream port, 47990 here. Basic auth with the
        /// bound account must return 200 and JSON. The certificate callback records the server
        /// certificate's lowercase SHA-256 and lets the request proceed.
        /// </summary>
        private static Host VerifiedHost(Server server, int port, string username, string password) {
            port += 1;
            string fingerprint = null;
            var request = (HttpWebRequest)WebRequest.Create("https://127.0.0.1:" + port + "/api/config");
            request.Proxy = null;
            request.AllowAutoRedirect = false;
            request.Timeout = 3500;
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(
                Encoding.UTF8.GetBytes(username + ":" + password));
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => {
                if (certificate == null) return false;
                using (var sha256 = SHA256.Create()) fingerprint = Hex(sha256.ComputeHash(
                    certificate.GetRawCertData())).ToLowerInvariant();
                return true;
            };
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                // When the callback did not run, for example on a reused connection, the
                // fingerprint is taken from the connection's certificate instead.
                if (fingerprint == null && request.ServicePoint.Certificate != null) {
                    using (var sha256 = SHA256.Create()) fingerprint = Hex(sha256.ComputeHash(
                        request.ServicePoint.Certificate.GetRawCertData())).ToLowerInvariant();
                }
                if (fingerprint == null || response.StatusCode != HttpStatusCode.OK
                    || Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()) == null)
                    throw new InvalidOperationException("Sunshine 未接受统一账号。");
            }
            return new Host {
                Id = server.Id,
                Name = server.Name,
                CertificateSha256 = fingerprint
            };
        }

        /// <summary>
        /// A missing file reads as an empty dictionary, which Matches treats as not bound.
        /// </summary>
        private static Dictionary<string, object> ReadCredentialFile(string file) {
            return File.Exists(file) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file, Encoding.UTF8))
                : new Dictionary<string, object>();
        }

        /// <summary>
        /// All three keys must exist. The username compares ordinally, the hash ignores case.
        /// </summary>
        private static bool Matches(Dictionary<string, object> values, string username, string password) {
            return values.ContainsKey("username") && values.ContainsKey("salt") && values.ContainsKey("password")
                && string.Equals(Convert.ToString(values["username"]), username, StringComparison.Ordinal)
                && string.Equals(Convert.ToString(values["password"]), PasswordHash(password, Convert.ToString(values["salt"])),
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// SHA-256 of the UTF-8 password followed by the salt, with the digest bytes reversed
        /// before hex encoding; Bind stores this form and Matches recomputes it.
        /// </summary>
        private static string PasswordHash(string password, string salt) {
            using (var sha256 = SHA256.Create()) {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(password + salt));
                Array.Reverse(hash);
                return Hex(hash);
            }
        }

        /// <summary>
        /// For example, bytes {0xAB, 0x01} become "AB01".
        /// </summary>
        private static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", ""); }

        /// <summary>
        /// Writes UTF-8 without a BOM to a sibling file, then swaps it in with File.Replace or
        /// moves it, so readers see either the old or the whole new content.
        /// </summary>
        private static void WriteState(string file, string content) {
            string next = file + ".private-network-next";
            File.WriteAllText(next, content, new UTF8Encoding(false));
            if (File.Exists(file)) File.Replace(next, file, null);
            else File.Move(next, file);
        }
    }
}
