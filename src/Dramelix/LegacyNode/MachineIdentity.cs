/*
 * Keeps a machine-wide node folder under the common application data directory, split into broker
 * and worker subfolders, and sets explicit ACLs on them. Secrets are encrypted with
 * LocalMachine-scope DPAPI, written to a temp file and then moved over the target. Load decrypts
 * the broker identity and checks its fields before returning it. AllowedServices reads a short
 * JSON list of service names and applies the same name rules SystemControl uses. DirectoryAcl,
 * PublicDirectory, WritePrivate and Load first reject a path with a reparse point anywhere along
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Dramelix.LegacyNode {
public static class MachineIdentity {
 /// <summary>
 /// Root is a writable static field, so changing it moves BrokerRoot and WorkerRoot, which are
 /// rebuilt from it on each read.
 /// </summary>
 public static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Dramelix\Node");
 public static string BrokerRoot { get { return Path.Combine(Root, "broker"); } }
 public static string WorkerRoot { get { return Path.Combine(Root, "worker"); } }
 /// <summary>
 /// The same entropy is passed to Protect and Unprotect, so a blob protected with other entropy
 /// cannot be read back by Load.
 /// </summary>
 private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Dramelix machine broker identity v2");
 public static bool Administrator { get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } }
 public static SecurityIdentifier WorkerSid { get { return (SecurityIdentifier)new NTAccount(@"NT SERVICE", "DramelixNodeWorker").Translate(typeof(SecurityIdentifier)); } }
 /// <summary>
 /// Turns on protection and drops inherited rules, so the folder's ACL holds only SYSTEM and
 /// Administrators with full control, plus Modify for the worker service account when worker is
 /// true. Each rule inherits to subfolders and files.
 /// </summary>
 public static void DirectoryAcl(string path, bool worker){
  AssertNoReparse(path); Directory.CreateDirectory(path); var s=new DirectorySecurity(); s.SetAccessRuleProtection(true,false);
  var inherit=InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit;
  foreach(var owner in new[]{new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null)}) s.AddAccessRule(new FileSystemAccessRule(owner,FileSystemRights.FullControl,inherit,PropagationFlags.None,AccessControlType.Allow));
  if(worker) s.AddAccessRule(new FileSystemAccessRule(WorkerSid,FileSystemRights.Modify,inherit,PropagationFlags.None,AccessControlType.Allow));
  Directory.SetAccessControl(path,s);
 }
 /// <summary>
 /// Same lockdown as DirectoryAcl, but the local Users group gets read and execute instead of the
 /// worker getting Modify.
 /// </summary>
 public static void PublicDirectory(string path){
  AssertNoReparse(path); Directory.CreateDirectory(path); var s=new DirectorySecurity(); s.SetAccessRuleProtection(true,false);
  var inherit=InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit;
  foreach(var owner in new[]{new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null)}) s.AddAccessRule(new FileSystemAccessRule(owner,FileSystemRights.FullControl,inherit,PropagationFlags.None,AccessControlType.Allow));
  s.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,null),FileSystemRights.ReadAndExecute,inherit,PropagationFlags.None,AccessControlType.Allow));
  Directory.SetAccessControl(path,s);
 }
 /// <summary>
 /// Adds to the ACL already on WorkerRoot instead of replacing it, so earlier rules stay in place.
 /// </summary>
 public static void WorkerOwnerAccess(SecurityIdentifier owner){
  var s=Directory.GetAccessControl(WorkerRoot);
  s.AddAccessRule(new FileSystemAccessRule(owner,FileSystemRights.Modify,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
  Directory.SetAccessControl(WorkerRoot,s);
 }
 /// <summary>
 /// Example: C:\ProgramData\Dramelix\Node\broker checks broker, Node, Dramelix, ProgramData and
 /// C:\, then GetDirectoryName returns null and the loop ends. Parts that do not exist yet are
 /// skipped, so a path can be checked before it is created.
 /// </summary>
 public static void AssertNoReparse(string path){
  var current=Path.GetFullPath(path);
  while(!string.IsNullOrEmpty(current)){
   if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new NodeError("MACHINE_REPARSE_POINT_REFUSED");
   var parent=Path.GetDirectoryName(current); if(parent==current)break; current=parent;
  }
 }
 public static void WritePrivate(string path,Dictionary<string,object> value){
  AssertNoReparse(path); var raw=Encoding.UTF8.GetBytes(Wire.Json(value));
  // The plaintext JSON bytes are zeroed as soon as the protected copy exists.
  var protectedBytes=ProtectedData.Protect(raw,Entropy,DataProtectionScope.LocalMachine); Array.Clear(raw,0,raw.Length);
  var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
  // CreateNew plus a random name gives each write its own temp file, and WriteThrough with
  // Flush(true) pushes the bytes to disk before the file takes the target's place.
  using(var file=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){
   file.Write(protectedBytes,0,protectedBytes.Length); file.Flush(true);
  }
  if(File.Exists(path))File.Replace(temp,path,null); else File.Move(temp,path);
 }
 public static Dictionary<string,object> Load(){
  var path=Path.Combine(BrokerRoot,"identity.dpapi"); AssertNoReparse(path);
  if(!File.Exists(path))throw new NodeError("MACHINE_IDENTITY_NOT_INSTALLED");
  // Anything over 64 KiB is refused before it is read or decrypted.
  if(new FileInfo(path).Length>65536)throw new NodeError("MACHINE_IDENTITY_INVALID");
  var raw=ProtectedData.Unprotect(File.ReadAllBytes(path),Entropy,DataProtectionScope.LocalMachine);
  var v=Wire.Map(Wire.Parse(Encoding.UTF8.GetString(raw))); Array.Clear(raw,0,raw.Length);
  // The return values are ignored here; these calls serve only as checks on the stored fields.
  Wire.Uuid(Wire.Text(v,"node_id")); Wire.Uuid(Wire.Text(v,"tenant_id")); Wire.Origin(Wire.Text(v,"control_url"));
  if(Wire.Text(v,"credential").Length<20)throw new NodeError("MACHINE_IDENTITY_INVALID");
  return v;
 }
 public static string[] AllowedServices(){
  var path=Path.Combine(BrokerRoot,"services.json"); if(!File.Exists(path)||new FileInfo(path).Length>8192)throw new NodeError("LOCAL_SERVICE_POLICY_INVALID");
  // The top level must be a JSON array of at most 20 entries, the same cap SystemControl puts on
  // its allowlist.
  var list=Wire.Parse(File.ReadAllText(path)) as object[]; if(list==null||list.Length>20)throw new NodeError("LOCAL_SERVICE_POLICY_INVALID");
  var result=new List<string>();
  // A single non-string entry rejects the whole file.
  foreach(var item in list){ var name=item as string; if(name==null)throw new NodeError("LOCAL_SERVICE_POLICY_INVALID"); SystemControl.ValidateService(name); result.Add(name); }
  return result.ToArray();
 }
}
}
