using System;
using System.Collections.Generic;
using Microsoft.VisualBasic.Devices;

namespace Dramelix.LegacyNode {
/// <summary>
/// What the node reports of itself with each heartbeat and in a status read.
/// </summary>
public static class Inventory {
 public static Dictionary<string,object> Probe(){
  var info=new ComputerInfo();
  long total=(long)info.TotalPhysicalMemory, available=(long)info.AvailablePhysicalMemory;
  return Wire.Obj("hostname",Environment.MachineName,"ram_bytes",total,"ram_used_bytes",total-available);
 }
}
}
