/*
 * Registers, configures, starts and inspects Windows services by calling the Service Control
 * Manager through advapi32, with ServiceController used only for starting. Install creates an
 * auto-start own-process service and sets its SID type, and Recovery separately adds
 * restart-on-failure actions. Start waits up to 30 seconds for Running, and ProcessId reads the
 * live process ID of one of two fixed service names. Native handles and unmanaged buffers are
 * released in finally blocks, innermost first, and failed native calls surface as NodeError codes.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Dramelix.LegacyNode {
    public sealed class WindowsServiceSetup : IServiceSetup {
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr OpenSCManager(string machine, string database, uint access);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr CreateService(IntPtr manager, string name, string display, uint access, uint type, uint start, uint error, string binary, string group, IntPtr tag, string dependencies, string account, string password);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr OpenService(IntPtr manager, string name, uint access);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool ChangeServiceConfig2(IntPtr service, uint level, IntPtr info);
        [DllImport("advapi32.dll")] private static extern bool CloseServiceHandle(IntPtr handle);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool QueryServiceStatusEx(IntPtr service, int level, IntPtr buffer, int size, out int needed);
        /// <summary>
        /// Mirrors SERVICE_FAILURE_ACTIONS: reset period in seconds, reboot message, command line,
        /// action count and a pointer to the action array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] private struct FailureActions { public uint Reset; public string Reboot; public string Command; public uint Count; public IntPtr Actions; }
        /// <summary>
        /// Mirrors SC_ACTION: action type and delay in milliseconds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct ActionEntry { public int Type; public uint Delay; }
        public void Install(string name, string binary, string account, string dependency) {
            if (!MachineIdentity.Administrator) throw new NodeError("VISIBLE_ELEVATED_SETUP_REQUIRED");
            // 0x3 requests connect plus create-service rights on the local active database.
            IntPtr manager = OpenSCManager(null, null, 0x3);
            if (manager == IntPtr.Zero) throw new NodeError("SCM_ACCESS_REFUSED");
            try {
                string display = name == "DramelixNodeBroker" ? "Dramelix Cloud Node Broker" : "Dramelix restricted game and workforce worker";
                // Creates a Win32 own-process (0x10), auto-start (0x2) service with normal error
                // control; a single dependency becomes a double-null-terminated multi-string, and
                // a null account runs the service as LocalSystem.
                IntPtr service = CreateService(manager, name, display, 0xF01FF, 0x10, 0x2, 1, binary, null, IntPtr.Zero, dependency == null ? null : dependency + "\0\0", account, null);
                if (service == IntPtr.Zero) throw new NodeError("SERVICE_INSTALL_NOT_CONFIRMED_PRESERVED");
                try {
                    IntPtr sid = Marshal.AllocHGlobal(4);
                    // Level 5 is the service SID setting; writing 1 selects the unrestricted SID
                    // type, so the service gets its own SID in its token.
                    try { Marshal.WriteInt32(sid, 1); if (!ChangeServiceConfig2(service, 5, sid)) throw new NodeError("SERVICE_SID_CONFIGURATION_FAILED"); } finally { Marshal.FreeHGlobal(sid); }
                } finally { CloseServiceHandle(service); }
            } finally { CloseServiceHandle(manager); }
        }
        public void Recovery(string name) {
            IntPtr manager = OpenSCManager(null, null, 0x1);
            if (manager == IntPtr.Zero) throw new NodeError("SCM_ACCESS_REFUSED");
            try {
                // SERVICE_START access is needed alongside change-config because the failure
                // actions include restarts.
                IntPtr service = OpenService(manager, name, 0x2 | 0x10);
                if (service == IntPtr.Zero) throw new NodeError("SERVICE_CONFIGURATION_REFUSED");
                try {
                    int size = Marshal.SizeOf(typeof(ActionEntry));
                    IntPtr actions = Marshal.AllocHGlobal(size * 3);
                    IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FailureActions)));
                    try {
                        // Three restart actions (type 1): i = 0, 1, 2 gives delays of 30000, 60000
                        // and 90000 ms, each written at byte offset size × i.
                        for (int i = 0; i < 3; i++) Marshal.StructureToPtr(new ActionEntry { Type = 1, Delay = (uint)(30000 * (i + 1)) }, new IntPtr(actions.ToInt64() + size * i), false);
                        // The failure count resets after 86400 seconds, one day; Reboot and
                        // Command stay null.
                        var failure = new FailureActions { Reset = 86400, Count = 3, Actions = actions };
                        Marshal.StructureToPtr(failure, ptr, false);
                        // Level 2 applies the failure actions; both buffers must stay allocated
                        // until this call returns, so they are freed only in the finally block.
                        if (!ChangeServiceConfig2(service, 0x2, ptr)) throw new NodeError("SERVICE_RECOVERY_CONFIGURATION_FAILED");
                    } finally { Marshal.FreeHGlobal(ptr); Marshal.FreeHGlobal(actions); }
                } finally { CloseServiceHandle(service); }
            } finally { CloseServiceHandle(manager); }
        }
        /// <summary>
        /// WaitForStatus throws a timeout exception if Running is not reached within 30 seconds.
        /// </summary>
        public void Start(string name) { using (var service = new ServiceController(name)) { service.Start(); service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)); } }
        public static int ProcessId(string name) {
            if (name != "DramelixNodeBroker" && name != "DramelixNodeWorker") throw new NodeError("REGISTERED_SERVICE_REQUIRED");
            IntPtr manager = OpenSCManager(null, null, 0x1);
            if (manager == IntPtr.Zero) throw new NodeError("SCM_QUERY_UNAVAILABLE");
            try {
                IntPtr service = OpenService(manager, name, 0x4);
                if (service == IntPtr.Zero) throw new NodeError("SERVICE_QUERY_UNAVAILABLE");
                try {
                    // 36 bytes is the size of SERVICE_STATUS_PROCESS, which level 0 of
                    // QueryServiceStatusEx fills.
                    IntPtr buffer = Marshal.AllocHGlobal(36);
                    try {
                        int needed;
                        if (!QueryServiceStatusEx(service, 0, buffer, 36, out needed)) throw new NodeError("SERVICE_PID_UNVERIFIED");
                        // Offset 28 is dwProcessId, after seven 4-byte status fields; it reads 0
                        // when the service is not running.
                        return Marshal.ReadInt32(buffer, 28);
                    } finally { Marshal.FreeHGlobal(buffer); }
                } finally { CloseServiceHandle(service); }
            } finally { CloseServiceHandle(manager); }
        }
    }
}
