/*
 * Turns a process id into the full path of its executable by calling OpenProcess,
 * QueryFullProcessImageName and CloseHandle in that order. Every failure gives an empty string,
 * not an exception.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace BraroLin
{
    internal static class ProcessImagePath
    {
        private const UInt32 PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(UInt32 access, Boolean inherit, UInt32 pid);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern Boolean QueryFullProcessImageName(IntPtr process, Int32 flags,
            StringBuilder name, ref Int32 size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern Boolean CloseHandle(IntPtr handle);

        // System processes without an image (Idle=0, System=4) and destroyed ones (pid no longer
        // exists) give back an empty string: program matching rejects an empty value on its own.
        internal static String Of(UInt32 pid)
        {
            if (pid == 0 || pid == 4)
            {
                return "";
            }

            IntPtr handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (handle == IntPtr.Zero)
            {
                return "";
            }
            try
            {
                // The buffer holds 1024 UTF-16 chars. size goes in as that capacity and comes back
                // as the count of chars written without the terminator, so ToString(0, size) cuts
                // exactly the path. Flags 0 asks for the Win32 path form. A path that does not fit
                // makes the call fail and gives an empty string.
                StringBuilder buffer = new StringBuilder(1024);
                Int32 size = buffer.Capacity;
                return QueryFullProcessImageName(handle, 0, buffer, ref size)
                    ? buffer.ToString(0, size)
                    : "";
            }
            finally
            {
                // Runs on success and on failure alike, so each handle that OpenProcess opened is
                // closed.
                CloseHandle(handle);
            }
        }
    }
}
