/*
 * Declares the Windows API entry points a partial form class calls, along with the
 * sequential-layout structs they marshal. Each struct mirrors a native layout, so its field order
 * and pointer-sized fields decide its size on 32-bit and 64-bit processes. Callers fill the size
 * fields before a call. They free any native buffer with the matching release function.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        // Windows entry points. Under Mono they are missing, and a call throws
        // DllNotFoundException or EntryPointNotFoundException.

        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a release failed; destroy each
        /// owned icon handle only once.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("dnsapi.dll")]
        private static extern bool DnsFlushResolverCache();

        /// <summary>Returns an HRESULT; nonzero when composition is off.</summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmFlush();

        /// <summary>
        /// The value is passed by reference with its byte size, which is 4 for an int; a return of
        /// 0 is S_OK.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>Flag 2 is GA_ROOT.</summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

        /// <summary>The address is IPv4 in network byte order; 0 means success.</summary>
        [DllImport("iphlpapi.dll")]
        private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

        /// <summary>
        /// maxCount counts characters including the terminator and must not exceed the
        /// StringBuilder capacity; it returns the copied length, or 0 on failure.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

        /// <summary>
        /// This is the native thread id, not the managed one, so it can be compared with
        /// GetWindowThreadProcessId results and passed to AttachThreadInput.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();

        /// <summary>Windows 10 1607 and later.</summary>
        [DllImport("user32.dll")]
        private static extern int GetDpiForSystem();

        /// <summary>Windows 10 1607 and later.</summary>
        [DllImport("user32.dll")]
        private static extern int GetDpiForWindow(IntPtr hwnd);

        /// <summary>
        /// It can return IntPtr.Zero when no window is in the foreground.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// cbSize must be set to 8 before the call or it fails.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LastInputInfo info);

        [DllImport("user32.dll")]
        private static extern IntPtr GetShellWindow();

        /// <summary>
        /// With an out int, this only suits information classes whose data is one 32-bit value, so
        /// the length passed should be 4.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass,
            out int tokenInformation, int tokenInformationLength, out int returnLength);

        /// <summary>
        /// The rectangle is in screen coordinates.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);

        /// <summary>
        /// Passing IntPtr.Zero skips the process id; the return value is the thread that created
        /// the window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr processId);

        /// <summary>Strings that InternetQueryOption hands back are freed with GlobalFree.</summary>
        [DllImport("kernel32.dll", EntryPoint = "GlobalFree")]
        private static extern IntPtr GlobalFreeWinInetString(IntPtr hMem);

        /// <summary>InternetQueryOption with INTERNET_OPTION_PER_CONNECTION_OPTION (75).</summary>
        [DllImport("wininet.dll", EntryPoint = "InternetQueryOptionW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool InternetQueryPerConnectionOption(IntPtr hInternet, int option,
            ref InternetPerConnOptionList list, ref int bufferLength);

        /// <summary>
        /// This is the general overload, taking a raw buffer pointer and its byte length.
        /// </summary>
        [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int option, IntPtr buffer, int bufferLength);

        /// <summary>InternetSetOption with INTERNET_OPTION_PER_CONNECTION_OPTION (75).</summary>
        [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool InternetSetPerConnectionOption(IntPtr hInternet, int option,
            ref InternetPerConnOptionList list, int bufferLength);

        /// <summary>Class 0 is ProcessBasicInformation; returns an NTSTATUS, 0 on success.</summary>
        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass,
            ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);

        /// <summary>
        /// The window draws itself into the device context given by hdcBlt.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint flags);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        /// <summary>Addresses are IPv4 in network byte order; 0 means success.</summary>
        [DllImport("iphlpapi.dll")]
        private static extern int SendARP(uint destIp, uint srcIp, byte[] macAddr, ref uint physAddrLen);

        /// <summary>
        /// The call is synchronous and returns whatever the target window procedure returns.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Windows foreground rules can refuse the request, and then it returns false.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>Windows 7 and later; returns an HRESULT, 0 on success.</summary>
        [DllImport("shell32.dll")]
        private static extern int Shell_NotifyIconGetRect(ref NotifyIconIdentifier identifier, out NativeRect iconLocation);

        /// <summary>
        /// The point is in screen coordinates.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(HitPoint point);

        [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
        private static extern void WtsFreeMemory(IntPtr memory);

        /// <summary>Session -1 is WTS_CURRENT_SESSION; the buffer is freed with WtsFreeMemory.</summary>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WtsQuerySessionInformation(IntPtr server, int sessionId, int infoClass,
            out IntPtr buffer, out int bytesReturned);

        /// <summary>
        /// Each call must be matched by timeEndPeriod with the same period; 0 means TIMERR_NOERROR.
        /// </summary>
        [DllImport("winmm.dll")]
        private static extern uint timeBeginPeriod(uint period);

        [DllImport("winmm.dll")]
        private static extern uint timeEndPeriod(uint period);
    }

    /// <summary>INTERNET_PER_CONN_OPTIONW: value holds the DWORD, string pointer or FILETIME union.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct InternetPerConnOption
    {
        public int dwOption;
        /// <summary>
        /// The field is pointer-sized, so on 64-bit sequential layout pads 4 bytes after dwOption
        /// and the struct is 16 bytes.
        /// </summary>
        public IntPtr value;
    }

    /// <summary>INTERNET_PER_CONN_OPTION_LISTW.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct InternetPerConnOptionList
    {
        /// <summary>
        /// Set this to Marshal.SizeOf of the list: 32 bytes on 64-bit (4, pad 4, 8, 4, 4, 8) and 20
        /// on 32-bit.
        /// </summary>
        public int dwSize;
        /// <summary>
        /// IntPtr.Zero selects the LAN settings rather than a named connection.
        /// </summary>
        public IntPtr pszConnection;
        public int dwOptionCount;
        /// <summary>
        /// This is filled with the index of the option that failed.
        /// </summary>
        public int dwOptionError;
        /// <summary>
        /// This points to an unmanaged array of dwOptionCount entries that the caller allocates and
        /// frees.
        /// </summary>
        public IntPtr pOptions;
    }

    /// <summary>LASTINPUTINFO: dwTime is in the 32-bit tick clock of Environment.TickCount.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct LastInputInfo
    {
        public uint cbSize;
        /// <summary>
        /// The tick clock wraps about every 49.7 days. Unsigned subtraction still gives idle time
        /// across the wrap: a tick of 5 minus a dwTime of 4294967291 is 10 ms.
        /// </summary>
        public uint dwTime;
    }

    /// <summary>RECT.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeRect
    {
        /// <summary>
        /// Right and Bottom are exclusive, so Left 100 and Right 400 give a width of 300.
        /// </summary>
        public int Left, Top, Right, Bottom;
    }

    /// <summary>PROCESS_BASIC_INFORMATION.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ProcessBasicInformation
    {
        /// <summary>
        /// Every field is IntPtr to match native pointer-sized members, so the struct is 24 bytes
        /// on 32-bit and 48 on 64-bit; pass Marshal.SizeOf as the length.
        /// </summary>
        public IntPtr ExitStatus;
        public IntPtr PebBaseAddress;
        public IntPtr AffinityMask;
        public IntPtr BasePriority;
        public IntPtr UniqueProcessId;
        /// <summary>
        /// This holds the parent process id as a pointer-sized value.
        /// </summary>
        public IntPtr InheritedFromUniqueProcessId;
    }

    /// <summary>NOTIFYICONIDENTIFIER: the icon is named by hWnd and uID; guidItem stays empty.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct NotifyIconIdentifier
    {
        /// <summary>
        /// This must be Marshal.SizeOf of the struct, or the call rejects it.
        /// </summary>
        public int cbSize;
        public IntPtr hWnd;
        public uint uID;
        public Guid guidItem;
    }

    /// <summary>POINT, passed by value.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct HitPoint
    {
        public int X, Y;
    }
}
