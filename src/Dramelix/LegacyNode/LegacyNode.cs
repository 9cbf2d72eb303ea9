using System;
using System.IO;
using System.Windows.Forms;

namespace Dramelix.LegacyNode {
/// <summary>
/// The program's start. With no argument it opens the connector window; the other modes are the
/// owner's machine-service setup, the per-user startup entry and the machine services.
/// </summary>
public static class LegacyNode {
 /// <summary>
 /// The current user's node data: identity, receipts and, unless machine services take them over,
 /// the managed games.
 /// </summary>
 public static readonly string DataRoot = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Dramelix"),"Node");
 [STAThread]
 public static int Main(string[] args){
  Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
  try{
   switch(args.Length==0?"":args[0]){
    case "": Application.Run(new NodeWindow()); break;
    case "--service-setup": SystemPanel.SetupWindow(); break;
    case "--startup": {
     // A machine bound to the machine services has no per-user agent: the broker holds the node.
     if(File.Exists(ServiceHost.BindingPath)){ try{ ServiceHost.StartVisibleUserHelper(); }catch{} Application.Run(new NodeWindow()); break; }
     var identity=IdentityStore.Load(DataRoot); if(identity==null)throw new NodeError("SAVED_NODE_IDENTITY_REQUIRED");
     var agent=new Agent(new CloudTransport(),identity,DataRoot); agent.Start();
     try{ Application.Run(new NodeWindow(agent)); }finally{ agent.Stop(); }
     break;
    }
    case "--broker": ServiceHost.RunBroker(); break;
    case "--worker": ServiceHost.RunWorker(); break;
    case "--user-helper": ServiceHost.RunUserHelper(); break;
    default: throw new NodeError("UNKNOWN_START_MODE");
   }
   return 0;
  }catch(NodeError e){ MessageBox.Show(e.Code,"Dramelix Node",MessageBoxButtons.OK,MessageBoxIcon.Warning); return 1; }
 }
}
}
