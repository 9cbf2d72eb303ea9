/*
 * A Windows Forms panel that lets a signed-in owner read an enrolled node's status, processes and
 * services, and send service, process-stop and reboot requests through a caller-supplied request
 * function. Each request is first saved as a local JSON receipt, with changes and reads in
 * separate per-node files, then sent, then updated with the acknowledged command id.
 * Reconciliation later reads the server's outcome back into that receipt. A change whose outcome
 * stays unknown blocks further changes until it resolves or the owner accepts a fresh status
 * observation. A busy flag allows one background operation at a time, and an epoch counter bumped
 * by SetSession lets late results from an older session be dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
namespace Dramelix.LegacyNode {
 /// <summary>
 /// The request delegate is called with an API path and a body; this code passes null as the body
 /// for every read-back and listing call.
 /// </summary>
 public sealed class SystemPanel:UserControl{
  /// <summary>
  /// busy is 0 or 1 and is only claimed or released through Interlocked. epoch changes on every
  /// SetSession, so a worker compares the generation it captured to detect a session change.
  /// processesObserved is the time the current process inventory counts from, used by the 30-second
  /// freshness rule.
  /// </summary>
  readonly Func<string,object,object> request;readonly Func<string> nodeId;readonly Action pauseUserAgent;DateTime processesObserved;int busy;int epoch;bool sessionReady;
  /// <summary>
  /// Allowlist of the eight operation names a saved receipt may carry; a receipt naming any other
  /// op fails binding checks in ReconcileFile and ValidateUnknown.
  /// </summary>
  static bool Operation(string op){return op=="status" || op=="processes" || op=="services" || op=="service_start" || op=="service_stop" || op=="service_restart" || op=="process_stop" || op=="reboot";}
  /// <summary>
  /// With no selection this falls back to the local node id. The value is normalized through
  /// Wire.Uuid before use, both as a file-name component and in comparisons with receipt fields.
  /// </summary>
  string TargetId{get{Target t=nodes.SelectedItem as Target;return Wire.Uuid(t==null?nodeId():t.Id);}}
  /// <summary>
  /// Confirmation is an exact, case-sensitive string comparison against this value; with no
  /// selection it is the local machine name.
  /// </summary>
  string TargetHost{get{Target t=nodes.SelectedItem as Target;return t==null?Environment.MachineName:t.Host;}}
  readonly Label status=new Label{AutoSize=true,MaximumSize=new Size(760,0)};readonly TextBox confirm=new TextBox{Width=400};readonly TextBox service=new TextBox{Width=400,Text="DramelixNodeWorker"};
  readonly ComboBox nodes=new ComboBox{Width=680,DropDownStyle=ComboBoxStyle.DropDownList};readonly ComboBox processes=new ComboBox{Width=680,DropDownStyle=ComboBoxStyle.DropDownList};
  /// <summary>
  /// Inputs are laid out top-down in one auto-sized panel. The final SetSession(false) leaves every
  /// input disabled until the host reports a signed-in session.
  /// </summary>
  public SystemPanel(Func<string,object,object> api,Func<string> node,Action pause){request=api;nodeId=node;pauseUserAgent=pause;Dock=DockStyle.Fill;AutoScroll=true;BackColor=Color.FromArgb(18,20,24);ForeColor=Color.Gainsboro;FlowLayoutPanel panel=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(18)};Controls.Add(panel);panel.Controls.Add(new Label{AutoSize=true,MaximumSize=new Size(760,0),Text="Machine control is an explicit owner setup. The boot broker runs as SYSTEM; game and WorkForce code runs in a separate LocalService worker. Desktop/file access uses the visible signed-in user helper. Ordinary enrollment does not enable administrator control."});
   // The user agent is paused before the same executable is relaunched with the runas verb, which
   // raises the Windows elevation prompt. Any exception, including a cancelled prompt, only
   // updates the status text; nothing is retried.
   Button services=new Button{Text="Set up machine services — Windows UAC and fresh owner sign-in",AutoSize=true};services.Click+=delegate{try{pauseUserAgent();Process.Start(new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath,"--service-setup"){UseShellExecute=true,Verb="runas"});status.Text="Visible Windows elevation and a separate owner sign-in are required. Existing node identity is preserved; setup rotates its credential without creating a new node.";}catch{status.Text="Machine setup was not started or Windows elevation was cancelled. No automatic retry.";}};panel.Controls.Add(services);
   panel.Controls.Add(nodes);Button choose=new Button{Text="Select an enrolled system node",AutoSize=true};
   // The node list is fetched off the UI thread. If the response is not enumerable, the foreach
   // over null throws, and the empty catch silently drops that failure along with any parsing
   // error.
   choose.Click+=delegate{int generation=epoch;ThreadPool.QueueUserWorkItem(delegate{try{IEnumerable enumerable=request("/api/v1/nodes",null) as IEnumerable;List<Target> targets=new List<Target>();foreach(object item in enumerable){Dictionary<string,object> map=Wire.Map(item);targets.Add(new Target{Id=Wire.Uuid(Wire.Text(map,"id")),Host=Wire.Text(map,"hostname")});}
    // The list is applied only if no SetSession happened since the click and the session is still
    // signed in. Selecting index 0 raises SelectedIndexChanged, which clears the process selector.
    if(!IsDisposed)BeginInvoke(new Action(delegate{if(generation!=epoch || !sessionReady)return;nodes.Items.Clear();foreach(Target target in targets)nodes.Items.Add(target);if(nodes.Items.Count>0)nodes.SelectedIndex=0;}));}catch{}});};panel.Controls.Add(choose);
   // Each button's delegate captures the op of its own iteration. Reads send an empty argument
   // object and need no hostname confirmation.
   foreach(string op in new[]{"status","processes","services"}){Button b=new Button{Text="Read "+op,AutoSize=true};b.Click+=delegate{Dispatch(op,Wire.Obj());};panel.Controls.Add(b);}
   panel.Controls.Add(new Label{Text="Locally registered service name",AutoSize=true});panel.Controls.Add(service);
   panel.Controls.Add(new Label{Text="Type this node's exact hostname before a system change",AutoSize=true});panel.Controls.Add(confirm);
   // Every change button requires the typed confirmation to equal the selected host first. Reboot
   // sends no arguments, while service operations send the trimmed service name.
   foreach(string op in new[]{"service_start","service_stop","service_restart","reboot"}){Button b=new Button{Text=op.Replace('_',' '),AutoSize=true};b.Click+=delegate{if(confirm.Text!=TargetHost){status.Text="Exact selected node hostname confirmation is required.";return;}Dispatch(op,op=="reboot"?Wire.Obj():Wire.Obj("service_name",service.Text.Trim()));};panel.Controls.Add(b);}
   panel.Controls.Add(new Label{Text="Owned worker process — Read processes, then read its exact outcome",AutoSize=true});panel.Controls.Add(processes);
   // The hostname check throws NodeError so that it shares the same status message as a stale or
   // missing selection from ProcessArgs. Only NodeError is caught here.
   Button stop=new Button{Text="Stop selected owned worker process",AutoSize=true};stop.Click+=delegate{try{ if(confirm.Text!=TargetHost)throw new NodeError("EXACT_HOSTNAME_CONFIRMATION_REQUIRED");Dispatch("process_stop",ProcessArgs());}catch(NodeError x){status.Text=x.Code+". Read fresh process inventory before selecting a target.";}};panel.Controls.Add(stop);
   // Switching nodes resets processesObserved to MinValue, so ProcessArgs refuses every stop until
   // a new inventory for the new node is observed.
   nodes.SelectedIndexChanged+=delegate{processes.Items.Clear();processesObserved=DateTime.MinValue;};
   Button read=new Button{Text="Read exact last system outcomes",AutoSize=true};read.Click+=ReconcileClick;panel.Controls.Add(read);
   Button accept=new Button{Text="Accept inspected uncertain system state",AutoSize=true};accept.Click+=AcceptInspectedClick;panel.Controls.Add(accept);
   panel.Controls.Add(new Label{AutoSize=true,MaximumSize=new Size(760,0),Text="For an UNKNOWN system change: read fresh status after inspecting the node, then type its exact hostname and explicitly accept that observed state. The earlier command stays UNKNOWN and is never repeated."});panel.Controls.Add(status);SetSession(false);
  }
  /// <summary>
  /// Recurses through nested containers. Only buttons, text boxes and combo boxes change state;
  /// labels stay enabled.
  /// </summary>
  void EnableActions(Control parent,bool enabled){foreach(Control child in parent.Controls){if(child is Button || child is TextBox || child is ComboBox)child.Enabled=enabled;EnableActions(child,enabled);}}
  /// <summary>
  /// epoch is bumped before anything else, so workers already in flight see a mismatch and discard
  /// their results. Inputs stay disabled while busy is set even after sign-in. Signing out clears
  /// the selectors, the inventory time and the typed confirmation.
  /// </summary>
  public void SetSession(bool ready){Interlocked.Increment(ref epoch);sessionReady=ready;EnableActions(this,ready && Interlocked.CompareExchange(ref busy,0,0)==0);if(!ready){nodes.Items.Clear();processes.Items.Clear();processesObserved=DateTime.MinValue;confirm.Clear();AutoScrollPosition=Point.Empty;status.Text="Sign in to manage enrolled nodes.";}}
  /// <summary>
  /// The selection must belong to the currently selected node and be at most 30 seconds old,
  /// measured from processesObserved. For example, an inventory observed at 12:00:00 and clicked at
  /// 12:00:31 is rejected. A timestamp in the future is also rejected. pid, start ticks and
  /// executable hash together identify one exact process instance.
  /// </summary>
  Dictionary<string,object> ProcessArgs(){ProcessTarget target=processes.SelectedItem as ProcessTarget;if(target==null || target.Node!=TargetId || (DateTime.UtcNow-processesObserved).TotalSeconds>30 || processesObserved>DateTime.UtcNow)throw new NodeError("FRESH_OWNED_PROCESS_SELECTION_REQUIRED");return Wire.Obj("pid",target.Pid,"start_ticks",target.Ticks,"exe_sha256",target.Hash);}
  /// <summary>
  /// The record must be an observed processes read for this node. Freshness counts from the earlier
  /// of the request time and the observation time: requested 12:00:00 and observed 12:00:05 counts
  /// from 12:00:00. At most 1024 entries are read. Only entries flagged registered_worker_process
  /// become targets, and one malformed flagged entry rejects the whole inventory. The selector is
  /// replaced only after every check passes.
  /// </summary>
  void ObserveProcesses(string id,Dictionary<string,object> record){if(Wire.Text(record,"node_id")!=id || Wire.Text(record,"op")!="processes" || Wire.Text(record,"state")!="OUTCOME_OBSERVED")throw new NodeError("PROCESS_INVENTORY_BINDING_INVALID");DateTime requestedAt,observedAt;if(!DateTime.TryParse(Wire.Text(record,"observed_at"),null,System.Globalization.DateTimeStyles.RoundtripKind,out observedAt) || !DateTime.TryParse(Wire.Text(record,"at"),null,System.Globalization.DateTimeStyles.RoundtripKind,out requestedAt))throw new NodeError("FRESH_PROCESS_INVENTORY_REQUIRED");observedAt=observedAt.ToUniversalTime();requestedAt=requestedAt.ToUniversalTime();if(requestedAt<observedAt)observedAt=requestedAt;if(observedAt>DateTime.UtcNow || (DateTime.UtcNow-observedAt).TotalSeconds>30)throw new NodeError("FRESH_PROCESS_INVENTORY_REQUIRED");Dictionary<string,object> result=Wire.Map(record["result"]);if(!result.ContainsKey("ok") || !(result["ok"] is bool) || !(bool)result["ok"] || !result.ContainsKey("processes"))throw new NodeError("PROCESS_INVENTORY_INVALID");IEnumerable values=result["processes"] as IEnumerable;if(values==null)throw new NodeError("PROCESS_INVENTORY_INVALID");List<ProcessTarget> targets=new List<ProcessTarget>();int count=0;foreach(object item in values){if(++count>1024)throw new NodeError("PROCESS_INVENTORY_LIMIT");Dictionary<string,object> map=Wire.Map(item);if(map.ContainsKey("registered_worker_process") && map["registered_worker_process"] is bool && (bool)map["registered_worker_process"]){object pidValue;long ticks;if(!map.TryGetValue("pid",out pidValue) || !(pidValue is int) || (int)pidValue<=4 || !long.TryParse(Wire.Text(map,"start_ticks"),out ticks) || ticks<=0 || !System.Text.RegularExpressions.Regex.IsMatch(Wire.Text(map,"exe_sha256"),"^[a-f0-9]{64}$"))throw new NodeError("PROCESS_INVENTORY_INVALID");targets.Add(new ProcessTarget{Node=id,Pid=(int)pidValue,Ticks=ticks.ToString(),Hash=Wire.Text(map,"exe_sha256"),Name=Wire.Text(map,"name")});}}processes.Items.Clear();foreach(ProcessTarget target in targets)processes.Items.Add(target);processesObserved=observedAt;if(processes.Items.Count>0)processes.SelectedIndex=0;}
  /// <summary>
  /// Both receipts for the selected node are reconciled on a worker thread. A resolved processes
  /// read is then fed to ObserveProcesses on the UI thread, but only if the same node is still
  /// selected. The change result is shown only when the change resolved. busy is released before
  /// marshalling back, and inputs are re-enabled even when the message is dropped because the
  /// session changed.
  /// </summary>
  void ReconcileClick(object sender,EventArgs args){string selected;try{selected=TargetId;}catch{status.Text="Select an enrolled node first.";return;}if(Interlocked.CompareExchange(ref busy,1,0)!=0)return;EnableActions(this,false);int generation=epoch;ThreadPool.QueueUserWorkItem(delegate{string message;Dictionary<string,object> inventory=null;try{bool complete=Reconcile(selected);string readPath=ReadReceipt(selected);bool readResult=ReconcileFile(selected,readPath);if(File.Exists(readPath)&& readResult){Dictionary<string,object> saved=Wire.Map(Wire.Parse(File.ReadAllText(readPath)));if(Wire.Text(saved,"op")=="processes")inventory=saved;}message=(complete?"Saved system change resolved. ":"Saved system change remains UNKNOWN; its mutation fence is preserved. ")+(File.Exists(readPath)?"Read result: "+(readResult?File.ReadAllText(readPath):"pending/unknown"):"")+(File.Exists(Receipt(selected))&&complete?" Change result: "+File.ReadAllText(Receipt(selected)):"");}catch(NodeError x){message=x.Code+". Existing receipt preserved.";}catch{message="System outcome unavailable; existing receipt preserved.";}Interlocked.Exchange(ref busy,0);if(!IsDisposed)try{BeginInvoke(new Action(delegate{EnableActions(this,sessionReady);if(generation!=epoch || !sessionReady)return;status.Text=message;if(inventory!=null){try{if(TargetId==selected)ObserveProcesses(selected,inventory);}catch(NodeError x){status.Text=x.Code+". Read fresh processes to populate the selector.";}}}));}catch{}});}
  /// <summary>
  /// There is one change receipt per node, so only the most recent change is tracked here; earlier
  /// ones go to history via ArchiveMutation.
  /// </summary>
  string Receipt(string id){return Path.Combine(Path.Combine(LegacyNode.DataRoot,"system-control"),Wire.Uuid(id)+".json");}
  /// <summary>
  /// There is one read receipt per node, overwritten by each status, processes or services read.
  /// </summary>
  string ReadReceipt(string id){return Path.Combine(Path.Combine(LegacyNode.DataRoot,"system-read"),Wire.Uuid(id)+".json");}
  /// <summary>
  /// The record is written to a unique temp file with CreateNew and WriteThrough and flushed to
  /// disk before it replaces the target. Readers therefore see either the complete old file or the
  /// complete new one. No backup file is kept on replace.
  /// </summary>
  void Save(string path,Dictionary<string,object> record){Directory.CreateDirectory(Path.GetDirectoryName(path));byte[] value=Encoding.UTF8.GetBytes(Wire.Json(record));string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";using(FileStream stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){stream.Write(value,0,value.Length);stream.Flush(true);}if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
  bool Reconcile(string id){return ReconcileFile(id,Receipt(id));}
  /// <summary>
  /// Returns true when the receipt is resolved and false when the server still reports the outcome
  /// as unknown. A missing file counts as resolved. Files over 16384 bytes, or files bound to
  /// another node or an unlisted op, throw.
  /// </summary>
  bool ReconcileFile(string id,string file){if(!File.Exists(file))return true;if(new FileInfo(file).Length>16384)throw new NodeError("SYSTEM_RECEIPT_INVALID");Dictionary<string,object> saved=Wire.Map(Wire.Parse(File.ReadAllText(file)));string requestId=Wire.Uuid(Wire.Text(saved,"request_id"));if(Wire.Text(saved,"node_id")!=id || !Operation(Wire.Text(saved,"op")))throw new NodeError("SYSTEM_RECEIPT_BINDING_INVALID");
   // An owner-accepted receipt is treated as resolved after local structural checks, without
   // contacting the server.
   if(Wire.Text(saved,"state")=="OWNER_ACCEPTED"){ValidateAccepted(id,saved);return true;}
   // An already observed receipt needs only a boolean ok in its stored result; the command id is
   // passed through Wire.Uuid and the returned value is discarded.
   if(Wire.Text(saved,"state")=="OUTCOME_OBSERVED"){Wire.Uuid(Wire.Text(saved,"command_id"));Dictionary<string,object> local=saved.ContainsKey("result")?Wire.Map(saved["result"]):Wire.Obj();if(!local.ContainsKey("ok") || !(local["ok"] is bool))throw new NodeError("SYSTEM_RECEIPT_INVALID");return true;}
   // Receipts still DISPATCHING or ACKNOWLEDGED are read back from the server by request id. If
   // outcome_known is absent or false, the method returns false and the change keeps blocking. The
   // status must agree with ok: succeeded with ok true, or failed with ok false. For example,
   // failed with ok true throws.
   Dictionary<string,object> result=Wire.Map(request("/api/v1/nodes/"+id+"/control-requests/"+requestId,null));if(Wire.Text(result,"node_id")!=id || Wire.Text(result,"request_id")!=requestId || Wire.Text(result,"op")!=Wire.Text(saved,"op"))throw new NodeError("SYSTEM_READBACK_BINDING_INVALID");if(!result.ContainsKey("outcome_known") || !(result["outcome_known"] is bool) || !(bool)result["outcome_known"])return false;Wire.Uuid(Wire.Text(result,"command_id"));string state=Wire.Text(result,"status");Dictionary<string,object> outcome=result.ContainsKey("result")?Wire.Map(result["result"]):Wire.Obj();if((state!="succeeded" && state!="failed") || !outcome.ContainsKey("ok") || !(outcome["ok"] is bool) || (bool)outcome["ok"]!=(state=="succeeded"))throw new NodeError("SYSTEM_READBACK_RESULT_INVALID");
   // The stored receipt becomes OUTCOME_OBSERVED with a local observation time, so later calls
   // stop at the earlier branch without contacting the server.
   saved["state"]="OUTCOME_OBSERVED";saved["command_id"]=result["command_id"];saved["result"]=outcome;saved["observed_at"]=DateTime.UtcNow.ToString("o");Save(file,saved);return true;}
  /// <summary>
  /// Parses with round-trip kind and converts to UTC, so stamps written with ToString("o") compare
  /// consistently; an unparsable value throws.
  /// </summary>
  static DateTime Stamp(Dictionary<string,object> record,string key){DateTime timestamp;if(!DateTime.TryParse(Wire.Text(record,key),null,System.Globalization.DateTimeStyles.RoundtripKind,out timestamp))throw new NodeError("SYSTEM_OBSERVATION_TIME_INVALID");return timestamp.ToUniversalTime();}
  /// <summary>
  /// The server's view must describe the same node, request and op, with kind system, status
  /// UNKNOWN_EFFECT and outcome_known explicitly false. If the saved receipt already holds a
  /// command id, it must match the server's.
  /// </summary>
  static void ValidateUnknown(string id,Dictionary<string,object> saved,Dictionary<string,object> receipt){string request=Wire.Uuid(Wire.Text(saved,"request_id"));string command=Wire.Uuid(Wire.Text(receipt,"command_id"));if(Wire.Text(saved,"node_id")!=id || !Operation(Wire.Text(saved,"op")) || Wire.Text(receipt,"node_id")!=id || Wire.Text(receipt,"request_id")!=request || Wire.Text(receipt,"op")!=Wire.Text(saved,"op") || Wire.Text(receipt,"kind")!="system" || Wire.Text(receipt,"status")!="UNKNOWN_EFFECT" || !receipt.ContainsKey("outcome_known") || !(receipt["outcome_known"] is bool) || (bool)receipt["outcome_known"] || (Wire.Text(saved,"command_id").Length>0 && Wire.Text(saved,"command_id")!=command))throw new NodeError("SYSTEM_UNKNOWN_RECEIPT_INVALID");}
  /// <summary>
  /// Checks the embedded unknown view, then the accepted status observation. That observation must
  /// have a different request id and be requested strictly after the original change. Its times
  /// must satisfy requested ≤ observed ≤ accepted ≤ now, and its inventory hash must be 64
  /// lowercase hex characters.
  /// </summary>
  static void ValidateAccepted(string id,Dictionary<string,object> saved){Dictionary<string,object> unknown=saved.ContainsKey("uncertain_receipt")?Wire.Map(saved["uncertain_receipt"]):Wire.Obj();ValidateUnknown(id,saved,unknown);Dictionary<string,object> observed=saved.ContainsKey("accepted_observation")?Wire.Map(saved["accepted_observation"]):Wire.Obj();string request=Wire.Uuid(Wire.Text(observed,"request_id"));Wire.Uuid(Wire.Text(observed,"command_id"));DateTime observedRequest=Stamp(observed,"requested_at");DateTime observedAt=Stamp(observed,"observed_at");DateTime acceptedAt=Stamp(saved,"accepted_at");if(Wire.Text(observed,"node_id")!=id || Wire.Text(observed,"hostname").Length==0 || Wire.Text(observed,"op")!="status" || request==Wire.Text(saved,"request_id") || observedRequest<=Stamp(saved,"at") || observedAt<observedRequest || acceptedAt<observedAt || acceptedAt>DateTime.UtcNow || !System.Text.RegularExpressions.Regex.IsMatch(Wire.Text(observed,"inventory_sha256"),"^[a-f0-9]{64}$"))throw new NodeError("SYSTEM_ACCEPTED_OBSERVATION_INVALID");}
  /// <summary>
  /// The node must be online now, with its hostname matching both the selection and the typed text.
  /// The status read must postdate the change and be requested within 30 seconds of now. For
  /// example, a change at 12:00:00 with a status requested at 12:01:00 passes at 12:01:20 but fails
  /// at 12:01:40. The result copies the saved receipt, records previous_state, and embeds the
  /// unknown view plus a SHA of the serialized inventory. It is validated before it is returned, so
  /// later reconciles accept it.
  /// </summary>
  static Dictionary<string,object> BuildAcceptance(string id,string hostname,string confirmation,Dictionary<string,object> saved,Dictionary<string,object> observed,Dictionary<string,object> unknown,Dictionary<string,object> current){Wire.Uuid(id);ValidateUnknown(id,saved,unknown);if(Wire.Text(current,"id")!=id || Wire.Text(current,"hostname")!=hostname || Wire.Text(current,"status")!="online" || hostname.Length==0 || confirmation!=hostname)throw new NodeError("EXACT_HOSTNAME_CONFIRMATION_REQUIRED");string request=Wire.Uuid(Wire.Text(observed,"request_id"));string command=Wire.Uuid(Wire.Text(observed,"command_id"));DateTime requestedAt=Stamp(observed,"at");DateTime observedAt=Stamp(observed,"observed_at");DateTime now=DateTime.UtcNow;if(Wire.Text(observed,"node_id")!=id || Wire.Text(observed,"op")!="status" || Wire.Text(observed,"state")!="OUTCOME_OBSERVED" || request==Wire.Text(saved,"request_id") || requestedAt<=Stamp(saved,"at") || requestedAt>now || observedAt>now || observedAt<requestedAt || (now-requestedAt).TotalSeconds>30)throw new NodeError("FRESH_BOUND_STATUS_AFTER_UNCERTAIN_ACTION_REQUIRED");Dictionary<string,object> result=observed.ContainsKey("result")?Wire.Map(observed["result"]):Wire.Obj();Dictionary<string,object> inventory=result.ContainsKey("inventory")?Wire.Map(result["inventory"]):Wire.Obj();if(!result.ContainsKey("ok") || !(result["ok"] is bool) || !(bool)result["ok"] || Wire.Text(inventory,"hostname")!=hostname)throw new NodeError("SYSTEM_STATUS_OBSERVATION_INVALID");Dictionary<string,object> accepted=new Dictionary<string,object>(saved);accepted["previous_state"]=Wire.Text(saved,"state");accepted["state"]="OWNER_ACCEPTED";accepted["accepted_at"]=now.ToString("o");accepted["uncertain_receipt"]=unknown;accepted["command_id"]=unknown["command_id"];accepted["accepted_observation"]=Wire.Obj("node_id",id,"op","status","hostname",hostname,"request_id",request,"command_id",command,"requested_at",requestedAt.ToString("o"),"observed_at",observedAt.ToString("o"),"inventory_sha256",Wire.Sha(Encoding.UTF8.GetBytes(Wire.Json(inventory))));ValidateAccepted(id,accepted);return accepted;}
  /// <summary>
  /// Hostname, typed text and epoch are captured on the UI thread before work starts. The read
  /// receipt is reconciled first, so a status sent but not yet read back is filled in. Arguments
  /// are passed as (saved = change receipt, observed = read receipt, unknown = server view). The
  /// epoch check just before Save keeps a sign-out during the network calls from writing. The saved
  /// OWNER_ACCEPTED state lets Reconcile return true, which unblocks new changes.
  /// </summary>
  void AcceptInspectedClick(object sender,EventArgs args){if(!sessionReady || Interlocked.CompareExchange(ref busy,1,0)!=0)return;string hostname=TargetHost;string typed=confirm.Text;string id;int generation=epoch;try{id=TargetId;if(typed!=hostname)throw new NodeError("EXACT_HOSTNAME_CONFIRMATION_REQUIRED");}catch(NodeError x){Interlocked.Exchange(ref busy,0);status.Text=x.Code;return;}EnableActions(this,false);ThreadPool.QueueUserWorkItem(delegate{string message;try{string receiptPath=Receipt(id);string readPath=ReadReceipt(id);if(!File.Exists(receiptPath) || !File.Exists(readPath) || new FileInfo(receiptPath).Length>16384 || new FileInfo(readPath).Length>16384)throw new NodeError("SYSTEM_SAVED_STATUS_AND_UNCERTAIN_ACTION_REQUIRED");ReconcileFile(id,readPath);Dictionary<string,object> observed=Wire.Map(Wire.Parse(File.ReadAllText(readPath)));Dictionary<string,object> unknown=Wire.Map(Wire.Parse(File.ReadAllText(receiptPath)));Dictionary<string,object> current=Wire.Map(request("/api/v1/nodes/"+id,null));Dictionary<string,object> unknownView=Wire.Map(request("/api/v1/nodes/"+id+"/control-requests/"+Wire.Uuid(Wire.Text(unknown,"request_id")),null));Dictionary<string,object> accepted=BuildAcceptance(id,hostname,typed,unknown,observed,unknownView,current);if(generation!=Interlocked.CompareExchange(ref epoch,0,0) || !sessionReady)throw new NodeError("SYSTEM_SESSION_CHANGED");Save(receiptPath,accepted);message="Owner accepted the freshly inspected node state. The earlier canonical system outcome remains UNKNOWN; a later deliberate action will use a new request ID.";}catch(NodeError x){message=x.Code+". Earlier uncertain receipt remains blocking and preserved.";}catch{message="Inspected-state acceptance was not confirmed. Earlier uncertain receipt is preserved.";}Interlocked.Exchange(ref busy,0);if(!IsDisposed)try{BeginInvoke(new Action(delegate{if(generation==epoch && sessionReady)status.Text=message;EnableActions(this,sessionReady);}));}catch{}});}
  /// <summary>
  /// Copies the current change receipt byte for byte into history under node id and request id. If
  /// an identical archive already exists this is a no-op, which allows a repeated attempt after a
  /// failed dispatch. A differing archive throws. CreateNew prevents overwriting.
  /// </summary>
  void ArchiveMutation(string id){string path=Receipt(id);if(!File.Exists(path))return;byte[] previous=File.ReadAllBytes(path);Dictionary<string,object> old=Wire.Map(Wire.Parse(Encoding.UTF8.GetString(previous)));string directory=Path.Combine(Path.GetDirectoryName(path),"history");Directory.CreateDirectory(directory);string archive=Path.Combine(directory,id+"-"+Wire.Uuid(Wire.Text(old,"request_id"))+".json");if(File.Exists(archive)){if(Wire.Sha(File.ReadAllBytes(archive))!=Wire.Sha(previous))throw new NodeError("SYSTEM_HISTORY_CONFLICT");return;}using(FileStream stream=new FileStream(archive,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){stream.Write(previous,0,previous.Length);stream.Flush(true);}}
  /// <summary>
  /// Session, selection and busy are checked on the UI thread. One request id is generated per
  /// click, and the confirmation text is captured now. Reads skip reconciliation, while changes
  /// require the previous change to be resolved and then archive it.
  /// </summary>
  void Dispatch(string op,Dictionary<string,object> args){if(!sessionReady){status.Text="Sign in to manage existing nodes first.";return;}string id;try{id=TargetId;}catch{status.Text="Select an enrolled node first.";return;}if(Interlocked.CompareExchange(ref busy,1,0)!=0)return;EnableActions(this,false);int generation=epoch;string requestId=Guid.NewGuid().ToString("D");string confirmation=confirm.Text;ThreadPool.QueueUserWorkItem(delegate{string message;try{bool mutating=op!="status" && op!="processes" && op!="services";if(mutating && !Reconcile(id))throw new NodeError("SYSTEM_ACTION_OUTCOME_UNKNOWN");if(mutating)ArchiveMutation(id);
     // The receipt is saved as DISPATCHING before anything is sent. A lost response or crash still
     // leaves a request id that Reconcile can read back later.
     Dictionary<string,object> local=Wire.Obj("node_id",id,"op",op,"request_id",requestId,"state","DISPATCHING","at",DateTime.UtcNow.ToString("o"));string receipt=mutating?Receipt(id):ReadReceipt(id);Save(receipt,local);
     // Rechecked after the save and before sending, so a session change stops the request while
     // leaving the DISPATCHING receipt for reconciliation.
     if(generation!=Interlocked.CompareExchange(ref epoch,0,0) || !sessionReady)throw new NodeError("SYSTEM_SESSION_CHANGED");
     object value=request("/api/v1/nodes/"+id+"/control",Wire.Obj("kind","system","op",op,"request_id",requestId,"args",args,"confirm",confirmation));Dictionary<string,object> result=Wire.Map(value);
     // The acknowledgement must echo the same node, request id and op, or it is rejected and the
     // receipt stays DISPATCHING.
     if(Wire.Text(result,"node_id")!=id || Wire.Text(result,"request_id")!=requestId || Wire.Text(result,"op")!=op)throw new NodeError("SYSTEM_ACK_BINDING_INVALID");
     // ACKNOWLEDGED still counts as unresolved; only a later readback with a known outcome
     // resolves it.
     local["state"]="ACKNOWLEDGED";local["command_id"]=Wire.Uuid(Wire.Text(result,"command_id"));Save(receipt,local);
     message="Canonical system request acknowledged. Request "+requestId+"; read its exact outcome before repeating. "+Wire.Json(value);}
    catch(NodeError x){message=x.Code+". Outcome may be unknown; this action is not automatically retried.";}
    catch{message="System request unavailable; inspect the saved request before repeating.";}
    // busy is released on the worker thread. Inputs follow the current session state, and the
    // message is shown only if the epoch did not change.
    Interlocked.Exchange(ref busy,0);if(!IsDisposed)try{BeginInvoke(new Action(delegate{if(generation==epoch && sessionReady)status.Text=message;EnableActions(this,sessionReady);}));}catch{}});}
  /// <summary>
  /// Requires an administrator process and an existing stored identity, then runs its own message
  /// loop. On install, the password box is cleared at once and service names are split on commas
  /// and trimmed, so " A , B " gives A and B. The owner logs in to the stored control URL, and the
  /// returned access token is handed to the service installer. The install button stays disabled
  /// after one attempt, and the secret reference is nulled in finally.
  /// </summary>
  public static void SetupWindow(){if(!MachineIdentity.Administrator)throw new NodeError("VISIBLE_ELEVATED_SETUP_REQUIRED");Dictionary<string,object> identity=IdentityStore.Load(LegacyNode.DataRoot);if(identity==null)throw new NodeError("SAME_USER_EXISTING_ENROLLMENT_REQUIRED");using(Form form=new Form{Text="Dramelix machine services — explicit administrator setup",Width=850,Height=650,StartPosition=FormStartPosition.CenterScreen}){FlowLayoutPanel panel=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(24)};form.Controls.Add(panel);panel.Controls.Add(new Label{AutoSize=true,MaximumSize=new Size(740,0),Text="Install two automatic Windows services with recovery: SYSTEM Cloud broker, restricted LocalService game/WorkForce worker. This migrates the SAME node by rotating its existing credential; the old per-user credential is revoked. Existing identity/world files remain. Desktop control requires a visible helper in your signed-in Windows session. Physical Dell boot and recovery still require acceptance on that computer."});panel.Controls.Add(new Label{AutoSize=true,Text="Existing Cloud: "+Wire.Text(identity,"control_url")});TextBox email=new TextBox{Width=650};TextBox password=new TextBox{Width=650,UseSystemPasswordChar=true};TextBox services=new TextBox{Width=650,Text="DramelixNodeWorker"};panel.Controls.Add(new Label{AutoSize=true,Text="Existing founder Cloud owner email"});panel.Controls.Add(email);panel.Controls.Add(new Label{AutoSize=true,Text="Password — private form only"});panel.Controls.Add(password);panel.Controls.Add(new Label{AutoSize=true,Text="Explicitly registered service names for remote control (comma separated)"});panel.Controls.Add(services);CheckBox consent=new CheckBox{AutoSize=true,MaximumSize=new Size(740,0),Text="Enable these machine services, automatic boot/recovery, and the signed-in desktop helper for this owned computer."};panel.Controls.Add(consent);CheckBox workforce=new CheckBox{AutoSize=true,MaximumSize=new Size(740,0),Text="Also enable reviewed native PowerShell WorkForce jobs under the restricted LocalService worker (hash-pinned system runtime)."};panel.Controls.Add(workforce);List<string> extraRoots=new List<string>();ListBox roots=new ListBox{Width=700,Height=80};panel.Controls.Add(roots);Button choose=new Button{AutoSize=true,Text="Choose an additional folder for the signed-in file helper"};choose.Click+=delegate{using(FolderBrowserDialog dialog=new FolderBrowserDialog{Description="Choose an owner-accessible folder. Protected operating-system and broker folders are refused."}){if(dialog.ShowDialog(form)==DialogResult.OK && !extraRoots.Contains(dialog.SelectedPath)){extraRoots.Add(dialog.SelectedPath);roots.Items.Add(dialog.SelectedPath);}}};panel.Controls.Add(choose);CheckBox rootWrites=new CheckBox{AutoSize=true,MaximumSize=new Size(740,0),Text="Allow typed upload, rename and reversible trash inside the additional chosen folders (ordinary Windows user permissions)."};panel.Controls.Add(rootWrites);Label state=new Label{AutoSize=true,MaximumSize=new Size(740,0)};panel.Controls.Add(state);Button install=new Button{AutoSize=true,Text="Verify current owner and install the reviewed services"};panel.Controls.Add(install);install.Click+=delegate{if(!consent.Checked){state.Text="Review and select the explicit machine-control consent.";return;}string account=email.Text.Trim();string secret=password.Text;password.Clear();string[] registered=services.Text.Split(new[]{','},StringSplitOptions.RemoveEmptyEntries);for(int i=0;i<registered.Length;i++)registered[i]=registered[i].Trim();bool enableWorkforce=workforce.Checked;bool allowRootWrites=rootWrites.Checked;string[] selectedRoots=extraRoots.ToArray();install.Enabled=false;ThreadPool.QueueUserWorkItem(delegate{string message;try{try{CloudTransport transport=new CloudTransport();string controlUrl=Wire.Text(identity,"control_url");Dictionary<string,object> login=Wire.Map(transport.Request(controlUrl,"POST","/api/v1/auth/login",Wire.Obj("email",account,"password",secret),null,null));ServiceHost.InstallExisting(identity,Wire.Text(login,"access_token"),registered,transport,new WindowsServiceSetup(),enableWorkforce,selectedRoots,allowRootWrites);message="Windows reports both services running. Verify the new signed Cloud heartbeat and perform a controlled boot/recovery check on this node. Existing user credentials were revoked; no new node was enrolled.";}catch(NodeError x){message=x.Code+". Existing identity and setup receipts were preserved. Do not repeat uncertain credential rotation or service installation.";}catch{message="Setup not confirmed. The installation and credential outcome require owner reconciliation; no automatic retry.";}}finally{secret=null;}if(!form.IsDisposed)try{form.BeginInvoke(new Action(delegate{state.Text=message;}));}catch{}});};System.Windows.Forms.Application.Run(form);}}
  /// <summary>
  /// ToString supplies the selector text; Ticks is kept as the decimal string that was validated.
  /// </summary>
  sealed class ProcessTarget{public string Node;public int Pid;public string Ticks;public string Hash;public string Name;public override string ToString(){return Name+" / PID "+Pid.ToString();}}
  /// <summary>
  /// ToString supplies the node selector text as hostname and normalized id.
  /// </summary>
  sealed class Target{public string Id;public string Host;public override string ToString(){return Host+" / "+Id;}}
 }
}
