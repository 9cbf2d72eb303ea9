/*
 * Implements the platform calls with Windows APIs. Process and service listings are capped at 1024
 * rows each. A process is stopped only if it runs under the worker service identity and its start
 * time and executable hash match the values the listing reported. Services are controlled through
 * ServiceController, and a restart is requested through shutdown.exe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace Dramelix.LegacyNode {
public sealed class WindowsSystemPlatform : ISystemPlatform {
 [DllImport("advapi32.dll",SetLastError=true)]static extern bool OpenProcessToken(IntPtr process,uint access,out IntPtr token);
 [DllImport("kernel32.dll")]static extern bool CloseHandle(IntPtr handle);
 static bool IsWorker(System.Diagnostics.Process process){
  // Opens the token with query access only; if the token cannot be opened, the process is treated
  // as not a worker.
  IntPtr token; if(!OpenProcessToken(process.Handle,0x0008,out token))return false;
  try{ using(var id=new WindowsIdentity(token)) return id.Groups.Contains(MachineIdentity.WorkerSid); } finally{ CloseHandle(token); }
 }
 public object Inventory(){return global::Dramelix.LegacyNode.Inventory.Probe();}
 public object Processes(){
  var result=new List<object>();
  foreach(var process in System.Diagnostics.Process.GetProcesses()){ using(process)
   try{ if(result.Count>=1024)break;
    var worker=IsWorker(process) && !string.Equals(process.ProcessName,"Dramelix Node",StringComparison.OrdinalIgnoreCase);
    var row=Wire.Obj("pid",process.Id,"name",process.ProcessName,"session_id",process.SessionId,"working_set_bytes",process.WorkingSet64,"registered_worker_process",worker);
    // start_ticks is UTC ticks as text, and Handle parses it back for process_stop. The digest
    // comes from the same FileDigest call that StopManagedProcess compares against.
    if(worker){row["start_ticks"]=process.StartTime.ToUniversalTime().Ticks.ToString(); row["exe_sha256"]=ManagedGames.FileDigest(process.MainModule.FileName);}
    result.Add(row);
   }catch{}
  }
  return result;
 }
 public void StopManagedProcess(int pid,long startTicks,string exeSha256){
  if(pid<=4 || startTicks<=0 || !Regex.IsMatch(exeSha256 ?? "","^[a-f0-9]{64}$"))throw new NodeError("EXACT_MANAGED_PROCESS_REQUIRED");
  using(var process=System.Diagnostics.Process.GetProcessById(pid)){
   // Matching start ticks and hash ties the request to the exact process that was listed. A later
   // process that reuses the pid has a different start time.
   if(!IsWorker(process) || Regex.IsMatch(process.ProcessName,"^(System|Idle|smss|csrss|lsass|services|wininit|winlogon|MsMpEng|MsSense|mfe.*|McAfee.*|Dramelix Node)$",RegexOptions.IgnoreCase) || process.StartTime.ToUniversalTime().Ticks!=startTicks || ManagedGames.FileDigest(process.MainModule.FileName)!=exeSha256)throw new NodeError("EXACT_MANAGED_PROCESS_REQUIRED");
   process.Kill();
   // Kill returns before the process has ended, so the wait is what confirms the stop.
   if(!process.WaitForExit(10000))throw new NodeError("PROCESS_STOP_UNCONFIRMED");
  }
 }
 public object Services(){
  var result=new List<object>();
  foreach(var service in ServiceController.GetServices()){ using(service)
   try{ if(result.Count>=1024)break; result.Add(Wire.Obj("name",service.ServiceName,"display_name",service.DisplayName,"status",service.Status.ToString())); }catch{}
  }
  return result;
 }
 public void ServiceAction(string name,string action){
  using(var service=new ServiceController(name)){
   if(action=="stop"||action=="restart") if(service.Status!=ServiceControllerStatus.Stopped){service.Stop();service.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(30));}
   // Refresh is needed because Status is cached from the stop step. Without it, a restart could
   // see a stale value and skip Start.
   if(action=="start"||action=="restart"){service.Refresh();if(service.Status!=ServiceControllerStatus.Running){service.Start();service.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(30));}}
  }
 }
 public void Reboot(){
  var path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"shutdown.exe");
  // The arguments ask for an immediate restart with no force flag, so open applications are not
  // force-closed. A non-zero exit code or no exit within 10 seconds counts as a refusal.
  using(var process=System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path,"/r /t 0 /d p:4:1 /c \"Dramelix owner-reviewed restart\"") {UseShellExecute=false,CreateNoWindow=true})) if(!process.WaitForExit(10000) || process.ExitCode!=0)throw new NodeError("REBOOT_REQUEST_NOT_ACCEPTED");
 }
}
}
