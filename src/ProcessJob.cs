/*
 * Wraps a Windows job object so a child process and the processes it starts can be ended together.
 * The constructor creates the job and sets its extended limits, Assign adds a started process,
 * Cancel ends it, and Dispose closes the handle. If the job can't be created, configured or
 * assigned, Cancel falls back to ending the process tree with taskkill and then calling
 * Process.Kill.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace ObriTro {
    sealed class ProcessJob : IDisposable {
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] static extern IntPtr CreateJobObject(IntPtr attr, string name);
        [DllImport("kernel32.dll")] static extern bool SetInformationJobObject(IntPtr job, int info, ref Extended data, uint length);
        [DllImport("kernel32.dll")] static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll")] static extern bool TerminateJobObject(IntPtr job, uint code);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
        IntPtr handle; bool assigned;
        public ProcessJob() {
            handle = CreateJobObject(IntPtr.Zero, null);
            if (handle != IntPtr.Zero) {
                Extended data = new Extended();
                data.Basic.Flags = 0x2000;
                // On failure the handle is closed and zeroed, which sends Assign and Cancel down
                // their no-job paths.
                if (!SetInformationJobObject(handle, 9, ref data, (uint)Marshal.SizeOf(typeof(Extended)))) { CloseHandle(handle); handle = IntPtr.Zero; }
            }
        }
        public void Assign(Process p) { if (handle != IntPtr.Zero) assigned = AssignProcessToJobObject(handle, p.Handle); }
        /// <summary>
        /// Job termination is tried first. Otherwise taskkill /T /F runs and is itself killed after
        /// 5 seconds, then the process is killed directly if it is still alive. Any exception leads
        /// to one last Kill, and every error is swallowed.
        /// </summary>
        public void Cancel(Process p) { try { if (handle != IntPtr.Zero && assigned && TerminateJobObject(handle, 1)) return; if (!p.HasExited) { using (var k = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "taskkill.exe"), "/PID " + p.Id + " /T /F") { UseShellExecute = false, CreateNoWindow = true })) { if (!k.WaitForExit(5000)) k.Kill(); } if (!p.HasExited) p.Kill(); } } catch { try { if (!p.HasExited) p.Kill(); } catch {} } }
        public void Dispose() { if (handle != IntPtr.Zero) { CloseHandle(handle); handle = IntPtr.Zero; } }
        /// <summary>
        /// Sequential layout mirrors the native structures, and Extended is passed by reference
        /// along with its marshaled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct Basic { public long ProcessTime, JobTime; public uint Flags; public UIntPtr MinWS, MaxWS; public uint Active; public UIntPtr Affinity; public uint Priority, Scheduling; }
        [StructLayout(LayoutKind.Sequential)] struct IO { public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes; }
        [StructLayout(LayoutKind.Sequential)] struct Extended { public Basic Basic; public IO IO; public UIntPtr ProcessMemory, JobMemory, PeakProcess, PeakJob; }
    }
}
