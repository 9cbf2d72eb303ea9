/*
 * Gates each system operation sent to this node. Handle reads the op name, and Review checks that
 * the request names this node, tenant and host and falls in a short time window. Handle then
 * passes the work to ISystemPlatform. Ops that change state also need the hostname typed back
 * exactly, and service ops may only name a service from the allowlist built in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Dramelix.LegacyNode {
public sealed class SystemControl {
 private readonly ISystemPlatform platform; private readonly string nodeId; private readonly string tenantId; private readonly HashSet<string> allowed;
 public SystemControl(ISystemPlatform os,Dictionary<string,object> identity,IEnumerable<string> registeredServices){
  platform=os; nodeId=Wire.Uuid(Wire.Text(identity,"node_id")); tenantId=Wire.Uuid(Wire.Text(identity,"tenant_id")); allowed=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // The set ignores case, so names that differ only in case count once. The count check runs after
  // each add, so a 21st distinct name throws.
  foreach(var service in registeredServices){ValidateService(service);allowed.Add(service);if(allowed.Count>20)throw new NodeError("SERVICE_ALLOWLIST_TOO_LARGE");}
 }
 /// <summary>
 /// The name must be 1 to 100 letters, digits, underscores, dots or hyphens; null is tested as
 /// empty and fails. The listed security and core services, and the broker itself, are refused even
 /// when they are allowlisted.
 /// </summary>
 public static void ValidateService(string name){if(!Regex.IsMatch(name??"","^[A-Za-z0-9_.-]{1,100}$"))throw new NodeError("SERVICE_NAME_INVALID");if(Regex.IsMatch(name,"^(WinDefend|WdNisSvc|SecurityHealthService|Sense|MpsSvc|BFE|RpcSs|DcomLaunch|SamSs|EventLog|Winlogon|mfe.*|McAfee.*|MsMp.*|DramelixNodeBroker)$",RegexOptions.IgnoreCase))throw new NodeError("PROTECTED_SERVICE_REFUSED");}
 public void Review(Dictionary<string,object> body,string op){
  var scope=body.ContainsKey("scope")?Wire.Map(body["scope"]):Wire.Obj();
  DateTimeOffset exp,requested;
  // Time window: requested_at may be no more than 2 seconds ahead of now and no more than 2
  // minutes behind it. expires_at must be after now and at most 2 minutes after requested_at.
  // Example: requested 10:00:00, now 10:01:00, expires 10:02:00 passes; expires 10:02:01 fails.
  if(Wire.Text(scope,"node_id")!=nodeId||Wire.Text(scope,"tenant_id")!=tenantId||!string.Equals(Wire.Text(scope,"hostname"),Environment.MachineName,StringComparison.OrdinalIgnoreCase)||Wire.Text(body,"op")!=op||!DateTimeOffset.TryParse(Wire.Text(body,"expires_at"),out exp)||!DateTimeOffset.TryParse(Wire.Text(body,"requested_at"),out requested)||requested>DateTimeOffset.UtcNow.AddSeconds(2)||exp<=DateTimeOffset.UtcNow||exp>requested.AddMinutes(2)||requested<DateTimeOffset.UtcNow.AddMinutes(-2))throw new NodeError("EXACT_OWNER_REVIEW_REQUIRED");
  Wire.Uuid(Wire.Text(body,"request_id"));Wire.Uuid(Wire.Text(scope,"owner_user_id"));
  bool read=op=="status"||op=="processes"||op=="services"||op=="roots"||op=="list"||op=="read"||op=="capture";
  // The typed-back hostname must match with exact case, while the scope hostname above is compared
  // ignoring case.
  if(!read&&!string.Equals(Wire.Text(body,"confirmed_hostname"),Environment.MachineName,StringComparison.Ordinal))throw new NodeError("EXACT_HOSTNAME_CONFIRMATION_REQUIRED");
 }
 public Dictionary<string,object> Handle(Dictionary<string,object> body){
  var op=Wire.Text(body,"op"); Review(body,op); var args=body.ContainsKey("args")?Wire.Map(body["args"]):Wire.Obj();
  if(op=="status")return Wire.Obj("ok",true,"inventory",platform.Inventory());
  if(op=="processes")return Wire.Obj("ok",true,"processes",platform.Processes());
  if(op=="services")return Wire.Obj("ok",true,"services",platform.Services(),"registered_services",new List<string>(allowed));
  // pid must arrive as a boxed int or long that fits in int; a long above int.MaxValue fails
  // TryParse. start_ticks is text and is parsed to a long.
  if(op=="process_stop"){object rawPid;int pid;long start;if(!args.TryGetValue("pid",out rawPid)||!(rawPid is int||rawPid is long)||!int.TryParse(Convert.ToString(rawPid),out pid)||!long.TryParse(Wire.Text(args,"start_ticks"),out start))throw new NodeError("EXACT_MANAGED_PROCESS_REQUIRED");platform.StopManagedProcess(pid,start,Wire.Text(args,"exe_sha256"));return Wire.Obj("ok",true,"pid",pid,"state","managed_process_stopped");}
  // Review runs again right before the reboot, so an expired request is stopped at this point.
  if(op=="reboot"){ Review(body,op); platform.Reboot(); return Wire.Obj("ok",true,"state","reboot_requested_no_forced_close","boot_verified",false); }
  if(op!="service_start"&&op!="service_stop"&&op!="service_restart")throw new NodeError("SYSTEM_OPERATION_UNSUPPORTED");
  var name=Wire.Text(args,"service_name"); ValidateService(name); if(!allowed.Contains(name))throw new NodeError("SERVICE_NOT_REGISTERED_LOCALLY"); Review(body,op);
  // Substring(8) drops the "service_" prefix, leaving start, stop or restart.
  platform.ServiceAction(name,op.Substring(8)); return Wire.Obj("ok",true,"service_name",name,"operation",op);
 }
}
}
