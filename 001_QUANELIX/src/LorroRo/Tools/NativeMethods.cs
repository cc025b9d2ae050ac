/*
 * Declares the kernel32 CreateFileW import and the access, sharing and creation constants
 * JobInfoHandler needs to open a file for reading; the returned SafeFileHandle releases the handle
 * when disposed.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace QUANELIX.LorroRo.Tools
{
    /// <summary>
    /// kernel32 declarations for JobInfoHandler's stream read. Windows only.
    /// </summary>
    internal static class NativeMethods
    {
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint FILE_SHARE_READ = 0x00000001;
        internal const uint OPEN_EXISTING = 3;

        /// <summary>
        /// An invalid SafeFileHandle signals failure, with the Win32 error available because
        /// SetLastError is set.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes,
            uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
    }
}
