using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace Dramelix.LegacyNode {
/// <summary>
/// The machine services set up by the owner: the SYSTEM broker that holds the node identity, the
/// LocalService worker that runs games, and the helper in the signed-in user's session that serves
/// files and the desktop. Broker, worker and helper hand commands to each other as request and
/// result files under WorkerRoot.
/// </summary>
public static class ServiceHost {
 const string BrokerName = "DramelixNodeBroker";
 const string WorkerName = "DramelixNodeWorker";
 static string GamesRoot { get { return Path.Combine(MachineIdentity.WorkerRoot,"games"); } }
 internal static string BindingPath { get { return Path.Combine(MachineIdentity.Root,"binding.json"); } }

 /// <summary>
 /// Points the signed-in user's local game tools (keys, mods, folders) at the worker's games, as
 /// the worker itself sees them, once binding.json names this identity's node.
 /// </summary>
 public static void ConfigureLocalGameTools(Dictionary<string,object> identity){
  var binding=Binding();
  if(Wire.Text(binding,"node_id")!=Wire.Uuid(Wire.Text(identity,"node_id")))throw new NodeError("MACHINE_BINDING_NODE_MISMATCH");
  UseWorkerGames(binding);
 }
 static Dictionary<string,object> Binding(){ MachineIdentity.AssertNoReparse(BindingPath); if(!File.Exists(BindingPath)||new FileInfo(BindingPath).Length>8192)throw new NodeError("MACHINE_BINDING_INVALID"); return Wire.Map(Wire.Parse(File.ReadAllText(BindingPath))); }
 static void UseWorkerGames(Dictionary<string,object> binding){
  ManagedGames.RootOverride=GamesRoot; ManagedGames.SecretScope=DataProtectionScope.LocalMachine;
  ManagedGames.PrivateAclWorkerSid=MachineIdentity.WorkerSid; ManagedGames.PrivateAclOwnerSid=new SecurityIdentifier(Wire.Text(binding,"owner_sid"));
 }
 public static void StartVisibleUserHelper(){ Process.Start(new ProcessStartInfo(Application.ExecutablePath,"--user-helper"){UseShellExecute=false}).Dispose(); }

 /// <summary>
 /// Elevated owner setup. The folders are prepared before the credential is rotated, so a machine
 /// that refuses the folder rules keeps its working per-user node.
 /// </summary>
 public static void InstallExisting(Dictionary<string,object> identity,string accessToken,string[] registered,ICloudTransport transport,IServiceSetup setup,bool enableWorkforce,string[] roots,bool allowRootWrites){
  if(!MachineIdentity.Administrator)throw new NodeError("VISIBLE_ELEVATED_SETUP_REQUIRED");
  if(registered.Length>20)throw new NodeError("SERVICE_ALLOWLIST_TOO_LARGE");
  foreach(var name in registered)SystemControl.ValidateService(name);
  var nodeId=Wire.Uuid(Wire.Text(identity,"node_id")); var origin=Wire.Origin(Wire.Text(identity,"control_url"));
  var owner=WindowsIdentity.GetCurrent().User;
  MachineIdentity.PublicDirectory(MachineIdentity.Root);
  MachineIdentity.DirectoryAcl(MachineIdentity.BrokerRoot,false);
  MachineIdentity.DirectoryAcl(MachineIdentity.WorkerRoot,true);
  MachineIdentity.WorkerOwnerAccess(owner);
  var rotated=Wire.Map(transport.Request(origin,"POST","/api/v1/nodes/"+nodeId+"/rotate-credential",Wire.Obj(),accessToken,null));
  if(Wire.Text(rotated,"node_id")!=nodeId||Wire.Text(rotated,"credential").Length<20)throw new NodeError("CREDENTIAL_ROTATION_NOT_CONFIRMED");
  MachineIdentity.WritePrivate(Path.Combine(MachineIdentity.BrokerRoot,"identity.dpapi"),Wire.Obj("node_id",nodeId,"tenant_id",Wire.Uuid(Wire.Text(identity,"tenant_id")),"control_url",origin,"credential",Wire.Text(rotated,"credential")));
  File.WriteAllText(Path.Combine(MachineIdentity.BrokerRoot,"services.json"),Wire.Json(registered));
  FilesControl.PolicyDirectory=MachineIdentity.Root;
  foreach(var root in roots)FilesControl.RegisterRoot(root,allowRootWrites);
  File.WriteAllText(BindingPath,Wire.Json(Wire.Obj("node_id",nodeId,"owner_sid",owner.Value,"workforce",enableWorkforce)));
  var exe="\""+Application.ExecutablePath+"\"";
  setup.Install(BrokerName,exe+" --broker",null,null);
  setup.Install(WorkerName,exe+" --worker",@"NT AUTHORITY\LocalService",BrokerName);
  setup.Recovery(BrokerName); setup.Recovery(WorkerName);
  setup.Start(BrokerName); setup.Start(WorkerName);
 }

 public static void RunBroker(){ ServiceBase.Run(new BrokerService()); }
 public static void RunWorker(){ ServiceBase.Run(new WorkerService()); }
 /// <summary>
 /// One visible helper per signed-in session, shown as a tray icon that can stop it.
 /// </summary>
 public static void RunUserHelper(){
  bool first; using(var single=new Mutex(true,@"Local\DramelixNodeUserHelper",out first)){
   if(!first)return;
   FilesControl.PolicyDirectory=MachineIdentity.Root;
   var stop=new ManualResetEvent(false);
   new Thread(delegate(){ Serve("helper",Help,stop); }){IsBackground=true}.Start();
   var menu=new ContextMenu(); menu.MenuItems.Add("Stop the Dramelix desktop and file helper",delegate{ Application.ExitThread(); });
   using(var tray=new NotifyIcon{Icon=SystemIcons.Application,Text="Dramelix Node — desktop and file helper",ContextMenu=menu,Visible=true}){ Application.Run(); tray.Visible=false; }
   stop.Set();
  }
 }

 /// <summary>
 /// The broker's dispatcher: system commands run here through SystemControl; files and desktop
 /// are reviewed here and handed to the user helper; games are handed to the worker.
 /// </summary>
 public sealed class BrokerDispatcher : IControlDispatcher {
  readonly SystemControl system;
  public BrokerDispatcher(SystemControl control){ system=control; }
  public void Validate(Dictionary<string,object> payload){ Wire.Uuid(Wire.Text(payload,"command_id")); var kind=Wire.Text(payload,"kind"); if(kind!="system"&&kind!="files"&&kind!="desktop"&&kind!="game")throw new NodeError("COMMAND_KIND_UNSUPPORTED"); }
  public Dictionary<string,object> Execute(string kind,Dictionary<string,object> payload){
   if(kind=="system")return system.Handle(payload);
   if(kind=="game")return Call("worker",payload,900);
   system.Review(payload,Wire.Text(payload,"op"));
   return Call("helper",payload,110);
  }
 }
 sealed class BrokerService : ServiceBase {
  Agent agent;
  public BrokerService(){ ServiceName=BrokerName; }
  protected override void OnStart(string[] args){
   var identity=MachineIdentity.Load();
   agent=new Agent(new CloudTransport(),identity,MachineIdentity.BrokerRoot,new BrokerDispatcher(new SystemControl(new WindowsSystemPlatform(),identity,MachineIdentity.AllowedServices())));
   agent.Start();
  }
  protected override void OnStop(){ if(agent!=null)agent.Stop(); }
 }
 sealed class WorkerService : ServiceBase {
  readonly ManualResetEvent stop=new ManualResetEvent(false);
  public WorkerService(){ ServiceName=WorkerName; }
  protected override void OnStart(string[] args){ UseWorkerGames(Binding()); new Thread(delegate(){ Serve("worker",ManagedGames.Handle,stop); }){IsBackground=true}.Start(); }
  protected override void OnStop(){ stop.Set(); }
 }

 static Dictionary<string,object> Help(Dictionary<string,object> payload){
  var kind=Wire.Text(payload,"kind");
  if(kind=="files")return FilesControl.Handle(payload);
  if(kind=="desktop"&&Wire.Text(payload,"op")=="capture")return Capture();
  return Wire.Obj("ok",false,"error","DESKTOP_OPERATION_UNSUPPORTED");
 }
 /// <summary>
 /// A PNG of the whole screen, halved until it fits well inside a 1 MiB JSON answer.
 /// </summary>
 static Dictionary<string,object> Capture(){
  var bounds=SystemInformation.VirtualScreen;
  using(var screen=new Bitmap(bounds.Width,bounds.Height)){
   using(var g=Graphics.FromImage(screen))g.CopyFromScreen(bounds.Location,Point.Empty,bounds.Size);
   for(int scale=1;;scale*=2){
    using(var picture=new Bitmap(screen,Math.Max(1,bounds.Width/scale),Math.Max(1,bounds.Height/scale)))using(var png=new MemoryStream()){
     picture.Save(png,ImageFormat.Png);
     if(png.Length<=700000||picture.Width<=160)return Wire.Obj("ok",true,"width",picture.Width,"height",picture.Height,"png_b64",Convert.ToBase64String(png.ToArray()));
    }
   }
  }
 }

 static string Channel(string name){ var folder=Path.Combine(Path.Combine(MachineIdentity.WorkerRoot,"handover"),name); MachineIdentity.AssertNoReparse(folder); Directory.CreateDirectory(folder); return folder; }
 static void WriteWhole(string path,object value){ var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp"; File.WriteAllText(temp,Wire.Json(value)); File.Move(temp,path); }
 /// <summary>
 /// Hands a command over and waits for its answer. A command not answered in time may still run
 /// there, so its outcome is reported as unknown.
 /// </summary>
 static Dictionary<string,object> Call(string channel,Dictionary<string,object> payload,int seconds){
  var folder=Channel(channel); var id=Wire.Uuid(Wire.Text(payload,"command_id"));
  var request=Path.Combine(folder,id+".request.json"); var result=Path.Combine(folder,id+".result.json");
  WriteWhole(request,payload);
  for(var deadline=DateTime.UtcNow.AddSeconds(seconds);DateTime.UtcNow<deadline;Thread.Sleep(250)){
   if(!File.Exists(result))continue;
   var answer=Wire.Map(Wire.Parse(File.ReadAllText(result))); File.Delete(result); return answer;
  }
  try{ File.Delete(request); }catch{}
  throw new NodeError("HANDOVER_OUTCOME_UNKNOWN");
 }
 /// <summary>
 /// Takes each request (removing it first, so it runs at most once) and writes its answer.
 /// </summary>
 static void Serve(string channel,Func<Dictionary<string,object>,Dictionary<string,object>> handle,WaitHandle stop){
  var folder=Channel(channel);
  while(!stop.WaitOne(250)){
   foreach(var file in Directory.GetFiles(folder,"*.request.json")){
    Dictionary<string,object> payload; string id;
    try{ payload=Wire.Map(Wire.Parse(File.ReadAllText(file))); File.Delete(file); id=Wire.Uuid(Wire.Text(payload,"command_id")); }catch{ continue; }
    Dictionary<string,object> answer;
    try{ answer=handle(payload); }catch(NodeError e){ answer=Wire.Obj("ok",false,"error",e.Code); }catch{ answer=Wire.Obj("ok",false,"error","NODE_COMMAND_FAILED"); }
    try{ WriteWhole(Path.Combine(folder,id+".result.json"),answer); }catch{}
   }
  }
 }
}
}
