/*
 * Reads a registry key's last-write time through RegQueryInfoKeyW and turns a nonzero status into
 * a Win32Exception.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CleanupApp
{
    public static class RegistryClock
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegQueryInfoKeyW(SafeRegistryHandle key, IntPtr keyClass, IntPtr classLength, IntPtr reserved, IntPtr subKeys, IntPtr maxSubKeyLength, IntPtr maxClassLength, IntPtr values, IntPtr maxValueNameLength, IntPtr maxValueLength, IntPtr securityDescriptorLength, out long stamp);

        public static DateTime LastWrite(Microsoft.Win32.RegistryKey key)
        {
            IntPtr n = IntPtr.Zero; long stamp;
            // All other outputs are passed as null pointers, so only the 64-bit FILETIME stamp
            // (100-nanosecond ticks, UTC) is filled in.
            int r = RegQueryInfoKeyW(key.Handle, n, n, n, n, n, n, n, n, n, n, out stamp);
            if (r != 0) throw new Win32Exception(r);
            return DateTime.FromFileTimeUtc(stamp);
        }
    }
}
