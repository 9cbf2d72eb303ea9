/*
 * Installs and controls game servers assigned to the local node by calling a remote API through
 * the injected Request callback and recording each step in local JSON receipt files. Button
 * handlers read and validate form input on the UI thread, then hand the remote work to Run, which
 * runs it on the thread pool with every managed button disabled and turns failures into status
 * text. Before a create or a command, FreshNode requires this node's remote record to be online,
 * to match this machine's hostname and to carry a heartbeat under 20 seconds old. A receipt is
 * written before each remote request and rewritten after each response, so an interrupted step
 * leaves a state that can be reconciled instead of blindly repeated. Receipt files in one shared
 * folder link the install, control and reconcile paths through node id, server id and request id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Dramelix.LegacyNode;

public sealed class GamePanel : UserControl
{
    /// <summary>
    /// Remote call taking an API path and a body (null for the reads here); each response is
    /// treated as either a JSON object or a sequence of them.
    /// </summary>
    private readonly Func<string, object, object> Request;
    /// <summary>
    /// Called again at each use; its value is compared as a string with node ids in API responses
    /// and receipts.
    /// </summary>
    private readonly Func<string> NodeId;
    private readonly ComboBox profile = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 600 };
    private readonly TextBox name = new TextBox { Width = 600, Text = "DRABEBEX MINECRAFT SERVER" };
    private readonly TextBox artifact = new TextBox { Width = 700 };
    private readonly TextBox checksum = new TextBox { Width = 700 };
    private readonly TextBox java = new TextBox { Width = 600 };
    private readonly NumericUpDown port = new NumericUpDown { Minimum = 1024, Maximum = 65535, Value = 25565, Width = 130 };
    private readonly NumericUpDown memory = new NumericUpDown { Minimum = 512, Maximum = 16384, Increment = 512, Value = 2048, Width = 130 };
    private readonly CheckBox eula = new CheckBox { AutoSize = true, Text = "I have read and accept the Minecraft EULA for this installation." };
    /// <summary>
    /// Shows ServerRow items through their Label property; RefreshFleet replaces the DataSource and
    /// SetSession clears it.
    /// </summary>
    private readonly ListBox fleet = new ListBox { Width = 760, Height = 110, DisplayMember = "Label" };
    private readonly Label status = new Label { AutoSize = true, MaximumSize = new Size(760, 0) };
    /// <summary>
    /// Every button built by MakeButton, so Run and SetSession can enable or disable them together;
    /// the Java chooser is not in this list and stays usable while busy.
    /// </summary>
    private readonly List<Button> buttons = new List<Button>();
    /// <summary>
    /// Shared serializer for request hashing and receipt files; the 1 MiB limit bounds the JSON it
    /// will handle.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
    /// <summary>
    /// True while a Run action is in flight; it blocks a second action until the completion
    /// callback posted by Run clears it on the UI thread.
    /// </summary>
    private bool busy;
    private bool SessionReady;

    /// <summary>
    /// May be called from another thread, so it re-posts itself onto the UI thread. While busy,
    /// buttons stay disabled even when ready is true; Run's completion later enables them from
    /// SessionReady. Losing the session empties the fleet list so stale rows cannot be selected.
    /// </summary>
    public void SetSession(bool ready)
    {
        if (IsDisposed) return;
        // BeginInvoke can throw once the window handle is gone; the update is then dropped.
        if (InvokeRequired) { try { BeginInvoke(new Action<bool>(SetSession), ready); } catch { } return; }
        SessionReady = ready;
        foreach (Button b in buttons) b.Enabled = ready && !busy;
        if (!ready) { fleet.DataSource = null; status.Text = "Sign in to the existing Cloud owner/operator account before using node controls."; }
    }

    /// <summary>
    /// Lays the whole form out top to bottom in one FlowLayoutPanel and wires each button to its
    /// handler; ApplyProfile runs last so the inputs start with the first profile's defaults.
    /// </summary>
    public GamePanel(Func<string, object, object> request, Func<string> nodeId)
    {
        Request = request;
        NodeId = nodeId;
        AutoScroll = true;
        BackColor = Color.FromArgb(18, 20, 24);
        ForeColor = Color.Gainsboro;

        FlowLayoutPanel page = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Padding = new Padding(18)
        };
        Controls.Add(page);
        Add(page, "Real server installation on this enrolled node", true);
        Add(page, "Fresh founder Cloud membership and this node's heartbeat are checked before commands. Existing worlds are never adopted or overwritten. Install, Start and Stop are separate actions.");
        profile.Items.AddRange(new object[] {
            "Minecraft — Forge 1.12.2 / Java 8 (legacy mod profile)",
            "Minecraft — provided official vanilla jar",
            "FiveM — official Windows FXServer artifact" });
        profile.SelectedIndex = 0;
        Add(page, "Server profile");
        page.Controls.Add(profile);
        Add(page, "Instance name");
        page.Controls.Add(name);
        Add(page, "Exact publisher artifact HTTPS URL");
        page.Controls.Add(artifact);
        Add(page, "SHA256 of the exact artifact bytes");
        page.Controls.Add(checksum);
        Add(page, "Installed Java executable on this node (Minecraft only)");
        page.Controls.Add(java);
        Button chooseJava = new Button { Text = "Choose java.exe", AutoSize = true };
        // The filter lists only files named java.exe; the chosen path is later sent as java_exe in
        // the install config.
        chooseJava.Click += delegate
        {
            using (OpenFileDialog f = new OpenFileDialog { Filter = "Java runtime|java.exe", CheckFileExists = true })
                if (f.ShowDialog(this) == DialogResult.OK) java.Text = f.FileName;
        };
        page.Controls.Add(chooseJava);
        Add(page, "Game port");
        page.Controls.Add(port);
        Add(page, "Minecraft memory (MiB)");
        page.Controls.Add(memory);
        page.Controls.Add(eula);
        LinkLabel eulaLink = new LinkLabel { Text = "Read Minecraft EULA", AutoSize = true };
        eulaLink.LinkClicked += delegate { Process.Start(new ProcessStartInfo("https://www.minecraft.net/eula") { UseShellExecute = true }); };
        page.Controls.Add(eulaLink);
        Add(page, "Forge mods must match Minecraft 1.12.2 and this loader. Mods from other loaders cannot be mixed. " +
            "Java 8 is a separate prerequisite; physical Windows 7 and game compatibility remain unverified. " +
            "An agent player needs a compatible Minecraft client/account or a supported server mod; enrollment does not create players.");
        MakeButton(page, "Install a new server on this node", InstallClick);
        Add(page, "Canonical servers assigned to this node", true);
        page.Controls.Add(fleet);
        FlowLayoutPanel controls = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(760, 0) };
        page.Controls.Add(controls);
        MakeButton(controls, "Refresh", delegate { Run(RefreshFleet); });
        MakeButton(controls, "Check last command result", delegate
        {
            // The selection is read here on the UI thread and captured, so the worker never
            // touches the ListBox.
            ServerRow row; try { row = Selected(); } catch (Exception e) { Status(e.Message); return; }
            // Refreshes the list first, then reconciles only the newest receipt for the captured
            // server id.
            Run(delegate { RefreshFleet(); ReconcileLast(row.Id); });
        });
        // Each foreach iteration gets its own op, so each closure sends its own operation; the
        // caption uppercases the first letter, e.g. "start" becomes "Start".
        foreach (string op in new[] { "health", "start", "stop" })
            MakeButton(controls, char.ToUpper(op[0]) + op.Substring(1), delegate { Control(op); });
        MakeButton(controls, "Save FiveM key locally", SaveKey);
        MakeButton(controls, "Add mods / scripts locally", AddFiles);
        MakeButton(controls, "Open selected server folder", OpenFolder);
        Add(page, "Cloud dispatch acknowledgment is followed by a separate observed result. " +
            "Automatic updates, crash restart, arbitrary shell commands and destructive reinstall are disabled. " +
            "The node connector must remain connected for controls.");
        page.Controls.Add(status);
        // Changing the profile reruns ApplyProfile, which overwrites name, port, memory, URL and
        // hash even if the user edited them.
        profile.SelectedIndexChanged += delegate { ApplyProfile(); };
        ApplyProfile();
    }

    /// <summary>
    /// Appends a wrapped label; headings get bold text and a 14 px top margin instead of 8.
    /// </summary>
    private void Add(Control box, string text, bool heading = false)
    {
        box.Controls.Add(new Label
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(760, 0),
            Margin = new Padding(0, heading ? 14 : 8, 0, 5),
            Font = heading ? new Font(Font, FontStyle.Bold) : Font
        });
    }

    /// <summary>
    /// Adding to the buttons list is what ties each button to Run's busy gating and to SetSession.
    /// </summary>
    private void MakeButton(Control box, string text, EventHandler handler)
    {
        Button b = new Button { Text = text, AutoSize = true };
        b.Click += handler;
        buttons.Add(b);
        box.Controls.Add(b);
    }

    /// <summary>
    /// Index 2 is the only profile without Java: it disables the memory, Java and EULA inputs and
    /// sets port 30120 and 8192 MiB, while indexes 0 and 1 get 25565 and 2048. Only index 0 fills
    /// in a pinned artifact URL and hash; the others clear both, so the user must supply them.
    /// </summary>
    private void ApplyProfile()
    {
        bool minecraft = profile.SelectedIndex != 2;
        name.Text = minecraft ? "DRABEBEX MINECRAFT SERVER" : "DrabeBex RP FiveM";
        port.Value = minecraft ? 25565 : 30120;
        memory.Value = minecraft ? 2048 : 8192;
        memory.Enabled = java.Enabled = eula.Enabled = minecraft;
        artifact.Text = profile.SelectedIndex == 0
            ? "https://maven.minecraftforge.net/net/minecraftforge/forge/1.12.2-14.23.5.2864/forge-1.12.2-14.23.5.2864-installer.jar" : "";
        checksum.Text = profile.SelectedIndex == 0
            ? PinnedArtifacts.ForgeSha256 : "";
    }

    /// <summary>
    /// Safe to call from worker code: off the UI thread it re-posts itself through BeginInvoke, and
    /// it does nothing once disposed.
    /// </summary>
    private void Status(string message)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { try { BeginInvoke(new Action<string>(Status), message); } catch { } return; }
        status.Text = message;
    }

    /// <summary>
    /// Refuses when signed out and silently ignores a click while another action runs. NodeError
    /// shows its code, InvalidOperationException shows its message (the validation messages thrown
    /// throughout this class), and anything else gets a generic message. The finally block posts
    /// the reset to the UI thread, enabling buttons from the current SessionReady rather than
    /// restoring their earlier state.
    /// </summary>
    private void Run(Action action)
    {
        if (!SessionReady) { Status("Sign in to the existing Cloud owner/operator account before using node controls."); return; }
        if (busy) return;
        busy = true;
        foreach (Button b in buttons) b.Enabled = false;
        ThreadPool.QueueUserWorkItem(delegate
        {
            try { action(); }
            catch (NodeError e) { Status(e.Code + ". No automatic retry; inspect the recorded outcome before repeating."); }
            catch (InvalidOperationException e) { Status(e.Message); }
            catch { Status("Operation unavailable. The node and any partial installation were preserved."); }
            finally
            {
                if (!IsDisposed) try
                {
                    BeginInvoke(new Action(delegate { busy = false; foreach (Button b in buttons) b.Enabled = SessionReady; }));
                }
                catch { }
            }
        });
    }

    /// <summary>
    /// SHA-256 of the value's JSON text as 64 lowercase hex characters. Equal keys need identical
    /// serialized text, key order included; used for install receipt names and for comparing config
    /// snapshots.
    /// </summary>
    private string Key(object value) { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(json.Serialize(value)))).Replace("-", "").ToLowerInvariant(); }

    /// <summary>
    /// All receipts sit flat in this one folder; the install-, control-, health- and completed-
    /// name prefixes tell them apart.
    /// </summary>
    private string JournalRoot { get { return Path.Combine(LegacyNode.DataRoot, "deployments"); } }

    /// <summary>
    /// Writes to a uniquely named temp file with write-through and flushes it to disk, then swaps
    /// it into place with File.Replace or File.Move, so the target holds either the old content or
    /// the complete new content. CreateNew throws rather than reuse an existing temp name.
    /// </summary>
    private void Journal(string path, object value)
    {
        Directory.CreateDirectory(JournalRoot);
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        byte[] data = Encoding.UTF8.GetBytes(json.Serialize(value));
        using (FileStream s = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { s.Write(data, 0, data.Length); s.Flush(true); }
        if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
    }
    /// <summary>
    /// Anything that is not a JSON object becomes an empty dictionary, so later Text lookups yield
    /// "" instead of throwing.
    /// </summary>
    private static Dictionary<string, object> Map(object v) { return v as Dictionary<string, object> ?? new Dictionary<string, object>(); }
    /// <summary>
    /// A missing key reads as "", which then fails any equality check against a real id.
    /// </summary>
    private static string Text(Dictionary<string, object> d, string k) { return d.ContainsKey(k) ? Convert.ToString(d[k]) : ""; }
    /// <summary>
    /// Takes alternating keys and values, e.g. Obj("a", 1, "b", 2); an odd count throws on the
    /// final index and a repeated key throws in Add.
    /// </summary>
    private static Dictionary<string, object> Obj(params object[] pairs) { Dictionary<string, object> d = new Dictionary<string, object>(); for (int i = 0; i < pairs.Length; i += 2) d.Add((string)pairs[i], pairs[i + 1]); return d; }

    /// <summary>
    /// Returns this node's entry only if its status is "online", its hostname equals
    /// Environment.MachineName ignoring case, and its heartbeat is between 0 and 20 seconds old; a
    /// future heartbeat fails too. A timestamp with no Z or ±hh:mm suffix gets Z appended, so it is
    /// read as UTC.
    /// </summary>
    private Dictionary<string, object> FreshNode()
    {
        string node = Wire.Uuid(NodeId());
        System.Collections.IEnumerable nodes = Request("/api/v1/nodes", null) as System.Collections.IEnumerable; if (nodes == null) throw new InvalidOperationException("Cloud node observation unavailable");
        foreach (object raw in nodes)
        {
            Dictionary<string, object> item = Map(raw);
            if (Text(item, "id") != node) continue;
            string heartbeat = Text(item, "last_heartbeat_at");
            if (!Regex.IsMatch(heartbeat, "(Z|[+-]\\d\\d:\\d\\d)$")) heartbeat += "Z";
            DateTimeOffset parsed;
            if (Text(item, "status") != "online" || !DateTimeOffset.TryParse(heartbeat, out parsed)
                || (DateTimeOffset.UtcNow - parsed).TotalSeconds > 20 || (DateTimeOffset.UtcNow - parsed).TotalSeconds < 0
                || !string.Equals(Text(item, "hostname"), Environment.MachineName, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("This node must have a current, matching Cloud heartbeat");
            return item;
        }
        throw new InvalidOperationException("This enrolled node is absent from the current Cloud tenant");
    }

    /// <summary>
    /// Runs on the worker thread: keeps rows whose node_id equals NodeId() and whose game_type is
    /// one of the two handled values, then posts the list to the UI thread. Each label reads name —
    /// status / id.
    /// </summary>
    private void RefreshFleet()
    {
        string nodeId = NodeId();
        List<ServerRow> rows = new List<ServerRow>();
        System.Collections.IEnumerable source = Request("/api/v1/game-servers", null) as System.Collections.IEnumerable;
        if (source == null) throw new InvalidOperationException("Fleet response unavailable");
        foreach (object item in source)
        {
            Dictionary<string, object> d = Map(item);
            if (Text(d, "node_id") != nodeId) continue;
            string type = Text(d, "game_type");
            if (type != "minecraft" && type != "fivem") continue;
            rows.Add(new ServerRow { Id = Text(d, "id"), Data = d, Label = Text(d, "name") + " — " + Text(d, "status") + " / " + Text(d, "id") });
        }
        // BeginInvoke is needed because this runs on a pool thread; the Status call inside is then
        // already on the UI thread.
        if (!IsDisposed) BeginInvoke(new Action(delegate { fleet.DataSource = rows; Status(rows.Count + " canonical server(s) assigned to this node."); }));
    }

    /// <summary>
    /// All inputs are read here on the UI thread before Run. Requires a name of 1 to 100
    /// characters, exactly 64 hex digits after lowercasing, EULA acceptance for indexes 0 and 1, an
    /// x64 OS for index 2, and a URL that ManagedGames.OfficialUrl accepts without an
    /// InvalidOperationException. The confirmation dialog defaults to Cancel.
    /// </summary>
    private void InstallClick(object sender, EventArgs args)
    {
        int selected = profile.SelectedIndex;
        string label = name.Text.Trim();
        string url = artifact.Text.Trim();
        string hash = checksum.Text.Trim().ToLowerInvariant();
        string javaPath = java.Text.Trim();
        int gamePort = (int)port.Value;
        int ram = (int)memory.Value;
        bool accepted = eula.Checked;
        if (label.Length == 0 || label.Length > 100 || !Regex.IsMatch(hash, "^[0-9a-f]{64}$")) { Status("An instance name and exact artifact SHA256 are required."); return; }
        if (selected != 2 && !accepted) { Status("Read and accept the Minecraft EULA before installation."); return; }
        if (selected == 2 && !Environment.Is64BitOperatingSystem) { Status("FiveM's Windows server requires an x64 host."); return; }
        try { ManagedGames.OfficialUrl(url); } catch (InvalidOperationException e) { Status(e.Message); return; }
        if (MessageBox.Show(this, "Create a canonical server and install its verified runtime on " + Environment.MachineName + "?\n\n" +
            label + "\n" + url + "\nSHA256: " + hash + "\n\nA new isolated server directory will be used. This does not start the server.", "Install server", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
        // Worker order: check node, derive the receipt path from the request content, refuse if
        // any receipt marks an earlier attempt, write the creating receipt, create the server,
        // rewrite the receipt with its server and request ids, check node again, then dispatch
        // install.
        Run(delegate
        {
            FreshNode();
            string kind = selected == 0 ? "forge-installer" : (selected == 1 ? "minecraft-jar" : "fivem-7z");
            string game = selected == 2 ? "fivem" : "minecraft";
            Dictionary<string, object> managed = Obj("kind", kind, "url", url, "sha256", hash, "java_exe", javaPath, "java_major", 8,
                "entry_jar", selected == 0 ? "forge-1.12.2-14.23.5.2864.jar" : "server.jar", "accept_eula", accepted);
            Dictionary<string, object> config = Obj("managed_install", managed, "port", gamePort, "ram_mb", ram);
            // The key covers node, name, game and the full config, so identical inputs always map
            // to the same receipt path and a repeated click is stopped on the next line.
            string ledgerKey = Key(Obj("nodeId", NodeId(), "name", label, "game", game, "config", config));
            string receipt = Path.Combine(JournalRoot, "install-" + ledgerKey + ".json");
            if (File.Exists(receipt)) throw new InvalidOperationException("This installation already has a receipt. Refresh the canonical fleet; uncertain delivery requires owner reconciliation before another create.");
            // A different receipt also blocks creation when it belongs to this node and either
            // shares the name ignoring case or is still in the creating state, so changed inputs
            // cannot get around an earlier attempt.
            if (Directory.Exists(JournalRoot)) foreach (string file in Directory.GetFiles(JournalRoot, "install-*.json"))
            {
                Dictionary<string, object> record = ReadJournal(file);
                if (Text(record, "nodeId") == NodeId() && (string.Equals(Text(record, "name"), label, StringComparison.OrdinalIgnoreCase) || Text(record, "state") == "CREATING_UNKNOWN_UNTIL_RESPONSE"))
                    throw new InvalidOperationException("An earlier installation is preserved. Reconcile its canonical server before changing its install inputs.");
            }
            // Written before the create request, so a crash or lost response still leaves a record
            // whose state says the outcome is unknown.
            Journal(receipt, Obj("state", "CREATING_UNKNOWN_UNTIL_RESPONSE", "name", label, "nodeId", NodeId(), "artifactSha256", hash, "at", DateTime.UtcNow.ToString("o")));
            Dictionary<string, object> created = Map(Request("/api/v1/game-servers", Obj("name", label, "game_type", game,
                "version", selected == 0 ? "1.12.2-forge-14.23.5.2864" : "operator-pinned", "node_id", NodeId(), "player_limit", 8,
                "auto_update", false, "restart_on_crash", false, "config", config)));
            string id = Wire.Uuid(Text(created, "id"));
            // A created record bound to another node or game stops the install before any command
            // is sent, leaving the creating receipt in place.
            if (Text(created, "node_id") != NodeId() || Text(created, "game_type") != game) throw new InvalidOperationException("Canonical server response differs from selected target");
            Dictionary<string, object> dispatch = Obj("state", "INSTALL_DISPATCH_UNKNOWN_UNTIL_RESPONSE", "action", "install", "name", label,
                "nodeId", NodeId(), "serverId", id, "requestId", Guid.NewGuid().ToString("D"), "at", DateTime.UtcNow.ToString("o"));
            // This rewrite adds serverId and requestId, which ReconcileControl and ReconcileLast
            // later match on.
            Journal(receipt, dispatch); FreshNode();
            Dispatch(id, "install", receipt, dispatch);
            RefreshFleet(); Status("Install command acknowledged for " + id + ". Refresh to observe the node's real result. A failed or uncertain install is preserved and is never automatically repeated.");
        });
    }

    private ServerRow Selected()
    {
        ServerRow row = fleet.SelectedItem as ServerRow;
        if (row == null) throw new InvalidOperationException("Select a server assigned to this node");
        return row;
    }

    /// <summary>
    /// Refuses files over 64 KiB before reading; content that is not a JSON object reads as an
    /// empty dictionary.
    /// </summary>
    private Dictionary<string, object> ReadJournal(string file) { if (new FileInfo(file).Length > 65536) throw new InvalidOperationException("Command receipt requires local review"); return Map(json.DeserializeObject(File.ReadAllText(file))); }
    /// <summary>
    /// Sends one managed command carrying the receipt's requestId and the expected node id, then
    /// requires the acknowledgment to name the same server, node and op and to carry a command_id
    /// that passes Wire.Uuid. Only then is the receipt marked DISPATCH_ACKNOWLEDGED with that id;
    /// any exception leaves the earlier unknown state on disk.
    /// </summary>
    private void Dispatch(string id, string op, string receipt, Dictionary<string, object> record)
    {
        string request = Wire.Uuid(Text(record, "requestId"));
        Dictionary<string, object> ack = Map(Request("/api/v1/game-servers/" + Wire.Uuid(id) + "/managed-commands",
            Obj("op", op, "request_id", request, "expected_node_id", NodeId())));
        Wire.Uuid(Text(ack, "command_id"));
        if (Text(ack, "server_id") != id || Text(ack, "node_id") != NodeId() || Text(ack, "op") != op)
            throw new InvalidOperationException("Canonical command acknowledgment differs from the reviewed target");
        record["state"] = "DISPATCH_ACKNOWLEDGED"; record["commandId"] = Text(ack, "command_id"); Journal(receipt, record);
    }

    /// <summary>
    /// Returns true when no earlier lifecycle command blocks a new one. It uses the server's
    /// control receipt, otherwise the first install receipt for this server and node; with neither,
    /// it returns true. Otherwise ReconcileFile decides: true once an outcome is known, false while
    /// delivery is unresolved.
    /// </summary>
    private bool ReconcileControl(string id)
    {
        string receipt = Path.Combine(JournalRoot, "control-" + Wire.Uuid(id) + ".json");
        if (!File.Exists(receipt)) { if (Directory.Exists(JournalRoot)) foreach (string file in Directory.GetFiles(JournalRoot, "install-*.json")) { Dictionary<string, object> record = ReadJournal(file); if (Text(record, "serverId") == id && Text(record, "nodeId") == NodeId()) { receipt = file; break; } } if (!File.Exists(receipt)) return true; }
        return ReconcileFile(id, receipt);
    }

    /// <summary>
    /// Among all receipts except the completed- copies, picks the one for this server and node with
    /// the latest write time and reconciles only that one; health receipts count, so a recent
    /// health check may be the one examined.
    /// </summary>
    private void ReconcileLast(string id)
    {
        string newest = null; DateTime time = DateTime.MinValue;
        if (Directory.Exists(JournalRoot)) foreach (string file in Directory.GetFiles(JournalRoot, "*.json"))
        {
            if (Path.GetFileName(file).StartsWith("completed-")) continue;
            Dictionary<string, object> record = ReadJournal(file);
            if (Text(record, "serverId") != id || Text(record, "nodeId") != NodeId()) continue;
            DateTime current = File.GetLastWriteTimeUtc(file); if (current > time) { time = current; newest = file; }
        }
        if (newest == null) { Status("No saved command reference for this server."); return; }
        ReconcileFile(id, newest);
    }

    /// <summary>
    /// Checks the receipt's node, server and action first. An OUTCOME_OBSERVED receipt is reported
    /// from disk with no remote call; otherwise the command is read back by request id. An unknown
    /// outcome returns false and writes nothing. A known outcome needs status succeeded or failed
    /// with result.ok true only for succeeded, and is then saved as a completed- copy and back into
    /// the original receipt.
    /// </summary>
    private bool ReconcileFile(string id, string path)
    {
        Dictionary<string, object> record = ReadJournal(path);
        if (Text(record, "nodeId") != NodeId() || Text(record, "serverId") != id) throw new InvalidOperationException("Local command receipt has a different node binding");
        string request = Wire.Uuid(Text(record, "requestId"));
        if (!new[] { "install", "start", "stop", "health" }.Contains(Text(record, "action"))) throw new InvalidOperationException("Local command receipt has an invalid action");
        if (Text(record, "state") == "OUTCOME_OBSERVED") {
            Wire.Uuid(Text(record, "commandId"));
            Dictionary<string, object> stored = Map(record.ContainsKey("result") ? record["result"] : null);
            if (!stored.ContainsKey("ok") || !(stored["ok"] is bool)) throw new InvalidOperationException("Observed command receipt is incomplete");
            Status("Previously observed node result: " + Text(record, "action") + " / " + Text(stored, "health")); return true;
        }
        Dictionary<string, object> exact = Map(Request("/api/v1/game-servers/" + id + "/managed-requests/" + request, null));
        if (Text(exact, "server_id") != id || Text(exact, "node_id") != NodeId() || Text(exact, "op") != Text(record, "action")) throw new InvalidOperationException("Command readback differs from the saved request");
        string outcomeId = Wire.Uuid(Text(exact, "command_id"));
        // A receipt written before acknowledgment has no commandId, so the ids are compared only
        // when one was recorded.
        if (Text(record, "commandId").Length > 0 && Text(record, "commandId") != outcomeId) throw new InvalidOperationException("Canonical command identity changed");
        if (!exact.ContainsKey("outcome_known") || !(exact["outcome_known"] is bool) || !(bool)exact["outcome_known"]) { Status("Exact command result is " + Text(exact, "status") + ". Delivery remains unresolved; no replacement command was sent."); return false; }
        Dictionary<string, object> result = Map(exact.ContainsKey("result") ? exact["result"] : null);
        if (!result.ContainsKey("ok") || !(result["ok"] is bool) || (!new[] { "succeeded", "failed" }.Contains(Text(exact, "status")) || (bool)result["ok"] != (Text(exact, "status") == "succeeded"))) throw new InvalidOperationException("Canonical command outcome is malformed");
        record["state"] = "OUTCOME_OBSERVED"; record["result"] = result; record["commandId"] = outcomeId;
        // ReconcileLast skips completed- files, so only the rewritten original receipt is found by
        // later lookups.
        Journal(Path.Combine(JournalRoot, "completed-" + request + ".json"), record); Journal(path, record);
        Status("Node result observed: " + Text(record, "action") + " / " + Text(exact, "status") + " / " + Text(result, "health") + ". Gameplay remains unverified."); return true;
    }

    /// <summary>
    /// Health needs no confirmation; start and stop ask first, with Cancel as the default. The
    /// worker re-reads the server and requires node, id, game, name, status and config (compared by
    /// Key hash) to equal the row the user reviewed.
    /// </summary>
    private void Control(string op)
    {
        ServerRow row; try { row = Selected(); } catch (Exception e) { Status(e.Message); return; }
        if (op != "health" && MessageBox.Show(this, op.ToUpperInvariant() + " " + Text(row.Data, "name") + " on this node?", "Existing server control", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
        Run(delegate
        {
            FreshNode();
            Dictionary<string, object> current = Map(Request("/api/v1/game-servers/" + Wire.Uuid(row.Id), null));
            if (Text(current, "node_id") != NodeId() || Text(current, "id") != row.Id || Text(current, "game_type") != Text(row.Data, "game_type") ||
                Text(current, "name") != Text(row.Data, "name") || Key(current.ContainsKey("config") ? current["config"] : null) !=
                Key(row.Data.ContainsKey("config") ? row.Data["config"] : null) || Text(current, "status") != Text(row.Data, "status")) throw new InvalidOperationException("Server changed after review; refresh and confirm the new target");
            string receipt = Path.Combine(JournalRoot, "control-" + Wire.Uuid(row.Id) + ".json");
            // Health is exempt, so a health check can run while a start or stop is still
            // unresolved.
            if (op != "health" && !ReconcileControl(row.Id)) throw new InvalidOperationException("Earlier lifecycle delivery is unresolved; no new command was sent");
            // Start is allowed only from the installed or stopped status read just above.
            if (op == "start" && new[] { "installed", "stopped" }.Contains(Text(current, "status")) == false)
                throw new InvalidOperationException("Wait for the real install result before starting the server");
            if (op == "start")
            {
                // Example: ram_mb 2048 needs at least (2048 + 2048) × 1048576 = 4294967296 free
                // bytes. A missing or non-numeric ram_mb counts as 2048, and values outside 512 to
                // 32768 are refused.
                Dictionary<string, object> telemetry = Inventory.Probe();
                long usable = Convert.ToInt64(telemetry["ram_bytes"]) - Convert.ToInt64(telemetry["ram_used_bytes"]);
                Dictionary<string, object> c = Map(current.ContainsKey("config") ? current["config"] : null);
                long wanted; if (!long.TryParse(Text(c, "ram_mb"), out wanted)) wanted = 2048;
                if (wanted < 512 || wanted > 32768 || usable < (wanted + 2048) * 1048576L) throw new InvalidOperationException("Insufficient observed memory with a 2048 MiB foreground reserve");
            }
            Dictionary<string, object> record = Obj("state", "DISPATCH_UNKNOWN_UNTIL_RESPONSE", "nodeId", NodeId(), "serverId", row.Id,
                "action", op, "requestId", Guid.NewGuid().ToString("D"), "at", DateTime.UtcNow.ToString("o"));
            // Health writes its own receipt so it never overwrites the control- receipt that gates
            // start and stop; each health check replaces the previous health receipt.
            string receiptFile = op == "health" ? Path.Combine(JournalRoot, "health-" + row.Id + ".json") : receipt; Journal(receiptFile, record);
            Dispatch(row.Id, op, receiptFile, record);
            Status(op + " dispatch acknowledged. Check last command result to read the exact canonical outcome before another lifecycle action.");
        });
    }

    /// <summary>
    /// Only a row with game_type "fivem" qualifies. The secret is copied into a local and the box
    /// is cleared before the worker runs; the worker rechecks the server assignment before
    /// ManagedGames.SaveFiveMKey stores it.
    /// </summary>
    private void SaveKey(object sender, EventArgs args)
    {
        try
        {
            ServerRow row = Selected();
            if (Text(row.Data, "game_type") != "fivem") throw new InvalidOperationException("Select the installed FiveM server");
            using (Form prompt = new Form { Text = "Private local Cfx.re key", Width = 600, Height = 180, StartPosition = FormStartPosition.CenterParent })
            using (TextBox secretBox = new TextBox { UseSystemPasswordChar = true, Dock = DockStyle.Top })
            using (Button save = new Button { Text = "Save locally with Windows user protection", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK })
            {
                prompt.Controls.Add(secretBox); prompt.Controls.Add(save);
                if (prompt.ShowDialog(this) == DialogResult.OK)
                {
                    string secret = secretBox.Text;
                    secretBox.Clear();
                    Run(delegate { CheckLocalTarget(row); try { ManagedGames.SaveFiveMKey(row.Id, secret); } finally { secret = null; } Status("FiveM key saved with Windows user protection. It was not sent to Cloud or Runtime."); });
                }
            }
        }
        catch (InvalidOperationException e) { Status(e.Message); }
        catch { Status("Local key save failed; no Cloud secret was stored."); }
    }

    /// <summary>
    /// The dialog filter follows game_type: .jar and .zs files for "minecraft", .zip otherwise.
    /// File names are captured on the UI thread, and the worker rechecks the assignment before
    /// ManagedGames.AddLocalFiles.
    /// </summary>
    private void AddFiles(object sender, EventArgs args)
    {
        try
        {
            ServerRow row = Selected();
            using (OpenFileDialog chooser = new OpenFileDialog
            {
                Multiselect = true,
                Filter = Text(row.Data, "game_type") == "minecraft" ? "Forge mods and CraftTweaker scripts|*.jar;*.zs" : "FiveM resources|*.zip"
            })
            {
                if (chooser.ShowDialog(this) == DialogResult.OK)
                {
                    string[] files = chooser.FileNames;
                    Run(delegate { CheckLocalTarget(row); ManagedGames.AddLocalFiles(row.Id, files); Status("Verified local files added to the stopped managed server. Loader dependencies and agent-player compatibility still require a join test."); });
                }
            }
        }
        catch (InvalidOperationException e) { Status(e.Message); }
        catch { Status("Local file import failed; existing files were preserved."); }
    }
    /// <summary>
    /// Looser than Control's check: the node must be fresh and the server still on this node with
    /// the same game_type, while name, config and status may have changed.
    /// </summary>
    private void CheckLocalTarget(ServerRow row)
    {
        FreshNode();
        Dictionary<string, object> current = Map(Request("/api/v1/game-servers/" + Wire.Uuid(row.Id), null));
        if (Text(current, "node_id") != NodeId() || Text(current, "game_type") != Text(row.Data, "game_type")) throw new InvalidOperationException("Canonical server assignment changed");
    }

    /// <summary>
    /// Opens the ManagedGames.Root folder through the shell only if it exists; no remote call is
    /// made.
    /// </summary>
    private void OpenFolder(object sender, EventArgs args)
    {
        try { string root = ManagedGames.Root(Selected().Id); if (!Directory.Exists(root)) throw new InvalidOperationException("Server has not been installed on this node"); Process.Start(new ProcessStartInfo(root) { UseShellExecute = true }); }
        catch (InvalidOperationException e) { Status(e.Message); }
        catch { Status("Server folder unavailable."); }
    }

    /// <summary>
    /// Id and Data are fields, but Label must be a property because ListBox DisplayMember binds
    /// only to properties.
    /// </summary>
    private sealed class ServerRow { public string Id; public Dictionary<string, object> Data; public string Label { get; set; } }
}
