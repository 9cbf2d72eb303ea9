using Microsoft.Win32;

namespace Dramelix.LegacyNode {
/// <summary>
/// The current user's Run entry that connects the saved node at Windows sign-in. Nothing
/// machine-wide is written.
/// </summary>
public static class Startup {
 const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
 const string ValueName = "Dramelix Node";
 public static bool IsEnabled(){
  try{ using(var key=Registry.CurrentUser.OpenSubKey(RunKey,false)) return key!=null&&key.GetValue(ValueName) is string; }catch{ return false; }
 }
 /// <summary>
 /// Writes the entry only when a node identity is saved for it to load; returns the text for the
 /// status line.
 /// </summary>
 public static string Install(string exePath,string dataRoot,bool enable){
  using(var key=Registry.CurrentUser.CreateSubKey(RunKey)){
   if(!enable){
    if(key.GetValue(ValueName)==null)return "no startup entry";
    key.DeleteValue(ValueName,false); return "startup entry removed";
   }
   if(IdentityStore.Load(dataRoot)==null)return "startup not enabled: no saved node identity";
   key.SetValue(ValueName,"\""+exePath+"\" --startup",RegistryValueKind.String);
   return "startup entry for this Windows user";
  }
 }
}
}
