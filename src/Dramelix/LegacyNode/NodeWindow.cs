using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Dramelix.LegacyNode {
public sealed class NodeWindow : Form {
 readonly TextBox origin = new TextBox();
 readonly TextBox email = new TextBox();
 readonly TextBox password = new TextBox();
 readonly Label status = new Label();
 readonly Button connect = new Button();
 readonly Button manage = new Button();
 readonly CheckBox startup = new CheckBox();
 readonly CloudTransport cloud = new CloudTransport();
 readonly Enrollment enrollment;
 Agent agent;
 System.Collections.Generic.Dictionary<string, object> identity;
 GamePanel games;
 RemotePanel remote;
 SystemPanel systemPanel;
 MinecraftPlayersPanel players;
 bool controllerOnly;
 int authEpoch;
 NotifyIcon tray;
 bool allowExit;
 public NodeWindow() : this(null) { }
 public NodeWindow(Agent running) {
  agent = running;
  enrollment = new Enrollment(cloud);
  Text = "Dramelix Node — founder Cloud connection";
  Width = 940;
  Height = 780;
  MinimumSize = new Size(760, 600);
  StartPosition = FormStartPosition.CenterScreen;
  BackColor = Color.FromArgb(18, 20, 24);
  ForeColor = Color.Gainsboro;
  Font = new Font("Segoe UI", 10F);
  var tabs = new TabControl { Dock = DockStyle.Fill };
  var page = new TabPage("Cloud connection") { BackColor = BackColor, ForeColor = ForeColor, Padding = new Padding(24) };
  var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
  layout.Controls.Add(new Label { Text = "Sign in to manage enrolled nodes or connect this PC to Dramelix Cloud", AutoSize = true, MaximumSize = new Size(780, 0), Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0,0,0,18) });
  layout.Controls.Add(new Label { Text = "Cloud API origin (HTTPS, or your encrypted Tailscale address)", AutoSize = true });
  // DRAMELIX_CLOUD_ORIGIN points a trial run at another Cloud, such as a stand-in on this machine.
  origin.Text = Environment.GetEnvironmentVariable("DRAMELIX_CLOUD_ORIGIN") ?? "https://203.0.113.18:9100"; origin.Width = 680; layout.Controls.Add(origin);
  layout.Controls.Add(new Label { Text = "Existing Cloud owner or operator email", AutoSize = true, Margin = new Padding(0,16,0,0) });
  email.Width = 480; layout.Controls.Add(email);
  layout.Controls.Add(new Label { Text = "Cloud password — kept only in this private form", AutoSize = true, Margin = new Padding(0,16,0,0) });
  password.Width = 480; password.UseSystemPasswordChar = true; layout.Controls.Add(password);
  startup.Text = "Connect automatically when I sign in to Windows (current user only)"; startup.AutoSize = true; startup.Checked = Startup.IsEnabled();
  startup.Margin = new Padding(0,20,0,12); layout.Controls.Add(startup);
  connect.Text = "Sign in and enroll this node"; connect.AutoSize = true; connect.Click += ConnectClick;
  layout.Controls.Add(connect);
  manage.Text = "Sign in to manage existing nodes";
  manage.AutoSize = true;
  manage.Click += ManageClick;
  layout.Controls.Add(manage);
  var disconnect = new Button { Text = "Disconnect this session", AutoSize = true, Margin = new Padding(0,12,0,0) };
  disconnect.Click += delegate {
   Interlocked.Increment(ref authEpoch);
   if (agent != null) agent.Stop();
   agent = null;
   enrollment.ClearSession();
   SetPanelSession(false);
   SetStatus("Disconnected locally. Cloud heartbeat will expire; existing game processes remain under their normal controls.");
  };
  layout.Controls.Add(disconnect);
  status.AutoSize = true; status.MaximumSize = new Size(780, 0); status.Margin = new Padding(0,20,0,12);
  layout.Controls.Add(status);
  layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(780, 0), Text = "Requires Windows 7 SP1 or newer with .NET Framework 4.8. Machine services require separate owner setup and Windows elevation. Games and reviewed WorkForce profiles run in the restricted worker; desktop and file access uses the visible signed-in user helper. Physical Dell boot, desktop and gameplay acceptance remain to be verified." });
  page.Controls.Add(layout); tabs.TabPages.Add(page);
  var gamesPage = new TabPage("Minecraft and FiveM");
  games = new GamePanel(RequestFromPanel, NodeId) { Dock = DockStyle.Fill }; SetPanelSession(false); gamesPage.Controls.Add(games); tabs.TabPages.Add(gamesPage);
  var systemPage = new TabPage("System and boot services");
  systemPanel = new SystemPanel(RequestFromPanel, NodeId, delegate {
   if (agent != null) { agent.Stop(); agent = null; }
  });
  systemPanel.SetSession(false);
  systemPage.Controls.Add(systemPanel);
  tabs.TabPages.Add(systemPage);
  var remotePage = new TabPage("Remote desktop and files");
  remote = new RemotePanel(RequestFromPanel, NodeId);
  remote.SetSession(false);
  remotePage.Controls.Add(remote);
  tabs.TabPages.Add(remotePage);
  var playersPage = new TabPage("Minecraft private players");
  players = new MinecraftPlayersPanel(RequestFromPanel, NodeId);
  players.SetSession(false); playersPage.Controls.Add(players); tabs.TabPages.Add(playersPage);
  // Every panel starts with its session off so that no deployment control can be used until a
  // sign-in completes and the matching auth epoch is still current.
  Controls.Add(tabs);
  try {
   identity = IdentityStore.Load(LegacyNode.DataRoot);
   if (identity != null) { origin.Text = Wire.Text(identity, "control_url"); SetStatus("Existing node: " + Wire.Text(identity, "node_id") + ". Sign in to verify this account before using deployment controls."); }
   else SetStatus("Sign in to manage your enrolled Dell, or explicitly enroll this PC as another node.");
  } catch(NodeError e) { SetStatus(e.Code + ". The identity was preserved."); }
  FormClosing += delegate(object sender, FormClosingEventArgs closing) {
   Interlocked.Increment(ref authEpoch);
   password.Clear();
   enrollment.ClearSession();
   SetPanelSession(false);
   // The window hides to the tray instead of closing only when it owns an agent it started itself
   // (running is null), the user closed it, and no tray exit was chosen. The session is still
   // cleared above, so reopening needs a new sign-in.
   if (agent != null && running == null && !allowExit
    && closing.CloseReason == CloseReason.UserClosing) {
    closing.Cancel = true;
    if (tray == null) {
     var menu = new ContextMenu();
     menu.MenuItems.Add("Open Dramelix Node", delegate { Show(); WindowState = FormWindowState.Normal; Activate(); });
     menu.MenuItems.Add("Disconnect node and exit", delegate {
      // Setting allowExit makes the Close below skip the hide-to-tray branch.
      allowExit = true;
      if (agent != null) agent.Stop();
      tray.Visible = false;
      Close();
     });
     tray = new NotifyIcon {
      Icon = SystemIcons.Application,
      Text = "Dramelix Cloud Node — connected user session",
      Visible = true,
      ContextMenu = menu
     };
     tray.DoubleClick += delegate { Show(); WindowState = FormWindowState.Normal; Activate(); };
    }
    Hide();
    return;
   }
   // An agent passed in by the caller is left running. Only an agent this window created is
   // stopped on a real close.
   if (running == null && agent != null) agent.Stop();
  };
  FormClosed += delegate { if (tray != null) tray.Dispose(); };
 }
 /// <summary>
 /// In controller-only mode, or with no stored identity, the node id is an empty string. Panels
 /// then act on nodes they choose, not on this PC.
 /// </summary>
 string NodeId() { return controllerOnly || identity == null ? "" : Wire.Text(identity, "node_id"); }
 void SetPanelSession(bool ready) {
  if (remote != null) remote.SetSession(ready);
  if (systemPanel != null) systemPanel.SetSession(ready);
  if (players != null) players.SetSession(ready);
  // The games panel stays off in controller-only mode because it works on this PC's own node id.
  if (games != null) games.SetSession(ready && !controllerOnly);
 }
 object RequestFromPanel(string path, object body) {
  string bearer = enrollment.SessionBearer;
  string origin = enrollment.SessionOrigin;
  string tenant = enrollment.SessionTenant;
  if (bearer == null || origin == null || tenant == null)
   throw new NodeError("SIGN_IN_REQUIRED");
  // The current role and tenant are fetched again before every panel request. Losing owner or
  // operator rights, or changing tenant on the server side, then refuses the call even though a
  // bearer is still held.
  var current = Wire.Map(cloud.Request(origin, "GET", "/api/v1/auth/me", null, bearer, null));
  string role = Wire.Text(current, "role");
  if ((role != "owner" && role != "operator")
   || Wire.Text(current, "tenant_id") != tenant)
   throw new NodeError("CURRENT_OWNER_OR_OPERATOR_REQUIRED");
  // Re-reading the session after the network round trip catches a sign-out or a re-sign-in that
  // happened meanwhile. Otherwise a request could go out with a bearer that no longer belongs to
  // the form.
  if (enrollment.SessionBearer != bearer || enrollment.SessionOrigin != origin
   || enrollment.SessionTenant != tenant)
   throw new NodeError("SIGN_IN_SESSION_CHANGED");
  // A panel's read of the current account is answered with the fresh one just fetched.
  if (path == "/api/v1/auth/me" && body == null) return current;
  // Otherwise panels may reach only the game-server and node API prefixes. An ordinal prefix check
  // is used, so any other path is refused before it is sent.
  if (!path.StartsWith("/api/v1/game-servers", StringComparison.Ordinal)
   && !path.StartsWith("/api/v1/nodes", StringComparison.Ordinal))
   throw new NodeError("PANEL_API_PATH_REFUSED");
  // A null body means GET and any body means POST. Panels have no way to ask for other verbs.
  return cloud.Request(origin, body == null ? "GET" : "POST", path,
   body == null ? null : Wire.Map(body), bearer, null);
 }
 void SetStatus(string message) {
  // Status can be set from pool threads and from the agent. Calls after disposal are ignored, and
  // a BeginInvoke that fails during shutdown is swallowed.
  if (IsDisposed) return;
  if (InvokeRequired) {
   try { BeginInvoke(new Action<string>(SetStatus), message); }
   catch { }
   return;
  }
  status.Text = message;
 }
 void ConnectClick(object sender, EventArgs args) {
  // Each sign-in attempt takes a new epoch. Disconnect, closing the form or a later click also
  // bumps it, so a slow background result from this attempt is dropped instead of enabling panels
  // for a session the user has already left.
  int attempt = Interlocked.Increment(ref authEpoch);
  // The inputs are copied on the UI thread before the work item runs, and the password box is
  // cleared right away. The secret then lives only in this closure until the finally block.
  string endpoint = origin.Text, account = email.Text, secret = password.Text;
  bool enableStartup = startup.Checked;
  password.Clear(); connect.Enabled = false; manage.Enabled = false; controllerOnly = false; SetPanelSession(false);
  SetStatus("Verifying current Cloud membership and this node identity…");
  ThreadPool.QueueUserWorkItem(delegate {
  try {
   var result = enrollment.Connect(endpoint, account, secret, LegacyNode.DataRoot);
   // CompareExchange with 0,0 is only an atomic read. If the epoch moved while Connect was
   // running, the session it created is cleared rather than kept.
   if (attempt != Interlocked.CompareExchange(ref authEpoch, 0, 0)) {
    enrollment.ClearSession(); return;
   }
   if (System.IO.File.Exists(ServiceHost.BindingPath))
    ServiceHost.ConfigureLocalGameTools(result);
   string startupState = Startup.Install(Application.ExecutablePath, LegacyNode.DataRoot, enableStartup);
   identity = result;
   // A local agent is started only when no machine binding file exists. With a binding present,
   // the visible user helper is started below and local game tools are configured above instead.
   if (agent == null && !System.IO.File.Exists(ServiceHost.BindingPath)) {
    var started = new Agent(cloud, identity, LegacyNode.DataRoot);
    started.Status = SetStatus; agent = started; started.Start();
    // A disconnect that landed after the epoch check above found no agent to stop, so the one
    // started here is stopped again.
    if (attempt != Interlocked.CompareExchange(ref authEpoch, 0, 0)) { started.Stop(); if (agent == started) agent = null; return; }
   }
   if (System.IO.File.Exists(ServiceHost.BindingPath)) {
    try { ServiceHost.StartVisibleUserHelper(); } catch { }
   }
   // The epoch is checked again on the UI thread, because a disconnect can land between the check
   // above and this posted delegate.
   BeginInvoke(new Action(delegate {
    if (attempt == Interlocked.CompareExchange(ref authEpoch, 0, 0)) SetPanelSession(true);
   }));
   SetStatus("Node enrolled: " + Wire.Text(identity, "node_id") + ". " + (enableStartup ? "Automatic connection at this user's Windows sign-in enabled." : "Automatic startup not enabled.") + " Installed: " + startupState);
  } catch(NodeError e) { SetStatus(e.Code + ". No automatic enrollment retry; existing identities and worlds are preserved."); }
  catch { SetStatus("CONNECTION_FAILED. Check the Cloud address, network, system clock, and Microsoft TLS updates. Existing identities and worlds are preserved."); }
  finally { secret = null; if (!IsDisposed) { try { BeginInvoke(new Action(delegate { connect.Enabled=true; manage.Enabled=true; })); } catch { } } }
  });
 }

 void ManageClick(object sender, EventArgs args) {
  int attempt = Interlocked.Increment(ref authEpoch);
  string endpoint = origin.Text, account = email.Text, secret = password.Text;
  password.Clear(); connect.Enabled = false; manage.Enabled = false; SetPanelSession(false);
  SetStatus("Verifying current Cloud membership for remote management…");
  ThreadPool.QueueUserWorkItem(delegate {
   try {
    enrollment.SignIn(endpoint, account, secret);
    if (attempt != Interlocked.CompareExchange(ref authEpoch, 0, 0)) {
     enrollment.ClearSession(); return;
    }
    // The flag is set only after the epoch check, so a stale management sign-in cannot switch an
    // enrolling session into controller-only mode.
    controllerOnly = true;
    BeginInvoke(new Action(delegate {
     if (attempt == Interlocked.CompareExchange(ref authEpoch, 0, 0)) SetPanelSession(true);
    }));
    SetStatus("Signed in to manage existing nodes. Choose your Dell in System or Remote desktop and files. This sign-in did not enroll this PC or change its startup.");
   } catch(NodeError e) { SetStatus(e.Code + ". Remote management sign-in failed."); }
   catch { enrollment.ClearSession(); SetStatus("SIGN_IN_FAILED. Check the Cloud address, network, system clock and TLS updates."); }
   finally { secret = null; if (!IsDisposed) { try { BeginInvoke(new Action(delegate { connect.Enabled=true; manage.Enabled=true; })); } catch { } } }
  });
 }
}
}
