using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Dramelix.LegacyNode {
/// <summary>
/// The per-user node identity (node_id, tenant_id, control_url, credential), kept encrypted for the
/// current Windows user in the node's data folder.
/// </summary>
public static class IdentityStore {
 static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Dramelix user node identity v1");
 static string PathIn(string dataRoot){ return Path.Combine(dataRoot,"identity.dpapi"); }
 /// <summary>
 /// Null when nothing is saved. A file that is too large, cannot be decrypted or lacks a valid
 /// field is refused and left in place.
 /// </summary>
 public static Dictionary<string,object> Load(string dataRoot){
  var path=PathIn(dataRoot); MachineIdentity.AssertNoReparse(path);
  if(!File.Exists(path))return null;
  if(new FileInfo(path).Length>65536)throw new NodeError("NODE_IDENTITY_INVALID");
  byte[] raw;
  try{ raw=ProtectedData.Unprotect(File.ReadAllBytes(path),Entropy,DataProtectionScope.CurrentUser); }catch(CryptographicException){ throw new NodeError("NODE_IDENTITY_INVALID"); }
  try{ return Check(Wire.Map(Wire.Parse(Encoding.UTF8.GetString(raw)))); }catch(NodeError){ throw new NodeError("NODE_IDENTITY_INVALID"); }finally{ Array.Clear(raw,0,raw.Length); }
 }
 /// <summary>
 /// Written whole: a new temp file that then replaces the old one, as MachineIdentity.WritePrivate
 /// does.
 /// </summary>
 public static void Save(string dataRoot,Dictionary<string,object> identity){
  Check(identity); Directory.CreateDirectory(dataRoot);
  var path=PathIn(dataRoot); MachineIdentity.AssertNoReparse(path);
  var raw=Encoding.UTF8.GetBytes(Wire.Json(identity));
  var protectedBytes=ProtectedData.Protect(raw,Entropy,DataProtectionScope.CurrentUser); Array.Clear(raw,0,raw.Length);
  var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
  using(var file=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){ file.Write(protectedBytes,0,protectedBytes.Length); file.Flush(true); }
  if(File.Exists(path))File.Replace(temp,path,null); else File.Move(temp,path);
 }
 static Dictionary<string,object> Check(Dictionary<string,object> v){
  Wire.Uuid(Wire.Text(v,"node_id")); Wire.Uuid(Wire.Text(v,"tenant_id")); Wire.Origin(Wire.Text(v,"control_url"));
  if(Wire.Text(v,"credential").Length<20)throw new NodeError("NODE_IDENTITY_INVALID");
  return v;
 }
}
}
