/*
 * Builds the main window and sends every button through Perform, which locks the controls, runs
 * one MeshCore operation and then redraws the status line from the profile MeshCore has saved.
 * Connecting takes a profile from a portal sign-in or from pasted TOML and starts the mesh. It
 * then cleans up the previous session's host-account binding and portal token, and finally binds
 * the host admin account to the new sign-in. The controller flag switches roles: it hides account
 * syncing, refuses to change an account already bound by the controlled side, and adds a button
 * that opens a connection to another PC.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrivateNetwork
{
    internal sealed class NetworkWindow : Form
    {
        private readonly MeshCore mesh;
        private readonly TextBox server;
        private readonly TextBox username;
        private readonly TextBox password;
        private readonly CheckBox syncSunshine;
        private readonly TextBox manual;
        private readonly Label status;
        private readonly TabControl tabs;
        private readonly Button connect;
        private readonly Button disconnect;
        private readonly Button routes;
        private readonly Button update;
        private readonly Button restore;
        private readonly Button connectPc;

        /// <summary>
        /// In controller mode the title marks the window as the controlling side; otherwise it is
        /// the controlled side.
        /// </summary>
        internal NetworkWindow(MeshCore core, bool controller)
        {
            mesh = core;
            Text = controller ? "私人组网 · 控制端" : "私人组网 · 被控端";
            ClientSize = new Size(496, 390);
            MinimumSize = new Size(480, 340);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 9F);
            server = new TextBox { Width = 342 };
            username = new TextBox { Width = 342 };
            password = new TextBox { Width = 342, UseSystemPasswordChar = true };
            syncSunshine = new CheckBox { Text = "同步 Sunshine 管理账号", Checked = true, AutoSize = true };
            manual = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, Dock = DockStyle.Fill };
            status = new Label { AutoSize = false, Height = 38, Dock = DockStyle.Top, TextAlign = ContentAlignment.MiddleLeft };
            tabs = new TabControl { Dock = DockStyle.Fill };
            connect = new Button { Text = "登录并连接", AutoSize = true };
            disconnect = new Button { Text = "退出组网", AutoSize = true };
            routes = new Button { Text = "查看连接", AutoSize = true };
            update = new Button { Text = "发布页", AutoSize = true };
            restore = new Button { Text = "恢复原 Sunshine 账号", AutoSize = true, Visible = false };

            var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16) };
            var account = new TabPage("账号登录") { Padding = new Padding(12) };
            var fields = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            foreach (Control control in new Control[] {
                new Label { Text = "组网服务器（HTTPS）", AutoSize = true }, server,
                new Label { Text = "组网账号", AutoSize = true }, username,
                new Label { Text = "组网密码", AutoSize = true, Margin = new Padding(3, 10, 3, 0) }, password,
                syncSunshine, restore
            }) fields.Controls.Add(control);
            account.Controls.Add(fields);

            var manualTab = new TabPage("手动配置") { Padding = new Padding(12) };
            manualTab.Controls.Add(manual);
            manualTab.Controls.Add(new Label { Text = "粘贴账号门户提供的 EasyTier TOML 配置。", Dock = DockStyle.Top, Height = 28 });
            tabs.TabPages.AddRange(new[] { account, manualTab });

            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(0, 10, 0, 0) };
            actions.Controls.AddRange(new Control[] { connect, disconnect, routes, update });
            // Set only after a portal sign-in succeeds in controller mode, so the connect-PC
            // button gets null until then. The lambda captures it, so the button sees the value
            // the connect handler writes later.
            string signInPassword = null;
            if (controller)
            {
                syncSunshine.Checked = false;
                syncSunshine.Visible = false;
                connectPc = new Button { Text = "连接电脑", AutoSize = true };
                connectPc.Click += async delegate { await Perform(delegate { return Controller.Open(this, mesh, signInPassword); }); };
                actions.Controls.Add(connectPc);
            }
            root.Controls.Add(tabs);
            root.Controls.Add(actions);
            root.Controls.Add(status);
            Controls.Add(root);
            AcceptButton = connect;
            // Tab 0 is the portal sign-in and tab 1 is the manual config, so the button caption
            // follows the chosen path.
            tabs.SelectedIndexChanged += delegate { connect.Text = tabs.SelectedIndex == 0 ? "登录并连接" : "保存并连接"; };
            connect.Click += async delegate
            {
                await Perform(async delegate
                {
                    string sunshinePassword = null;
                    MeshCore.Profile selected;
                    if (tabs.SelectedIndex == 0)
                    {
                        selected = await mesh.SignIn(server.Text, username.Text, password.Text);
                        if (controller) signInPassword = password.Text;
                        if (syncSunshine.Checked) sunshinePassword = password.Text;
                        // Only reached when SignIn returns, so after a failed sign-in the typed
                        // password stays in the box for a retry.
                        password.Clear();
                    }
                    else
                    {
                        // A manual profile carries only the TOML, so its username, portal URL and
                        // token are null; the token being null is what later marks a profile as
                        // manual.
                        selected = new MeshCore.Profile { toml = manual.Text };
                    }
                    // Read before Connect runs, so the old session's profile and token are still
                    // at hand for cleanup afterwards.
                    MeshCore.Profile saved = mesh.ReadProfile();
                    // A controller may not switch to another account or portal while this PC is
                    // bound as a host. When the account matches, the host id is carried into the
                    // new profile so the binding survives the reconnect.
                    if (controller && saved != null && !string.IsNullOrEmpty(saved.sunshine_host_id))
                    {
                        if (saved.username != selected.username || saved.portal_url != selected.portal_url)
                            throw new InvalidOperationException("这台电脑的被控服务已绑定其他账号，请在被控端解除后再切换。");
                        selected.sunshine_host_id = saved.sunshine_host_id;
                    }
                    // Connect runs on a worker thread so the form stays responsive while the
                    // service starts.
                    await Task.Run(delegate { mesh.Connect(selected); });
                    // Old-session cleanup needs a portal token, so it is skipped for manual
                    // profiles. HttpRequestException is swallowed so that a portal outage does not
                    // turn an already successful connect into an error; any other exception still
                    // reaches Perform.
                    if (saved != null && saved.token != null)
                    {
                        try
                        {
                            // On the controlled side the old host binding is released unless the
                            // same account re-signs with syncing on. In that case BindSunshine
                            // below replaces it instead.
                            if (!controller && (sunshinePassword == null ||
                                saved.username != selected.username || saved.portal_url != selected.portal_url))
                                await mesh.UnbindSunshine(saved);
                            await mesh.Revoke(saved);
                        }
                        catch (HttpRequestException) { }
                    }
                    // Binding happens last, only after the mesh is up and the old token is
                    // handled.
                    if (sunshinePassword != null)
                        await mesh.BindSunshine(selected, sunshinePassword);
                });
            };
            disconnect.Click += async delegate
            {
                await Perform(async delegate
                {
                    MeshCore.Profile previous = mesh.ReadProfile();
                    // A controller with a host id still saved must leave from the controlled side,
                    // so that the binding is not orphaned.
                    if (controller && previous != null && !string.IsNullOrEmpty(previous.sunshine_host_id))
                        throw new InvalidOperationException("这台电脑还在接收远程控制，请从被控端退出组网。");
                    // Disconnect returns the profile it removed, which supplies the token for
                    // unbinding and revoking.
                    MeshCore.Profile removed = await Task.Run(delegate { return mesh.Disconnect(); });
                    if (removed != null && removed.token != null)
                    {
                        try
                        {
                            if (!controller) await mesh.UnbindSunshine(removed);
                            await mesh.Revoke(removed);
                        }
                        catch (HttpRequestException) { }
                    }
                });
            };
            routes.Click += async delegate
            {
                await Perform(async delegate
                {
                    // Routes runs off the UI thread. The result is shown in a modal read-only box,
                    // and the using block disposes the box after it closes.
                    string result = await Task.Run(delegate { return mesh.Routes(); });
                    using (Form window = new Form { Text = "连接与路由", Width = 950, Height = 420, StartPosition = FormStartPosition.CenterParent })
                    {
                        window.Controls.Add(new TextBox { Multiline = true, Dock = DockStyle.Fill, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Text = result, Font = new Font("Consolas", 9F) });
                        window.ShowDialog(this);
                    }
                });
            };
            update.Click += async delegate { await Perform(delegate { return WindowsUpdate.OpenReleasePage(this, mesh); }); };
            // Unchecking the box after a restore means the next sign-in passes no password to
            // BindSunshine.
            restore.Click += async delegate { await Perform(async delegate { await mesh.RestoreSunshine(mesh.ReadProfile()); syncSunshine.Checked = false; }); };
            MeshCore.Profile profile = mesh.ReadProfile();
            if (profile != null)
            {
                username.Text = profile.username ?? "";
                server.Text = profile.portal_url ?? "";
                // A saved profile without a token came from the manual tab, so that tab is
                // reopened with its TOML.
                if (profile.token == null) { tabs.SelectedIndex = 1; manual.Text = profile.toml; }
            }
            ShowStatus(null);
        }

        /// <summary>
        /// Errors from the action become status text instead of dialogs, and the controls are
        /// always re-enabled.
        /// </summary>
        private async Task Perform(Func<Task> action)
        {
            status.Text = "正在处理…";
            foreach (Control control in new Control[] { tabs, connect, disconnect, routes, update, restore, connectPc }) if (control != null) control.Enabled = false;
            string error = null;
            try { await action(); }
            catch (Exception exception) { error = exception.Message; }
            finally
            {
                // ShowStatus runs after re-enabling because it turns disconnect and routes back
                // off when there is no profile or no connection.
                foreach (Control control in new Control[] { tabs, connect, disconnect, routes, update, restore, connectPc }) if (control != null) control.Enabled = true;
                ShowStatus(error);
            }
        }

        /// <summary>
        /// Rebuilds the status text and button states from the saved profile each time, so it
        /// reflects what the last action persisted.
        /// </summary>
        private void ShowStatus(string error)
        {
            MeshCore.Profile profile = mesh.ReadProfile();
            if (error != null) { status.Text = error; status.ForeColor = Color.Firebrick; }
            else { status.ForeColor = Color.FromArgb(34, 69, 84); status.Text = mesh.Connected ? "组网服务已启动 · " + (profile != null ? profile.username ?? "手动配置" : "") + (profile != null && profile.sunshine_host_id != null ? " · Sunshine 已绑定" : "") : "尚未连接"; }
            disconnect.Enabled = profile != null;
            routes.Enabled = mesh.Connected;
            // Restore appears only when a profile exists and SunshineHost reports that a restore
            // is possible for its host id.
            restore.Visible = profile != null && SunshineHost.CanRestore(mesh.DirectoryPath, profile.sunshine_host_id);
        }
    }
}
