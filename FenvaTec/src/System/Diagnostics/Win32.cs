/*
 * Declares the kernel32 Toolhelp calls for walking a snapshot of running processes:
 * CreateToolhelp32Snapshot takes the snapshot, Process32First and then Process32Next fill one
 * PROCESSENTRY32 per process until they return false, and CloseHandle releases the snapshot handle
 * when the walk ends.
 */
using System;
using System.Runtime.InteropServices;

namespace System.Diagnostics
{
    internal static class Win32
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Callers set dwSize to Marshal.SizeOf of this struct before Process32First. The field
        /// order and types mirror the native layout, so reordering or retyping a field breaks
        /// marshaling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PROCESSENTRY32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            /// <summary>
            /// With CharSet.Auto, both this field and the imports resolve to UTF-16, so the
            /// executable name fits a fixed buffer of 260 characters.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }
    }
}
