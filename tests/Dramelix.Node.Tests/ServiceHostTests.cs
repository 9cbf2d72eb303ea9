using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Dramelix.LegacyNode;
using Xunit;

public class ServiceHostTests {
 const string NodeId = "ffd9db19-b318-4254-95d5-b894a1db9c11", TenantId = "4fa4e9c4-eace-4cc4-84fb-459d93b2aaea";
 static readonly Dictionary<string,object> Identity = Wire.Obj("node_id",NodeId,"tenant_id",TenantId,"control_url","https://localhost:9100","credential","credential-of-at-least-20");
 static ServiceHost.BrokerDispatcher Broker(){ return new ServiceHost.BrokerDispatcher(new SystemControl(new WindowsSystemPlatform(),Identity,new string[0])); }
 /// <summary>
 /// The scope is this machine's hostname, the request expires one minute after requested_at, and no
 /// confirmed hostname is filled in.
 /// </summary>
 static Dictionary<string,object> Reviewed(string kind,string op,string node){
  var now=DateTime.UtcNow;
  return Wire.Obj("command_id",Guid.NewGuid().ToString(),"kind",kind,"op",op,"args",Wire.Obj(),"request_id",Guid.NewGuid().ToString(),
   "scope",Wire.Obj("node_id",node,"tenant_id",TenantId,"hostname",Environment.MachineName,"owner_user_id",Guid.NewGuid().ToString()),
   "requested_at",now.ToString("o"),"expires_at",now.AddMinutes(1).ToString("o"),"confirmed_hostname","");
 }

 [Fact]
 public void BrokerAnswersAReviewedStatusWithThisMachinesInventory(){
  var payload=Reviewed("system","status",NodeId); var broker=Broker();
  broker.Validate(payload);
  var result=broker.Execute("system",payload);
  Assert.Equal(true,result["ok"]);
  Assert.Equal(Environment.MachineName,Wire.Text(Wire.Map(result["inventory"]),"hostname"));
 }

 [Fact]
 public void BrokerReviewsFilesAndDesktopBeforeHandingThemOver(){
  var broker=Broker();
  // A desktop command scoped to another node id is refused before it is handed to any helper.
  Assert.Equal("EXACT_OWNER_REVIEW_REQUIRED",Assert.Throws<NodeError>(()=>broker.Execute("desktop",Reviewed("desktop","capture","0b0c9f1e-51a3-4c56-9a55-6a5f1b6f0a11"))).Code);
  Assert.Equal("EXACT_HOSTNAME_CONFIRMATION_REQUIRED",Assert.Throws<NodeError>(()=>broker.Execute("files",Reviewed("files","mkdir",NodeId))).Code);
  // An unknown kind fails already at Validate.
  Assert.Equal("COMMAND_KIND_UNSUPPORTED",Assert.Throws<NodeError>(()=>broker.Validate(Reviewed("shell","run",NodeId))).Code);
 }

 /// <summary>
 /// The signed-in user's helper, started as the program starts it, answers a capture that the
 /// broker hands over with a PNG of this screen.
 /// </summary>
 [Fact]
 public void UserHelperAnswersAHandedOverCaptureWithAPngOfTheScreen(){
  var exe=typeof(ServiceHost).Assembly.Location;
  // The helper runs in its own mono process, as the program starts it, and is killed even if an
  // assert fails.
  using(var helper=Process.Start(new ProcessStartInfo("mono","\""+exe+"\" --user-helper"){UseShellExecute=false})){
   try{
    var result=Broker().Execute("desktop",Reviewed("desktop","capture",NodeId));
    Assert.Equal(true,result["ok"]);
    var png=Convert.FromBase64String(Wire.Text(result,"png_b64"));
    // These are the first four bytes of the standard PNG signature.
    Assert.Equal(new byte[]{0x89,0x50,0x4E,0x47},new[]{png[0],png[1],png[2],png[3]});
    Assert.True(Convert.ToInt32(result["width"])>0);
   }finally{ helper.Kill(); }
  }
 }

 /// <summary>
 /// On a machine bound to the machine services, the Run entry's --startup starts the signed-in
 /// user's helper, not a per-user agent: the broker's hand-over is answered.
 /// </summary>
 [Fact]
 public void StartupOnABoundMachineStartsTheUserHelper(){
  var exe=typeof(ServiceHost).Assembly.Location; var binding=Path.Combine(MachineIdentity.Root,"binding.json");
  // The binding names this test's node, so --startup must start the user helper.
  Directory.CreateDirectory(MachineIdentity.Root); File.WriteAllText(binding,Wire.Json(Wire.Obj("node_id",NodeId,"owner_sid","S-1-5-21-1-2-3-1001","workforce",false)));
  using(var startup=Process.Start(new ProcessStartInfo("mono","\""+exe+"\" --startup"){UseShellExecute=false})){
   // Killing the startup process alone may not stop the helper it started, so pkill also ends any
   // remaining --user-helper process.
   try{ Assert.Equal(true,Broker().Execute("desktop",Reviewed("desktop","capture",NodeId))["ok"]); }
   finally{ File.Delete(binding); startup.Kill(); Process.Start("pkill","-f -- --user-helper").WaitForExit(); }
  }
 }

 [Fact]
 public void LocalGameToolsStayOnTheUsersGamesWhenTheMachineIsBoundToAnotherNode(){
  // Points the root at a fresh temp folder and restores it in finally.
  var root=MachineIdentity.Root; MachineIdentity.Root=FakeCloud.TempRoot();
  try{
   File.WriteAllText(Path.Combine(MachineIdentity.Root,"binding.json"),Wire.Json(Wire.Obj("node_id","0b0c9f1e-51a3-4c56-9a55-6a5f1b6f0a11","owner_sid","S-1-5-21-1-2-3-1001","workforce",false)));
   Assert.Equal("MACHINE_BINDING_NODE_MISMATCH",Assert.Throws<NodeError>(()=>ServiceHost.ConfigureLocalGameTools(Identity)).Code);
   // After the mismatch, the game tools' root override stays unset.
   Assert.Null(ManagedGames.RootOverride);
  }finally{ MachineIdentity.Root=root; }
 }

 [Fact]
 public void InstallRefusesAProtectedServiceBeforeTheCloudOrTheServiceManager(){
  var cloud=new FakeCloud(); var setup=new Setup();
  Assert.Equal("PROTECTED_SERVICE_REFUSED",Assert.Throws<NodeError>(()=>ServiceHost.InstallExisting(Identity,"token",new[]{"Spooler","WinDefend"},cloud,setup,false,new string[0],false)).Code);
  // The refusal comes before any Cloud call or service setup step.
  Assert.Empty(cloud.Calls); Assert.Empty(setup.Calls);
 }
 /// <summary>
 /// Records the service calls instead of touching the service manager.
 /// </summary>
 sealed class Setup : IServiceSetup {
  public readonly List<string> Calls = new List<string>();
  public void Install(string name,string binary,string account,string dependency){ Calls.Add("install "+name); }
  public void Recovery(string name){ Calls.Add("recovery "+name); }
  public void Start(string name){ Calls.Add("start "+name); }
 }
}
