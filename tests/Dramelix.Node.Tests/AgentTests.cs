using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Dramelix.LegacyNode;
using Xunit;

public class AgentTests {
 static readonly Dictionary<string,object> Identity = Wire.Obj("node_id","ffd9db19-b318-4254-95d5-b894a1db9c11","tenant_id","4fa4e9c4-eace-4cc4-84fb-459d93b2aaea","control_url","https://localhost:9100","credential","credential-of-at-least-20");
 const string Node = "/api/v1/nodes/ffd9db19-b318-4254-95d5-b894a1db9c11";
 const string System = "6a0e6d7c-1f0c-4f51-9d1e-0a8f4f0e2b11", Game = "7b1f7e8d-2a1d-4a62-8e2f-1b9a5a1f3c22";

 static Dictionary<string,Dictionary<string,object>> Run(FakeCloud cloud,string root,object[] commands,int results){
  var posted=new Dictionary<string,Dictionary<string,object>>(); var heartbeats=0;
  var answer=cloud.Answer;
  cloud.Answer=(method,path,body,bearer,identity)=>{
   Assert.Same(Identity,identity); Assert.Null(bearer);
   if(path==Node+"/heartbeat")return Wire.Obj("commands",Interlocked.Increment(ref heartbeats)==1?commands:new object[0]);
   if(answer!=null)return answer(method,path,body,bearer,identity);
   lock(posted)posted[path]=Wire.Map(body["result"]); return Wire.Obj("ok",true);
  };
  var agent=new Agent(cloud,Identity,root);
  agent.Start();
  for(int i=0;i<200;i++){ lock(posted)if(posted.Count>=results)break; Thread.Sleep(50); }
  agent.Stop();
  return posted;
 }

 [Fact]
 public void HeartbeatHandsCommandsToTheGameDispatcherAndPostsResults(){
  var cloud=new FakeCloud(); var root=FakeCloud.TempRoot();
  var posted=Run(cloud,root,new object[]{
   Wire.Obj("command_id",System,"kind","system","op","status","args",Wire.Obj()),
   Wire.Obj("command_id",Game,"kind","game","server_id","not-a-server","adapter","minecraft","op","health","ctx",Wire.Obj())},2);
  var beat=cloud.Bodies[0];
  Assert.Equal(Environment.MachineName,Wire.Text(beat,"hostname"));
  var inventory=Wire.Map(beat["inventory"]);
  Assert.True(Convert.ToInt64(inventory["ram_bytes"])>0); Assert.True(Convert.ToInt64(inventory["ram_used_bytes"])>0);
  Assert.Equal(Wire.Obj("ok",false,"error","MACHINE_SERVICES_REQUIRED"),posted[Node+"/commands/"+System+"/result"]);
  var game=posted[Node+"/commands/"+Game+"/result"];
  Assert.Equal(false,game["ok"]); Assert.Equal("Invalid canonical server ID",game["logs"]);
  Assert.Empty(Directory.GetFiles(Path.Combine(root,"agent-results")));
 }

 [Fact]
 public void AResultTheCloudDidNotTakeIsPostedAtTheNextStart(){
  var cloud=new FakeCloud(); var root=FakeCloud.TempRoot();
  var command=new object[]{Wire.Obj("command_id",System,"kind","system","op","status")};
  cloud.Answer=(method,path,body,bearer,identity)=>{ if(path==Node+"/heartbeat")return Wire.Obj("commands",cloud.Count("POST "+path)==1?command:new object[0]); throw new System.Net.WebException("result lost"); };
  var agent=new Agent(cloud,Identity,root); agent.Start();
  var saved=Path.Combine(Path.Combine(root,"agent-results"),System+".json");
  for(int i=0;i<200&&cloud.Count("POST "+Node+"/commands/"+System+"/result")==0;i++)Thread.Sleep(50);
  agent.Stop();
  Assert.True(File.Exists(saved));
  var posted=Run(new FakeCloud(),root,new object[0],1);
  Assert.Equal("MACHINE_SERVICES_REQUIRED",Wire.Text(posted[Node+"/commands/"+System+"/result"],"error"));
  Assert.False(File.Exists(saved));
 }
}
