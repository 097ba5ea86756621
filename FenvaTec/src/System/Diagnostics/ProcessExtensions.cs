/*
 * Finds a process's parent by taking a Toolhelp snapshot of all processes, scanning for the entry
 * whose ID matches, and opening the recorded parent ID. Returns null if the snapshot fails,
 * nothing matches, or anything throws.
 */
using System;
using System.Diagnostics;

namespace System.Diagnostics
{
    internal static class ProcessExtensions
    {
        public static Process? Parent(this Process process)
        {
            try
            {
                var ppId = 0;
                const uint TH32CS_SNAPPROCESS = 0x00000002u;
                var hSnapshot = Win32.CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
                if (hSnapshot == IntPtr.Zero) return null;
                // Toolhelp requires dwSize set to the structure's size before Process32First.
                var pe = new Win32.PROCESSENTRY32 { dwSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(Win32.PROCESSENTRY32)) };
                if (Win32.Process32First(hSnapshot, ref pe))
                {
                    do
                    {
                        if (pe.th32ProcessID == process.Id)
                        {
                            ppId = (int)pe.th32ParentProcessID;
                            break;
                        }
                    } while (Win32.Process32Next(hSnapshot, ref pe));
                }
                Win32.CloseHandle(hSnapshot);
                // ppId stays 0 when no entry matched, which yields null. GetProcessById throws if
                // that parent has exited, and the catch turns this into null.
                if (ppId > 0)
                    return Process.GetProcessById(ppId);
            }
            catch { }
            return null;
        }
    }
}
