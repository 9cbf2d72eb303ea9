/*
 * Declares a public constant holding a 64-character hex string, plus four interfaces covering
 * cloud requests, service installation, control-command validation and execution, and platform
 * inspection and control. Nothing here implements them.
 */
using System.Collections.Generic;

public static class PinnedArtifacts {
    public const string ForgeSha256="2c0065938de6df6f3deb4a08a3018940a1cc86111adb34a3be55d657857a11cc";
}

namespace Dramelix.LegacyNode {
public interface ICloudTransport {object Request(string origin,string method,string path,Dictionary<string,object> body,string bearer,Dictionary<string,object> identity);}
public interface IServiceSetup {void Install(string name,string binary,string account,string dependency);void Recovery(string name);void Start(string name);}
/// <summary>
/// Validate returns nothing, so an implementation can only reject a payload by throwing.
/// </summary>
public interface IControlDispatcher {void Validate(Dictionary<string,object> payload);Dictionary<string,object> Execute(string type,Dictionary<string,object> payload);}
public interface ISystemPlatform {object Inventory();object Processes();object Services();void ServiceAction(string service,string action);void StopManagedProcess(int pid,long startTicks,string exeSha256);void Reboot();}
}
