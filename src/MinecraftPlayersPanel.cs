/*
 * A WinForms panel lets a signed-in cloud owner pick a Minecraft server and a player node, save a
 * player target configuration, and send connect, typed-action and stop requests through the
 * injected Request function. Every button goes through Run, which copies the form fields on the UI
 * thread, disables all buttons and does the work on a thread-pool thread. An epoch counter bumped
 * by SetSession makes in-flight work fail with PLAYER_SESSION_CHANGED when the session changes.
 * Each server, client and account-slot selection has a DPAPI-encrypted journal file holding a
 * stable player id and the last request. Send marks that journal pending before posting, and
 * Observe clears pending only when a receipt reports a known outcome, so an unresolved request
 * blocks any new one. ParseAction checks typed action JSON against fixed key sets and ranges
 * before it is sent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Dramelix.LegacyNode;

public sealed class MinecraftPlayersPanel : UserControl {
    /// <summary>
    /// Request takes an API path and a body, null for reads, and returns the parsed reply that Map
    /// and the IEnumerable casts inspect.
    /// </summary>
    private readonly Func<string,object,object> Request; private readonly Func<string> NodeId;
    private readonly ComboBox servers=new ComboBox{Width=730,DropDownStyle=ComboBoxStyle.DropDownList,DisplayMember="Label"};
    private readonly ComboBox clients=new ComboBox{Width=730,DropDownStyle=ComboBoxStyle.DropDownList,DisplayMember="Label"};
    private readonly ComboBox profile=new ComboBox{Width=400,DropDownStyle=ComboBoxStyle.DropDownList};
    private readonly TextBox host=new TextBox{Width=400}, mods=new TextBox{Width=730}, account=new TextBox{Width=500},
      actionJson=new TextBox{Width=730,Text="{\"type\":\"status\"}"};
    private readonly NumericUpDown port=new NumericUpDown{Minimum=1024,Maximum=65535,Value=25565,Width=120};
    private readonly Label status=new Label{AutoSize=true,MaximumSize=new Size(730,0)};
    /// <summary>
    /// ready is read by worker threads in Check; busy is only touched on the UI thread, in Run and
    /// in the BeginInvoke of its finally. Workers compare epoch with the value captured when they
    /// started.
    /// </summary>
    private readonly List<Button> buttons=new List<Button>(); private volatile bool ready; private bool busy; private int epoch;
    /// <summary>
    /// Copies of the form fields, written by Run on the UI thread before work is queued, so the
    /// worker never reads controls directly.
    /// </summary>
    private Row selectedServer,selectedClient; private string selectedAccount,selectedHost,selectedMods,selectedAction; private int selectedPort,selectedProfile;
    /// <summary>
    /// Builds the form top to bottom, and every Button call routes its action through Run. The
    /// panel starts signed out, so the closing SetSession(false) disables all buttons.
    /// </summary>
    public MinecraftPlayersPanel(Func<string,object,object> request,Func<string> nodeId){
      Request=request;NodeId=nodeId;Dock=DockStyle.Fill;AutoScroll=true;BackColor=Color.FromArgb(18,20,24);ForeColor=Color.Gainsboro;
      var root=new FlowLayoutPanel{Dock=DockStyle.Top,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoSize=true,Padding=new Padding(18)};Controls.Add(root);
      Label(root,"Real Minecraft players — Cloud owner controls");
      Label(root,"Players run on a separately enrolled Windows 10/11 PC with Node 22+ and the player bridge enabled. This Windows 7 connector can host the server, but cannot run Node player clients. Each player needs an authorized Minecraft Java Microsoft account signed in privately on that modern PC.");
      Button(root,"Refresh owned targets",RefreshData);
      Label(root,"Canonical Minecraft server");root.Controls.Add(servers);
      Label(root,"Modern player node (minecraft.players.v1 capability)");root.Controls.Add(clients);
      Label(root,"Server's explicit private/Tailscale IPv4 target");root.Controls.Add(host);root.Controls.Add(port);
      profile.Items.AddRange(new object[]{"Vanilla 1.12.2","Vanilla 1.20.1","Forge 1.12.2 — vanilla registry only"});profile.SelectedIndex=0;root.Controls.Add(profile);
      Label(root,"Reviewed server-only Forge mod IDs, comma-separated; no required client mods/custom registries");root.Controls.Add(mods);
      Button(root,"Save player target configuration",ConfigureTarget);
      Label(root,"Account-slot UUID from the private bridge sign-in kit");root.Controls.Add(account);
      Button(root,"Show private sign-in identifiers",SignInInfo);
      // A null action makes Send post a connect request instead of an action.
      Button(root,"Connect selected real player",delegate { Send(null); });
      Label(root,"Typed action JSON: status / inventory / look / move / chat / dig / place / stop");root.Controls.Add(actionJson);
      // ParseAction runs on the worker against the copied selectedAction, so invalid JSON surfaces
      // as a NodeError message through Run.
      Button(root,"Send typed action",delegate { Send(ParseAction(selectedAction)); });
      Button(root,"Read / reconcile last request",ReadLast);
      Button(root,"Stop selected player",delegate { Send(Wire.Obj("type","stop")); });
      Label(root,"Server chat is untrusted observation and never triggers actions. No slash commands, arbitrary code, automatic retries or reconnects. Move ≤3 seconds; chat ≤100 characters/5 seconds; dig/place require explicit nearby loaded targets and inventory. Heavy client-required modpacks and modern Forge are unsupported. Sessions expire after 10 minutes. Historical receipts do not establish current connection state.");
      root.Controls.Add(status);SetSession(false);
    }
    /// <summary>
    /// Any reply that is not a JSON object, including null, becomes PLAYER_RESPONSE_INVALID, so
    /// callers can index the result without null checks.
    /// </summary>
    private static Dictionary<string,object> Map(object value){var result=value as Dictionary<string,object>;if(result==null)throw new NodeError("PLAYER_RESPONSE_INVALID");return result;}
    private static string Text(Dictionary<string,object> map,string key){return Wire.Text(map,key);}
    /// <summary>
    /// True only for a present boolean true; a missing key, the string "true" or a number all read
    /// as false.
    /// </summary>
    private static bool Flag(Dictionary<string,object> map,string key){object value;return map.TryGetValue(key,out value)&&value is bool&&(bool)value;}
    /// <summary>
    /// Walks from the full path up through each parent to the root and throws if any existing entry
    /// is a reparse point, such as a symbolic link or junction.
    /// </summary>
    private static void NoLink(string path){for(string cur=Path.GetFullPath(path);!string.IsNullOrEmpty(cur);cur=Path.GetDirectoryName(cur)){if((File.Exists(cur)||Directory.Exists(cur))&&(File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0)throw new NodeError("PLAYER_JOURNAL_LINK_REFUSED");}}
    private string JournalRoot{get{return Path.Combine(LegacyNode.DataRoot,"minecraft-players");}}
    public void SetSession(bool value){
      // Calls from other threads are re-posted to the UI thread; BeginInvoke failures are
      // swallowed.
      if(IsDisposed)return; if(InvokeRequired){try{BeginInvoke(new Action<bool>(SetSession),value);}catch{}return;}
      // Incrementing epoch makes the next Check of every queued or running worker throw. Buttons
      // stay disabled while busy; Run's finally later re-enables them from ready.
      Interlocked.Increment(ref epoch);ready=value;foreach(var b in buttons)b.Enabled=value&&!busy;
      // Signing out clears both lists and the account slot, so the next session starts without the
      // previous selections.
      if(!value){servers.DataSource=null;clients.DataSource=null;account.Clear();Message("Sign in with the existing Cloud owner account. No player is started by this tab.");}
    }
    private void Message(string text){if(IsDisposed)return;if(InvokeRequired){try{BeginInvoke(new Action<string>(Message),text);}catch{}return;}status.Text=text;}
    private void Button(Control box,string title,Action action){var b=new Button{Text=title,AutoSize=true};b.Click+=delegate{Run(action);};buttons.Add(b);box.Controls.Add(b);}
    private void Label(Control box,string text){box.Controls.Add(new Label{Text=text,AutoSize=true,MaximumSize=new Size(730,0),Margin=new Padding(0,8,0,4)});}
    private void Run(Action work){
      // Only one operation runs at a time, and a click while busy is ignored without a message.
      if(!ready){Message("Cloud owner sign-in required.");return;}if(busy)return;
      busy=true;foreach(Button b in buttons)b.Enabled=false;int version=epoch;
      selectedServer=servers.SelectedItem as Row;selectedClient=clients.SelectedItem as Row;selectedAccount=account.Text.Trim();selectedHost=host.Text.Trim();selectedPort=(int)port.Value;selectedProfile=profile.SelectedIndex;selectedMods=mods.Text;selectedAction=actionJson.Text;
      ThreadPool.QueueUserWorkItem(delegate {
        // NodeError codes are shown to the user and any other exception gets a generic message;
        // neither path retries.
        try{Check(version);work();Check(version);}catch(NodeError e){Message(e.Code+". Unknown requests are preserved; use Read to reconcile.");}catch{Message("Player operation unavailable. Saved request identities remain preserved; no automatic retry.");}
        finally{if(!IsDisposed){try{BeginInvoke(new Action(delegate{busy=false;foreach(Button b in buttons)b.Enabled=ready;}));}catch{}}}
      });
    }
    private void Check(int version){if(!ready||epoch!=version)throw new NodeError("PLAYER_SESSION_CHANGED");}
    /// <summary>
    /// Every owner operation starts here; the role must be exactly owner, and id and tenant_id go
    /// through Wire.Uuid before the map is returned.
    /// </summary>
    private Dictionary<string,object> Me(){int version=epoch;Check(version);var me=Map(Request("/api/v1/auth/me",null));Check(version);
      if(Text(me,"role")!="owner")throw new NodeError("PLAYER_OWNER_REQUIRED");Wire.Uuid(Text(me,"id"));Wire.Uuid(Text(me,"tenant_id"));return me;}
    /// <summary>
    /// Keeps only servers whose game_type is minecraft and nodes whose labels object has
    /// minecraft.players.v1 set to boolean true. A labels value that is not an object skips the
    /// node.
    /// </summary>
    private void RefreshData(){int version=epoch;Me();var discoveredServers=new List<Row>();var discoveredClients=new List<Row>();
      var serverList=Request("/api/v1/game-servers",null) as System.Collections.IEnumerable;Check(version);var nodeList=Request("/api/v1/nodes",null) as System.Collections.IEnumerable;Check(version);
      // If either reply is not enumerable, the refresh aborts without touching the combo boxes.
      if(serverList==null||nodeList==null)throw new NodeError("PLAYER_TARGETS_UNAVAILABLE");
      foreach(var raw in serverList){var item=Map(raw);if(Text(item,"game_type")=="minecraft")discoveredServers.Add(new Row{Id=Wire.Uuid(Text(item,"id")),Data=item,Label=Text(item,"name")+" / "+Text(item,"id")+" / host "+Text(item,"node_id")});}
      foreach(var raw in nodeList){var item=Map(raw);object labels;if(item.TryGetValue("labels",out labels)&&labels is Dictionary<string,object>&&Flag(Map(labels),"minecraft.players.v1"))discoveredClients.Add(new Row{Id=Wire.Uuid(Text(item,"id")),Data=item,Label=Text(item,"hostname")+" / "+Text(item,"status")+" / "+Text(item,"id")});}
      // The lists are applied only if the session and epoch still match the start of the refresh,
      // otherwise they are dropped silently. For example, a sign-out mid-refresh bumps epoch, so
      // the old owner's targets never appear.
      if(!IsDisposed)BeginInvoke(new Action(delegate{if(ready&&epoch==version){servers.DataSource=discoveredServers;clients.DataSource=discoveredClients;Message(discoveredServers.Count+" owned Minecraft server(s), "+discoveredClients.Count+" configured modern player node(s). No registry row is reported as a joined player.");}}));
    }
    /// <summary>
    /// Label is a property because the combo boxes bind DisplayMember to it. Id is the UUID from
    /// the registry entry and Data is that entry.
    /// </summary>
    private sealed class Row{public string Id;public Dictionary<string,object> Data;public string Label{get;set;}}
    private Row Server(){if(selectedServer==null)throw new NodeError("PLAYER_SERVER_REQUIRED");return selectedServer;}
    private Row Client(){if(selectedClient==null)throw new NodeError("PLAYER_CLIENT_REQUIRED");return selectedClient;}
    /// <summary>
    /// Only identifiers are shown, and the account slot must pass Wire.Uuid or no message is built.
    /// </summary>
    private void SignInInfo(){var me=Me();Message("On the selected modern PC, open the bridge kit's private login.ps1: Cloud tenant "+Text(me,"tenant_id")+"; owner user "+Text(me,"id")+"; account slot "+Wire.Uuid(selectedAccount)+". Enter Microsoft device codes only in its private terminal/browser. No code or token belongs here.");}
    private void ConfigureTarget(){
      var me=Me();var server=Server();
      // Scans every journal in the folder, not only the one for the current selection, so any
      // client or slot paired with this server and owner is checked.
      foreach(string file in Directory.Exists(JournalRoot)?Directory.GetFiles(JournalRoot,"*.dpapi"): new string[0]){var prior=Load(file);
        if(Text(prior,"tenant_id")==Text(me,"tenant_id")&&Text(prior,"owner_id")==Text(me,"id")&&Text(prior,"server_id")==server.Id){
          object rv;var receipt=prior.TryGetValue("receipt",out rv)?rv as Dictionary<string,object>:null;var priorResult=receipt!=null&&receipt.TryGetValue("result",out rv)?rv as Dictionary<string,object>:null;
          // Reconfiguring is refused while any matching journal is pending or its cached receipt
          // result reports connected true.
          if(Flag(prior,"pending")||(priorResult!=null&&Flag(priorResult,"connected")))throw new NodeError("PLAYER_STOP_AND_RECONCILE_BEFORE_RECONFIGURE");}}
      // Profile index 0 gives vanilla 1.12.2, 1 gives vanilla 1.20.1, and 2 gives
      // forge1-vanilla-registry on 1.12.2.
      string gameVersion=selectedProfile==1?"1.20.1":"1.12.2",profileId=selectedProfile==2?"forge1-vanilla-registry":"vanilla";
      // Blank entries are dropped: "a, ,b" yields [a, b], and an empty box yields an empty array.
      var mods=new List<string>();foreach(string raw in selectedMods.Split(',')){string value=raw.Trim();if(value.Length>0)mods.Add(value);}
      var target=Wire.Obj("host",selectedHost,"port",selectedPort,"version",gameVersion,"profile",profileId,"server_only_mods",mods.ToArray(),"online_mode",true);
      // expected_server_node_id carries the host node recorded at refresh time.
      int version=epoch;Check(version);var result=Map(Request("/api/v1/game-servers/"+server.Id+"/players/configure",Wire.Obj("expected_server_node_id",Wire.Uuid(Text(server.Data,"node_id")),"target",target)));Check(version);
      // The reply must echo the same server and host node and must not report that a game or
      // player started.
      if(Text(result,"server_id")!=server.Id||Text(result,"node_id")!=Text(server.Data,"node_id")||Flag(result,"game_started")||Flag(result,"player_connected"))throw new NodeError("PLAYER_CONFIGURATION_MISMATCH");
      Message("Player target metadata saved. No game or player was started. Refresh targets before connecting.");
    }
    /// <summary>
    /// Tenant, owner, server, client and slot are joined with colons and hashed, so each
    /// combination gets its own journal file.
    /// </summary>
    private string SessionFile(Dictionary<string,object> me,Row server,Row client,string slot){string key=Text(me,"tenant_id")+":"+Text(me,"id")+":"+server.Id+":"+client.Id+":"+slot;return Path.Combine(JournalRoot,Wire.Sha(Encoding.UTF8.GetBytes(key))+".dpapi");}
    /// <summary>
    /// Encrypts the JSON with DPAPI for the current Windows user, writes it to a uniquely named
    /// temp file with write-through and a flushed stream, then moves it into place with
    /// File.Replace or File.Move. NoLink is checked again just before that final step.
    /// </summary>
    private void Save(string file,object value){NoLink(file);Directory.CreateDirectory(JournalRoot);byte[] plain=Encoding.UTF8.GetBytes(Wire.Json(value)),cipher=ProtectedData.Protect(plain,null,DataProtectionScope.CurrentUser);string tmp=file+"."+Guid.NewGuid().ToString("N")+".tmp";using(var stream=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){stream.Write(cipher,0,cipher.Length);stream.Flush(true);}NoLink(file);if(File.Exists(file))File.Replace(tmp,file,null);else File.Move(tmp,file);}
    /// <summary>
    /// A missing file returns null, and files over 64 KiB are refused before decryption.
    /// </summary>
    private Dictionary<string,object> Load(string file){NoLink(file);if(!File.Exists(file))return null;if(new FileInfo(file).Length>65536)throw new NodeError("PLAYER_JOURNAL_INVALID");return Map(Wire.Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file),null,DataProtectionScope.CurrentUser))));}
    private Dictionary<string,object> Record(Dictionary<string,object> me,Row server,Row client,string slot,string file){
      // The first use of a selection creates and saves a record with a fresh random player_id,
      // which then stays fixed for that selection.
      var record=Load(file);if(record==null){record=Wire.Obj("tenant_id",Text(me,"tenant_id"),"owner_id",Text(me,"id"),"server_id",server.Id,"client_node_id",client.Id,"account_id",slot,"player_id",Guid.NewGuid().ToString("D"));Save(file,record);}
      // A journal whose stored scope differs from the selection it was looked up by is refused,
      // not reused.
      if(Text(record,"tenant_id")!=Text(me,"tenant_id")||Text(record,"owner_id")!=Text(me,"id")||Text(record,"server_id")!=server.Id||Text(record,"client_node_id")!=client.Id||Text(record,"account_id")!=slot)throw new NodeError("PLAYER_JOURNAL_SCOPE_CHANGED");
      Wire.Uuid(Text(record,"player_id"));return record;        
    }
    private void ReadLast(){
      // Read never creates a journal; with none saved it only reports that.
      var me=Me();var server=Server();var client=Client();string slot=Wire.Uuid(selectedAccount),file=SessionFile(me,server,client,slot);var prior=Load(file);if(prior==null){Message("No saved request for this player selection.");return;}
      var record=Record(me,server,client,slot,file);Reconcile(record,file);
    }
    private void Send(Dictionary<string,object> action){
      var me=Me();var server=Server();var client=Client();string slot=Wire.Uuid(selectedAccount),file=SessionFile(me,server,client,slot);var record=Record(me,server,client,slot,file);
      // A pending earlier request must first resolve to a known outcome; while it stays unknown,
      // nothing new is posted.
      if(Flag(record,"pending")&&!Reconcile(record,file))throw new NodeError("PLAYER_PREVIOUS_EFFECT_UNKNOWN");
      // Re-reads the server so that a changed game type or host node is caught before the journal
      // is touched.
      int version=epoch;Check(version);var target=Map(Request("/api/v1/game-servers/"+server.Id,null));Check(version);
      if(Text(target,"id")!=server.Id||Text(target,"game_type")!="minecraft"||Text(target,"node_id")!=Text(server.Data,"node_id"))throw new NodeError("PLAYER_SERVER_CHANGED");
      string op=action==null?"connect":"action",requestId=Guid.NewGuid().ToString("D");
      // The journal is marked pending with the new request id before posting, so if the post fails
      // or its reply is lost, the next Send or Read reconciles that id rather than sending
      // another. The old command_id and receipt are cleared because they belong to the previous
      // request.
      record["request_id"]=requestId;record["op"]=op;record["pending"]=true;record.Remove("command_id");record.Remove("receipt");Save(file,record); 
      var body=Wire.Obj("request_id",requestId,"client_node_id",client.Id,"expected_server_node_id",Wire.Uuid(Text(target,"node_id")),"player_id",Text(record,"player_id"),"account_id",slot,"op",op);
      if(action!=null)body["action"]=action;Check(version);var reply=Map(Request("/api/v1/game-servers/"+server.Id+"/players/commands",body));Check(version);
      // The immediate reply is checked the same way as a later read and may leave the record
      // pending.
      Observe(record,reply,file);Message("Request "+requestId+" saved. Use Read to observe the actual node result. Player: "+Text(record,"player_id"));
    }
    private bool Reconcile(Dictionary<string,object> record,string file){
      // When not pending, a record with no request_id has nothing to reconcile. Otherwise its
      // cached receipt is checked again and shown, and a missing or invalid receipt throws.
      if(!Flag(record,"pending")){if(Text(record,"request_id").Length==0)return true;object receipt;if(!record.TryGetValue("receipt",out receipt)||!(receipt is Dictionary<string,object>)||!Observe(record,Map(receipt),file))throw new NodeError("PLAYER_CACHED_RECEIPT_INVALID");Message("Known historical player command result: "+Wire.Json(receipt));return true;}
      int version=epoch;Check(version);
      // Each id taken from the journal passes through Wire.Uuid before it goes into the path.
      string path="/api/v1/game-servers/"+Wire.Uuid(Text(record,"server_id"))+"/players/"+Wire.Uuid(Text(record,"player_id"))+"/requests/"+Wire.Uuid(Text(record,"request_id"));
      var reply=Map(Request(path,null));Check(version);
      // Returns false while the outcome is unknown, which Send treats as blocking.
      bool known=Observe(record,reply,file);Message(known?"Known historical player command result: "+Wire.Json(reply):"Outcome is unresolved. Original request remains blocked; no replacement was posted.");return known;
    }
    private bool Observe(Dictionary<string,object> record,Dictionary<string,object> reply,string file){
      // The reply must match the record's server, player, client node and op.
      if(Text(reply,"server_id")!=Text(record,"server_id")||Text(reply,"player_id")!=Text(record,"player_id")||Text(reply,"client_node_id")!=Text(record,"client_node_id")||Text(reply,"op")!=Text(record,"op"))throw new NodeError("PLAYER_RECEIPT_SCOPE_MISMATCH");
      // The first command_id seen is remembered, and a later reply carrying a different one is
      // refused.
      string commandId=Wire.Uuid(Text(reply,"command_id"));if(Text(record,"command_id").Length>0&&Text(record,"command_id")!=commandId)throw new NodeError("PLAYER_RECEIPT_ID_CHANGED");
      // status must be one of five fixed values, and outcome_known must be a real boolean.
      string stateName=Text(reply,"status");if(Array.IndexOf(new[]{"pending","acked","UNKNOWN_EFFECT","succeeded","failed"},stateName)<0||!reply.ContainsKey("outcome_known")||!(reply["outcome_known"] is bool))throw new NodeError("PLAYER_RECEIPT_INVALID");
      bool outcomeKnown=Flag(reply,"outcome_known");object resultValue;var result=reply.TryGetValue("result",out resultValue)?resultValue as Dictionary<string,object>:null;
      // A known outcome needs a result with a boolean ok that agrees with status: succeeded needs
      // ok true, failed needs ok false, and any other status with outcome_known true throws. For
      // example, acked with outcome_known true is always rejected.
      if(outcomeKnown&&(result==null||!result.ContainsKey("ok")||!(result["ok"] is bool)||(stateName=="succeeded"?!(bool)result["ok"]:stateName=="failed"?(bool)result["ok"]:true)))throw new NodeError("PLAYER_RECEIPT_INVALID");
      // An unknown outcome keeps the record pending and stores the command id only the first time.
      if(!outcomeKnown){if(Text(record,"command_id").Length==0){record["command_id"]=commandId;Save(file,record);}return false;}
      // A known outcome clears pending and caches the full reply as the receipt for later reads.
      record["command_id"]=commandId;record["pending"]=false;record["receipt"]=reply;Save(file,record);return true;
    }
    /// <summary>
    /// Accepts only finite int, long, double or decimal values; booleans, strings and missing keys
    /// are rejected.
    /// </summary>
    private static double Number(Dictionary<string,object> a,string key){object value;if(!a.TryGetValue(key,out value)||value is bool||!(value is int||value is long||value is double||value is decimal))throw new NodeError("PLAYER_ACTION_INVALID");double n=Convert.ToDouble(value);if(double.IsNaN(n)||double.IsInfinity(n))throw new NodeError("PLAYER_ACTION_INVALID");return n;}
    /// <summary>
    /// Requires exactly the listed keys: the count must match and each name must be present, so
    /// extra fields are refused.
    /// </summary>
    private static void Keys(Dictionary<string,object> a,params string[] keys){if(a.Count!=keys.Length)throw new NodeError("PLAYER_ACTION_INVALID");foreach(string key in keys)if(!a.ContainsKey(key))throw new NodeError("PLAYER_ACTION_INVALID");}
    private static Dictionary<string,object> ParseAction(string text){
      // Text over 2048 characters is refused before parsing.
      if(text==null||text.Length>2048)throw new NodeError("PLAYER_ACTION_INVALID");var a=Map(Wire.Parse(text));string type=Text(a,"type");
      if(type=="status"||type=="inventory"||type=="stop"){Keys(a,"type");return a;}
      // Absolute yaw may not exceed 2π, and absolute pitch may not exceed π/2.
      if(type=="look"){Keys(a,"type","yaw","pitch");if(Math.Abs(Number(a,"yaw"))>Math.PI*2||Math.Abs(Number(a,"pitch"))>Math.PI/2)throw new NodeError("PLAYER_ACTION_INVALID");return a;}
      // duration_ms must be a whole number from 50 to 3000. For example, 1500 passes, 1500.5 fails
      // because the int cast no longer equals it, and 40 fails the lower bound.
      if(type=="move"){Keys(a,"type","direction","duration_ms");int ms=(int)Number(a,"duration_ms");if(ms!=Number(a,"duration_ms")||ms<50||ms>3000||Array.IndexOf(new[]{"forward","back","left","right","jump","sneak"},Text(a,"direction"))<0)throw new NodeError("PLAYER_ACTION_INVALID");return a;}
      // Chat must be 1 to 100 characters, must not start with / after leading whitespace, and may
      // not contain control characters, DEL or the Unicode line and paragraph separators.
      if(type=="chat"){Keys(a,"type","text");string chat=Text(a,"text");if(chat.Length<1||chat.Length>100||chat.TrimStart().StartsWith("/"))throw new NodeError("PLAYER_ACTION_INVALID");foreach(char ch in chat)if(ch<32||ch==127||ch=='\u2028'||ch=='\u2029')throw new NodeError("PLAYER_ACTION_INVALID");return a;}
      // dig needs exactly x, y and z; place also needs a face from six directions and an item_name
      // of 1 to 64 lowercase letters, digits or underscores. Coordinates must be whole numbers
      // with absolute value at most 30,000,000, and y must lie from -64 to 319.
      if(type=="dig"||type=="place"){Keys(a,type=="dig"?new[]{"type","x","y","z"}:new[]{"type","x","y","z","face","item_name"});if(type=="place"&&(Array.IndexOf(new[]{"up","down","north","south","east","west"},Text(a,"face"))<0||!Regex.IsMatch(Text(a,"item_name"),"^[a-z0-9_]{1,64}$")))throw new NodeError("PLAYER_ACTION_INVALID");foreach(string key in new[]{"x","y","z"}){double v=Number(a,key);if(v!=Math.Truncate(v)||Math.Abs(v)>30000000||(key=="y"&&(v<-64||v>319)))throw new NodeError("PLAYER_ACTION_INVALID");}return a;}
      // Any type not matched above is unsupported.
      throw new NodeError("PLAYER_ACTION_UNSUPPORTED");
    }
}
