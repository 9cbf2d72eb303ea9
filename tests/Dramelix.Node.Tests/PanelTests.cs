using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dramelix.LegacyNode;
using Xunit;

/// <summary>
/// The window's tabs, shown in a real form under Xvfb and clicked as a user clicks them; the Cloud
/// behind them is the tests' own request function.
/// </summary>
public class PanelTests {
 /// <summary>
 /// The one node the fake Cloud lists. Host is the hostname a destructive file action must be
 /// confirmed with, matched exactly.
 /// </summary>
 const string NodeId = "ffd9db19-b318-4254-95d5-b894a1db9c11", Host = "node-pc";
 /// <summary>
 /// Every request body posted to the fake Cloud, in order. Tests count it to prove that a refused
 /// action was never sent. Node reads and writes it only under a lock.
 /// </summary>
 readonly List<Dictionary<string,object>> sent = new List<Dictionary<string,object>>();

 static IEnumerable<Control> All(Control root){ foreach(Control child in root.Controls){ yield return child; foreach(var inner in All(child))yield return inner; } }
 static void Click(Control root,string text){ All(root).OfType<Button>().First(b=>b.Text==text).PerformClick(); }
 static string Shown(Control root){ return string.Join("\n",All(root).OfType<Label>().Select(l=>l.Text)); }
 /// <summary>
 /// Pumps the message loop so the panel's callbacks can run. 400 tries of 25 ms gives about 10
 /// seconds before the final assert fails.
 /// </summary>
 static void Until(Func<bool> done){ for(int i=0;i<400&&!done();i++){ Application.DoEvents(); System.Threading.Thread.Sleep(25); } Assert.True(done()); }
 /// <summary>
 /// The DoEvents after Show lets the form finish showing before any button is clicked.
 /// </summary>
 static Form Show(Control panel){ var form=new Form{Width=900,Height=700}; panel.Dock=DockStyle.Fill; form.Controls.Add(panel); form.Show(); Application.DoEvents(); return form; }

 /// <summary>
 /// Answers a control request as a node would: the acknowledgment at once, the outcome on the
 /// first readback.
 /// </summary>
 object Node(string path,object body){
  if(path=="/api/v1/nodes")return new object[]{Wire.Obj("id",NodeId,"hostname",Host,"status","online")};
  // A body means a new request. It is recorded and acknowledged with its own request_id and op,
  // but the acknowledgment carries no outcome.
  if(body!=null){ var request=Wire.Map(body); lock(sent)sent.Add(request); return Wire.Obj("node_id",NodeId,"request_id",request["request_id"],"op",request["op"],"command_id",Guid.NewGuid().ToString()); }
  // A readback always answers the most recently recorded request, whatever the path names.
  Dictionary<string,object> asked; lock(sent)asked=sent.Last(); var op=Wire.Text(asked,"op");
  // Any op not matched below reads back as a failed outcome.
  object result=Wire.Obj("ok",false,"error","UNSUPPORTED_FILE_OPERATION");
  // A 4 by 3 bitmap, so the test can check a width of 4 on the picture it shows.
  if(op=="capture"){ using(var bitmap=new Bitmap(4,3))using(var png=new MemoryStream()){ bitmap.Save(png,ImageFormat.Png); result=Wire.Obj("ok",true,"png_b64",Convert.ToBase64String(png.ToArray())); } }
  if(op=="roots")result=Wire.Obj("ok",true,"roots",new object[]{Wire.Obj("root_id","2d6f2b1c-3a4e-4f5a-8b6c-7d8e9f0a1b2c","name","share","path",@"C:\share","writable",true)});
  if(op=="mkdir"||op=="service_restart")result=Wire.Obj("ok",true);
  return Wire.Obj("node_id",NodeId,"request_id",asked["request_id"],"op",op,"status","succeeded","outcome_known",true,"command_id",Guid.NewGuid().ToString(),"result",result);
 }

 [Fact]
 public void WindowShowsItsFiveTabsWithThePanelsSignedOut(){
  using(var window=new NodeWindow()){
   var tabs=All(window).OfType<TabControl>().Single();
   Assert.Equal(new[]{"Cloud connection","Minecraft and FiveM","System and boot services","Remote desktop and files","Minecraft private players"},tabs.TabPages.Cast<TabPage>().Select(p=>p.Text).ToArray());
   // Tab 3 is remote desktop and files. Before any session is set, all of its buttons stay
   // disabled.
   Assert.All(All(tabs.TabPages[3]).OfType<Button>(),b=>Assert.False(b.Enabled));
  }
 }

 [Fact]
 public void RemotePanelCapturesReadsRootsAndMakesAFolderOnlyWithTheExactHostname(){
  var panel=new RemotePanel(Node,()=>"");
  using(var form=Show(panel)){
   panel.SetSession(true);
   Click(panel,"Capture desktop");
   // With no node selected, the capture is refused in the panel and nothing reaches the Cloud.
   Assert.Contains("Select an enrolled node first.",Shown(panel)); Assert.Empty(sent);
   Click(panel,"Select an enrolled node");
   var nodes=All(panel).OfType<ComboBox>().First();
   // The node list loads asynchronously, so the test waits for its single entry before selecting
   // it.
   Until(()=>nodes.Items.Count==1); nodes.SelectedIndex=0;
   Click(panel,"Capture desktop");
   var picture=All(panel).OfType<PictureBox>().Single();
   Until(()=>picture.Image!=null); Assert.Equal(4,picture.Image.Width);
   Click(panel,"Read file roots");
   var roots=All(panel).OfType<ComboBox>().Last();
   Until(()=>roots.Items.Count==1);
   var boxes=All(panel).OfType<TextBox>().ToArray();
   // Box 0 is the folder path and box 2 the hostname confirmation. The upper-cased hostname
   // differs only in case and must still be refused.
   boxes[0].Text="new-folder"; boxes[2].Text=Host.ToUpperInvariant();
   Until(()=>All(panel).OfType<Button>().All(b=>b.Enabled));
   Click(panel,"Make folder");
   // The two requests sent so far are the capture and the roots read. The mkdir with a mismatched
   // hostname never went out.
   Assert.Contains("EXACT_HOSTNAME_CONFIRMATION_REQUIRED",Shown(panel)); Assert.Equal(2,sent.Count);
   boxes[2].Text=Host;
   Click(panel,"Make folder");
   Until(()=>Shown(panel).Contains("Folder created: new-folder"));
   Assert.Equal(Wire.Obj("kind","files","op","mkdir"),Wire.Obj("kind",sent[2]["kind"],"op",sent[2]["op"]));
   Assert.Equal(Host,sent[2]["confirm"]);
   Assert.Equal("new-folder",Wire.Text(Wire.Map(sent[2]["args"]),"path"));
   panel.SetSession(false);
   // Signing out clears the captured picture and the roots list.
   Assert.Null(picture.Image); Assert.Empty(roots.Items);
  }
 }
 [Fact]
 public void PlayersPanelConnectsAPlayerReadsItsKnownOutcomeAndRefusesASlashCommandBeforeSendingIt(){
  const string Server="3c1d2e4f-5a6b-4c7d-8e9f-0a1b2c3d4e5f", Player="6b76fe4d-aab8-4522-a641-ca654a5ef5f3";
  var server=Wire.Obj("id",Server,"name","survival","game_type","minecraft","node_id",NodeId);
  Func<string,object,object> cloud=(path,body)=>{
   if(path=="/api/v1/auth/me")return Wire.Obj("id","88898138-87ad-4f2e-a9c9-3a2e3005c97a","role","owner","tenant_id","4fa4e9c4-eace-4cc4-84fb-459d93b2aaea");
   if(path=="/api/v1/game-servers")return new object[]{server};
   if(path=="/api/v1/nodes")return new object[]{Wire.Obj("id",Player,"hostname","player-pc","status","online","labels",Wire.Obj("minecraft.players.v1",true))};
   if(path=="/api/v1/game-servers/"+Server)return server;
   var asked=Wire.Map(body); lock(sent)sent.Add(asked);
   return Wire.Obj("server_id",Server,"player_id",asked["player_id"],"client_node_id",asked["client_node_id"],"op",asked["op"],"command_id",Guid.NewGuid().ToString(),"status","succeeded","outcome_known",true,"result",Wire.Obj("ok",true,"connected",true));
  };
  var panel=new MinecraftPlayersPanel(cloud,()=>NodeId);
  using(var form=Show(panel)){
   panel.SetSession(true);
   Click(panel,"Refresh owned targets");
   Until(()=>Shown(panel).Contains("1 owned Minecraft server(s), 1 configured modern player node(s)"));
   // Excludes the text box inside numeric up-down controls so that the indices below line up.
   var boxes=All(panel).OfType<TextBox>().Where(b=>!(b.Parent is UpDownBase)).ToArray();
   boxes[2].Text=Guid.NewGuid().ToString();
   Click(panel,"Connect selected real player");
   Until(()=>Shown(panel).Contains("saved. Use Read to observe"));
   // The player node comes from the node list, and the expected server node comes from the panel's
   // current-node function.
   Assert.Equal("connect",sent[0]["op"]); Assert.Equal(Player,sent[0]["client_node_id"]); Assert.Equal(NodeId,sent[0]["expected_server_node_id"]);
   Until(()=>All(panel).OfType<Button>().All(b=>b.Enabled));
   Click(panel,"Read / reconcile last request");
   Until(()=>Shown(panel).Contains("Known historical player command result"));
   // A chat line that is a slash command after a leading space. It must be refused before it is
   // sent.
   boxes[3].Text="{\"type\":\"chat\",\"text\":\" /op me\"}";
   Until(()=>All(panel).OfType<Button>().All(b=>b.Enabled));
   Click(panel,"Send typed action");
   Until(()=>Shown(panel).Contains("PLAYER_ACTION_INVALID"));
   // Only the connect was recorded. The refused action never reached the Cloud.
   Assert.Single(sent);
  }
 }
 [Fact]
 public void SystemPanelStartsNoChangeWhileTheLastOutcomeIsStillBeingRead(){
  // Removes saved receipts from earlier runs so that only this run's request counts.
  var receipt=Path.Combine(LegacyNode.DataRoot,"system-control",NodeId+".json"); File.Delete(receipt); File.Delete(Path.Combine(LegacyNode.DataRoot,"system-read",NodeId+".json"));
  var readback=new System.Threading.ManualResetEventSlim(); int reads=0;
  // The first control-request readback blocks for up to 5 s on readback, keeping the read in
  // flight while the stop is clicked.
  Func<string,object,object> cloud=(path,body)=>{ var answer=Node(path,body); if(body==null&&path.Contains("/control-requests/")&&System.Threading.Interlocked.Increment(ref reads)==1)readback.Wait(5000); return answer; };
  var panel=new SystemPanel(cloud,()=>NodeId,delegate{});
  using(var form=Show(panel)){
   try{
    panel.SetSession(true);
    Click(panel,"Select an enrolled system node");
    Until(()=>All(panel).OfType<ComboBox>().First().Items.Count==1);
    All(panel).OfType<TextBox>().ElementAt(1).Text=Host;
    Click(panel,"service restart");
    Until(()=>Shown(panel).Contains("Canonical system request acknowledged"));
    Until(()=>All(panel).OfType<Button>().All(b=>b.Enabled));
    Click(panel,"Read exact last system outcomes");
    // This is clicked while the read is still pending. It must not start a new change.
    Click(panel,"service stop");
    // Pumps for about a second so that a stop, had it started, would have been posted before the
    // read is released.
    for(int i=0;i<40;i++){ Application.DoEvents(); System.Threading.Thread.Sleep(25); }
    readback.Set();
    Until(()=>Shown(panel).Contains("Saved system change resolved."));
    // The saved receipt still names the last request sent. If the stop had been posted, the two
    // would differ.
    Assert.Equal(sent.Last()["request_id"],Wire.Map(Wire.Parse(File.ReadAllText(receipt)))["request_id"]);
   }finally{ File.Delete(receipt); }
  }
 }
}
