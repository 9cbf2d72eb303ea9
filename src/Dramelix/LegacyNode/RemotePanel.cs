using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
namespace Dramelix.LegacyNode {
 public sealed class RemotePanel:UserControl{
  delegate Dictionary<string,object> Send(string op,Dictionary<string,object> args);
  const int Part=262144;
  readonly Func<string,object,object> request;readonly Func<string> nodeId;int busy;int epoch;bool sessionReady;string listed;
  readonly Label status=new Label{AutoSize=true,MaximumSize=new Size(760,0)};readonly TextBox confirm=new TextBox{Width=400};readonly TextBox path=new TextBox{Width=680};readonly TextBox destination=new TextBox{Width=680};
  readonly ComboBox nodes=new ComboBox{Width=680,DropDownStyle=ComboBoxStyle.DropDownList};readonly ComboBox roots=new ComboBox{Width=680,DropDownStyle=ComboBoxStyle.DropDownList};readonly ListBox entries=new ListBox{Width=680,Height=180};
  readonly PictureBox picture=new PictureBox{Width=720,Height=405,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.Black,BorderStyle=BorderStyle.FixedSingle};
  public RemotePanel(Func<string,object,object> api,Func<string> node){request=api;nodeId=node;Dock=DockStyle.Fill;AutoScroll=true;BackColor=Color.FromArgb(18,20,24);ForeColor=Color.Gainsboro;FlowLayoutPanel panel=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(18)};Controls.Add(panel);panel.Controls.Add(new Label{AutoSize=true,MaximumSize=new Size(760,0),Text="Remote desktop and files go through the visible helper in the chosen node's signed-in Windows session and reach only its registered file roots. Reading needs no confirmation; every change needs the node's exact hostname typed below. Nothing is retried automatically."});
   panel.Controls.Add(nodes);Add(panel,"Select an enrolled node",ListNodes);
   Add(panel,"Capture desktop",CaptureClick);panel.Controls.Add(picture);
   Add(panel,"Read file roots",RootsClick);panel.Controls.Add(roots);
   panel.Controls.Add(new Label{Text="Relative path inside the chosen root (empty for the root itself)",AutoSize=true});panel.Controls.Add(path);
   FlowLayoutPanel reads=new FlowLayoutPanel{AutoSize=true,WrapContents=false};Add(reads,"List folder",ListClick);Add(reads,"Download file",DownloadClick);panel.Controls.Add(reads);panel.Controls.Add(entries);
   panel.Controls.Add(new Label{Text="Rename destination (relative path inside the same root)",AutoSize=true});panel.Controls.Add(destination);
   panel.Controls.Add(new Label{Text="Type the selected node's exact hostname before a file change",AutoSize=true});panel.Controls.Add(confirm);
   FlowLayoutPanel changes=new FlowLayoutPanel{AutoSize=true,WrapContents=false};Add(changes,"Make folder",delegate{Change("mkdir","Folder created:");});Add(changes,"Rename",delegate{Change("rename","Renamed");});Add(changes,"Move to trash",delegate{Change("trash","Moved to the node's retained trash:");});Add(changes,"Upload file",UploadClick);panel.Controls.Add(changes);
   panel.Controls.Add(status);
   // Switching nodes discards everything read from the previous one, so a root ID or listed path
   // from one node is never sent to another.
   nodes.SelectedIndexChanged+=delegate{ClearNode();};roots.SelectedIndexChanged+=delegate{entries.Items.Clear();listed=null;};entries.SelectedIndexChanged+=delegate{Entry e=entries.SelectedItem as Entry;if(e!=null)path.Text=e.Path;};SetSession(false);
  }
  static void Add(Control parent,string text,Action click){Button b=new Button{Text=text,AutoSize=true};b.Click+=delegate{click();};parent.Controls.Add(b);}
  void EnableActions(Control parent,bool enabled){foreach(Control child in parent.Controls){if(child is Button || child is TextBox || child is ComboBox || child is ListBox)child.Enabled=enabled;EnableActions(child,enabled);}}
  /// <summary>
  /// Incrementing the epoch drops every result still queued from an earlier session. Actions stay
  /// disabled while busy, even after sign-in.
  /// </summary>
  public void SetSession(bool ready){Interlocked.Increment(ref epoch);sessionReady=ready;EnableActions(this,ready && Interlocked.CompareExchange(ref busy,0,0)==0);if(!ready){nodes.Items.Clear();ClearNode();confirm.Clear();AutoScrollPosition=Point.Empty;status.Text="Sign in to manage enrolled nodes.";}}
  void ClearNode(){roots.Items.Clear();entries.Items.Clear();listed=null;Picture(null);}
  void Picture(Image image){Image old=picture.Image;picture.Image=image;if(old!=null)old.Dispose();}
  static string Rel(TextBox box){return box.Text.Trim().Replace('\\','/').Trim('/');}
  static object[] List(Dictionary<string,object> result,string key){object raw;if(!result.TryGetValue(key,out raw) || !(raw is object[]))throw new NodeError("REMOTE_RESULT_INVALID");return (object[])raw;}
  /// <summary>
  /// Runs on the UI thread. The busy flag is claimed with a compare-exchange, so a second click
  /// while a request is in flight is ignored. The work returns what to apply on the UI thread, and
  /// it is applied only if the session that started it is still current.
  /// </summary>
  void Start(Func<int,Action> work){if(Interlocked.CompareExchange(ref busy,1,0)!=0)return;EnableActions(this,false);int generation=epoch;status.Text="Waiting for the node…";ThreadPool.QueueUserWorkItem(delegate{Action apply;try{apply=work(generation);}catch(NodeError x){string code=x.Code;apply=delegate{status.Text=code+". Nothing is retried automatically; read the node again before repeating a change.";};}catch(Exception x){string code=x is IOException || x is UnauthorizedAccessException?"LOCAL_FILE_UNAVAILABLE":"REMOTE_REQUEST_UNAVAILABLE";apply=delegate{status.Text=code+". Nothing is retried automatically; read the node again before repeating a change.";};}
    Interlocked.Exchange(ref busy,0);if(!IsDisposed)try{BeginInvoke(new Action(delegate{if(generation==epoch && sessionReady)apply();EnableActions(this,sessionReady);}));}catch{}});}
  /// <summary>
  /// Every operation needs a chosen node; there is no fallback to this PC. A change also needs the
  /// typed text to equal the selected hostname exactly, including case. A file dialog, if any, is
  /// shown only after these checks, still on the UI thread.
  /// </summary>
  void Run(bool change,bool file,Func<bool> ask,Func<Send,string,Action> work){if(!sessionReady){status.Text="Sign in to manage enrolled nodes.";return;}Target t=nodes.SelectedItem as Target;if(t==null){status.Text="Select an enrolled node first.";return;}string typed=confirm.Text;if(change && (t.Host.Length==0 || !string.Equals(typed,t.Host,StringComparison.Ordinal))){status.Text="EXACT_HOSTNAME_CONFIRMATION_REQUIRED. Type the selected node's exact hostname before a change.";return;}RootItem root=roots.SelectedItem as RootItem;if(file && root==null){status.Text="Read file roots and choose a root first.";return;}
   if(Interlocked.CompareExchange(ref busy,0,0)!=0 || (ask!=null && !ask()) || !sessionReady || nodes.SelectedItem!=t)return;Start(delegate(int generation){return work(delegate(string op,Dictionary<string,object> args){return Call(generation,t.Id,op,args,typed);},root==null?null:root.Id);});}
  /// <summary>
  /// One control round trip. The acknowledgement and every readback must echo this node, request
  /// ID and op. The readback is polled about every 500 ms until outcome_known is true; an
  /// UNKNOWN_EFFECT status, or 150 seconds without a known outcome, is reported as unknown. A
  /// result whose ok is not true fails with the node's own error code.
  /// </summary>
  Dictionary<string,object> Call(int generation,string id,string op,Dictionary<string,object> args,string confirmation){if(generation!=Interlocked.CompareExchange(ref epoch,0,0) || !sessionReady)throw new NodeError("REMOTE_SESSION_CHANGED");string requestId=Guid.NewGuid().ToString("D");Stopwatch clock=Stopwatch.StartNew();
   Dictionary<string,object> ack=Wire.Map(request("/api/v1/nodes/"+id+"/control",Wire.Obj("kind",op=="capture"?"desktop":"files","op",op,"request_id",requestId,"args",args??Wire.Obj(),"confirm",confirmation)));if(Wire.Text(ack,"node_id")!=id || Wire.Text(ack,"request_id")!=requestId || Wire.Text(ack,"op")!=op)throw new NodeError("REMOTE_ACK_BINDING_INVALID");
   while(true){Dictionary<string,object> view=Wire.Map(request("/api/v1/nodes/"+id+"/control-requests/"+requestId,null));if(Wire.Text(view,"node_id")!=id || Wire.Text(view,"request_id")!=requestId || Wire.Text(view,"op")!=op)throw new NodeError("REMOTE_READBACK_BINDING_INVALID");if(Wire.Text(view,"status")=="UNKNOWN_EFFECT")throw new NodeError("REMOTE_OUTCOME_UNKNOWN");
    object known;if(view.TryGetValue("outcome_known",out known) && known is bool && (bool)known){object raw;view.TryGetValue("result",out raw);Dictionary<string,object> result=raw as Dictionary<string,object>??Wire.Obj();object ok;if(result.TryGetValue("ok",out ok) && ok is bool && (bool)ok)return result;string error=Wire.Text(result,"error");throw new NodeError(error.Length==0?"REMOTE_REQUEST_FAILED":error);}
    if(clock.Elapsed.TotalSeconds>=150)throw new NodeError("REMOTE_OUTCOME_UNKNOWN");Thread.Sleep(500);}}
  /// <summary>
  /// Any failure leaves the current list as it is and shows the code. This PC's own node is
  /// preselected only when it is in the list; otherwise nothing is selected.
  /// </summary>
  void ListNodes(){if(!sessionReady){status.Text="Sign in to manage enrolled nodes.";return;}Start(delegate{object[] list=request("/api/v1/nodes",null) as object[];if(list==null)throw new NodeError("NODE_LIST_INVALID");List<Target> targets=new List<Target>();foreach(object item in list){Dictionary<string,object> map=Wire.Map(item);targets.Add(new Target{Id=Wire.Uuid(Wire.Text(map,"id")),Host=Wire.Text(map,"hostname")});}
    return delegate{string own="";try{own=nodeId()??"";}catch{}nodes.Items.Clear();foreach(Target target in targets){nodes.Items.Add(target);if(own.Length>0 && target.Id==own)nodes.SelectedItem=target;}status.Text=targets.Count+" enrolled node(s). "+(nodes.SelectedItem==null?"Choose the node to manage.":"This PC's node is selected.");};});}
  void CaptureClick(){Run(false,false,null,delegate(Send send,string root){byte[] png;try{png=Convert.FromBase64String(Wire.Text(send("capture",Wire.Obj()),"png_b64"));}catch(FormatException){throw new NodeError("REMOTE_CAPTURE_INVALID");}Bitmap image;try{using(MemoryStream stream=new MemoryStream(png))using(Image decoded=Image.FromStream(stream))image=new Bitmap(decoded);}catch(ArgumentException){throw new NodeError("REMOTE_CAPTURE_INVALID");}
    return delegate{Picture(image);status.Text="Desktop captured at "+DateTime.Now.ToString("T")+" ("+image.Width+"×"+image.Height+").";};});}
  void RootsClick(){Run(false,false,null,delegate(Send send,string root){List<RootItem> items=new List<RootItem>();foreach(object item in List(send("roots",Wire.Obj()),"roots")){Dictionary<string,object> map=Wire.Map(item);object writable;items.Add(new RootItem{Id=Wire.Uuid(Wire.Text(map,"root_id")),Name=Wire.Text(map,"name"),Path=Wire.Text(map,"path"),Writable=map.TryGetValue("writable",out writable) && writable is bool && (bool)writable});}
    return delegate{roots.Items.Clear();foreach(RootItem item in items)roots.Items.Add(item);if(roots.Items.Count>0)roots.SelectedIndex=0;status.Text=items.Count+" file root(s) on the selected node.";};});}
  void ListClick(){string rel=Rel(path);Run(false,true,null,delegate(Send send,string root){Dictionary<string,object> result=send("list",Wire.Obj("root_id",root,"path",rel));List<Entry> items=new List<Entry>();foreach(object item in List(result,"entries")){Dictionary<string,object> map=Wire.Map(item);object directory;string name=Wire.Text(map,"name");items.Add(new Entry{Name=name,Path=(rel.Length==0?"":rel+"/")+name,Directory=map.TryGetValue("directory",out directory) && directory is bool && (bool)directory,Bytes=Wire.Text(map,"bytes"),Modified=Wire.Text(map,"modified_at")});}object truncated;bool cut=result.TryGetValue("truncated",out truncated) && truncated is bool && (bool)truncated;
    return delegate{entries.Items.Clear();foreach(Entry item in items)entries.Items.Add(item);listed=rel;status.Text=items.Count+" entries in "+(rel.Length==0?"the root":rel)+(cut?"; the node listed only the first 200.":".");};});}
  /// <summary>
  /// Reads in parts of 262144 bytes. Every part must match its own SHA-256 and report the same
  /// total, and an empty part before the end counts as a change. The parts go to a temp file beside
  /// the chosen file, which replaces it only once complete.
  /// </summary>
  void DownloadClick(){string rel=Rel(path),local=null;Run(false,true,delegate{if(rel.Length==0){status.Text="Type or select the relative path of a file first.";return false;}using(SaveFileDialog dialog=new SaveFileDialog{FileName=Path.GetFileName(rel)}){if(dialog.ShowDialog(this)!=DialogResult.OK)return false;local=dialog.FileName;return true;}},delegate(Send send,string root){string temp=local+"."+Guid.NewGuid().ToString("N")+".tmp";long offset=0,total=-1;
    try{using(FileStream stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){do{Dictionary<string,object> part=send("read",Wire.Obj("root_id",root,"path",rel,"offset",offset,"length",Part));long size;byte[] data;if(!long.TryParse(Wire.Text(part,"total_bytes"),out size) || size<0 || (total>=0 && size!=total))throw new NodeError("REMOTE_READ_CHANGED");total=size;try{data=Convert.FromBase64String(Wire.Text(part,"data_b64"));}catch(FormatException){throw new NodeError("REMOTE_READ_CHANGED");}
     if(Wire.Sha(data)!=Wire.Text(part,"sha256") || offset+data.Length>total || (data.Length==0 && offset<total))throw new NodeError("REMOTE_READ_CHANGED");stream.Write(data,0,data.Length);offset+=data.Length;}while(offset<total);stream.Flush(true);}
     if(File.Exists(local))File.Replace(temp,local,null);else File.Move(temp,local);}finally{if(File.Exists(temp))File.Delete(temp);}
    return delegate{status.Text="Downloaded "+rel+" ("+offset+" bytes) to "+local+".";};});}
  void Change(string op,string done){string rel=Rel(path),dest=Rel(destination);Run(true,true,null,delegate(Send send,string root){Dictionary<string,object> args=Wire.Obj("root_id",root,"path",rel);if(op=="rename")args["destination"]=dest;Dictionary<string,object> result=send(op,args);return delegate{status.Text=done+" "+rel+(op=="rename"?" → "+dest:"")+". "+Wire.Json(result);};});}
  /// <summary>
  /// An empty path box uploads under the file's own name at the root; a path naming the listed
  /// folder or a listed directory uploads into it. The local file stays open for reading only, so
  /// it cannot change between hashing and sending. An empty file sends no chunks.
  /// </summary>
  void UploadClick(){string rel=Rel(path),local=null,target=null;Run(true,true,delegate{using(OpenFileDialog dialog=new OpenFileDialog()){if(dialog.ShowDialog(this)!=DialogResult.OK)return false;local=dialog.FileName;}string name=Path.GetFileName(local);bool folder=rel.Length>0 && listed!=null && (rel==listed || entries.Items.OfType<Entry>().Any(e=>e.Directory && e.Path==rel));target=rel.Length==0?name:folder?rel+"/"+name:rel;return true;},delegate(Send send,string root){
    using(FileStream stream=new FileStream(local,FileMode.Open,FileAccess.Read,FileShare.Read)){long total=stream.Length;string digest;using(SHA256 sha=SHA256.Create())digest=Wire.Hex(sha.ComputeHash(stream));string upload=Guid.NewGuid().ToString("D");send("upload_begin",Wire.Obj("root_id",root,"path",target,"upload_id",upload,"total_bytes",total,"sha256",digest));stream.Position=0;
     for(long offset=0;offset<total;){byte[] data=new byte[(int)Math.Min(Part,total-offset)];int read=0,got;while(read<data.Length && (got=stream.Read(data,read,data.Length-read))>0)read+=got;if(read!=data.Length)throw new NodeError("LOCAL_FILE_CHANGED");send("upload_chunk",Wire.Obj("upload_id",upload,"offset",offset,"data_b64",Convert.ToBase64String(data),"sha256",Wire.Sha(data)));offset+=data.Length;}
     Dictionary<string,object> result=send("upload_commit",Wire.Obj("upload_id",upload));return delegate{status.Text="Uploaded "+total+" bytes to "+target+". "+Wire.Json(result);};}});}
  sealed class Target{public string Id;public string Host;public override string ToString(){return Host+" / "+Id;}}
  sealed class RootItem{public string Id;public string Name;public string Path;public bool Writable;public override string ToString(){return Name+" — "+Path+(Writable?"":" (read-only)");}}
  sealed class Entry{public string Name;public string Path;public bool Directory;public string Bytes;public string Modified;public override string ToString(){return Directory?"[dir] "+Name:Name+" — "+Bytes+" bytes — "+Modified;}}
 }
}
