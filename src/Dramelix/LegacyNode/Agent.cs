using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Dramelix.LegacyNode {
/// <summary>
/// The node's connection to the Cloud: a signed heartbeat every 5 seconds, and the commands that
/// the heartbeat hands back, run one at a time through the dispatcher with their results posted.
/// A plain per-user enrollment is its own dispatcher and serves only game commands.
/// </summary>
public sealed class Agent : IControlDispatcher {
 readonly ICloudTransport cloud; readonly Dictionary<string,object> identity; readonly string results; readonly IControlDispatcher dispatcher;
 readonly object gate = new object();
 CancellationTokenSource running; string lastStatus;
 public Action<string> Status;
 public Agent(ICloudTransport transport,Dictionary<string,object> nodeIdentity,string dataRoot) : this(transport,nodeIdentity,dataRoot,null) { }
 public Agent(ICloudTransport transport,Dictionary<string,object> nodeIdentity,string dataRoot,IControlDispatcher machine){
  cloud=transport; identity=nodeIdentity; dispatcher=machine??this;
  Wire.Uuid(Wire.Text(identity,"node_id")); Wire.Origin(Wire.Text(identity,"control_url"));
  results=Path.Combine(dataRoot,"agent-results"); lastStatus=Online;
 }
 /// <summary>
 /// A working heartbeat is reported only after a failure, so it does not cover the window's own
 /// messages every 5 seconds.
 /// </summary>
 string Online { get { return "Node "+Wire.Text(identity,"node_id")+" online again: heartbeat accepted."; } }
 string NodePath { get { return "/api/v1/nodes/"+Wire.Text(identity,"node_id"); } }
 public void Start(){
  lock(gate){
   if(running!=null)return;
   running=new CancellationTokenSource(); var token=running.Token; var queue=new BlockingCollection<Dictionary<string,object>>();
   new Thread(delegate(){ Beat(token,queue); }){IsBackground=true,Name="Dramelix heartbeat"}.Start();
   new Thread(delegate(){ Work(token,queue); }){IsBackground=true,Name="Dramelix commands"}.Start();
  }
 }
 /// <summary>
 /// Stops the heartbeat and takes no further command; a command already running finishes and its
 /// result stays in the results folder for the next start.
 /// </summary>
 public void Stop(){ lock(gate){ if(running!=null){ running.Cancel(); running=null; } } }
 void Report(string message){ var status=Status; if(status==null||message==lastStatus)return; lastStatus=message; try{ status(message); }catch{} }
 void Beat(CancellationToken token,BlockingCollection<Dictionary<string,object>> queue){
  while(!token.IsCancellationRequested){
   try{
    var answer=Wire.Map(cloud.Request(Wire.Text(identity,"control_url"),"POST",NodePath+"/heartbeat",Wire.Obj("hostname",Environment.MachineName,"inventory",Inventory.Probe()),null,identity));
    var commands=answer.ContainsKey("commands")?answer["commands"] as object[]:null;
    if(commands!=null)foreach(var command in commands)queue.Add(Wire.Map(command));
    Report(Online);
   }
   catch(NodeError e){ Report(e.Code+". Heartbeat refused; retrying every 5 seconds."); }
   catch{ Report("HEARTBEAT_UNAVAILABLE. Check the Cloud address and network; retrying every 5 seconds."); }
   token.WaitHandle.WaitOne(5000);
  }
 }
 /// <summary>
 /// Each result is saved before it is posted and removed once the Cloud has it, so a result that
 /// could not be delivered is posted again at the next start.
 /// </summary>
 void Work(CancellationToken token,BlockingCollection<Dictionary<string,object>> queue){
  try{
   if(Directory.Exists(results))foreach(var file in Directory.GetFiles(results,"*.json"))Post(Path.GetFileNameWithoutExtension(file),file,token);
   foreach(var command in queue.GetConsumingEnumerable(token)){
    string id; try{ id=Wire.Uuid(Wire.Text(command,"command_id")); }catch(NodeError){ continue; }
    var file=Path.Combine(results,id+".json"); if(File.Exists(file))continue;
    var result=Run(command); Directory.CreateDirectory(results); File.WriteAllText(file,Wire.Json(result));
    Report("Ran "+Wire.Text(command,"kind")+" "+Wire.Text(command,"op")+": "+(result.ContainsKey("ok")&&true.Equals(result["ok"])?"ok":"failed "+Wire.Text(result,"error"))+".");
    Post(id,file,token);
   }
  }catch(OperationCanceledException){}
 }
 Dictionary<string,object> Run(Dictionary<string,object> command){
  try{ dispatcher.Validate(command); return dispatcher.Execute(Wire.Text(command,"kind"),command); }
  catch(NodeError e){ return Wire.Obj("ok",false,"error",e.Code); }
  catch{ return Wire.Obj("ok",false,"error","NODE_COMMAND_FAILED"); }
 }
 /// <summary>
 /// A refusal by the Cloud ends the attempt (the command is closed there); a network failure is
 /// retried every 5 seconds while the agent runs.
 /// </summary>
 void Post(string id,string file,CancellationToken token){
  while(!token.IsCancellationRequested){
   try{ cloud.Request(Wire.Text(identity,"control_url"),"POST",NodePath+"/commands/"+Wire.Uuid(id)+"/result",Wire.Obj("result",Wire.Map(Wire.Parse(File.ReadAllText(file)))),null,identity); File.Delete(file); return; }
   catch(NodeError e){ Report(e.Code+". The Cloud did not take the result of command "+id+"."); File.Delete(file); return; }
   catch{ token.WaitHandle.WaitOne(5000); }
  }
 }
 public void Validate(Dictionary<string,object> payload){ Wire.Uuid(Wire.Text(payload,"command_id")); if(Wire.Text(payload,"kind")!="game")throw new NodeError("MACHINE_SERVICES_REQUIRED"); }
 public Dictionary<string,object> Execute(string kind,Dictionary<string,object> payload){
  if(kind!="game")throw new NodeError("MACHINE_SERVICES_REQUIRED");
  return ManagedGames.Handle(payload);
 }
}
}
