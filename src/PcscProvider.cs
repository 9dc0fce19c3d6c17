using System;
using System.Runtime.InteropServices;

namespace WeldeNix
{
    /// <summary>
    /// P/Invoke declarations for the PC/SC calls of winscard.dll that PcscContext makes.
    /// </summary>
    public static class PcscProvider
    {
        /// <summary>
        /// Asks only for a fresh snapshot of the reader state.
        /// </summary>
        public const int SCARD_STATE_UNAWARE = 0;

        /// <summary>
        /// Set in dwEventState when the state differs from dwCurrentState.
        /// </summary>
        public const int SCARD_STATE_CHANGED = 0x2;

        /// <summary>
        /// No card is in the reader.
        /// </summary>
        public const int SCARD_STATE_EMPTY = 0x10;

        /// <summary>
        /// A card is in the reader.
        /// </summary>
        public const int SCARD_STATE_PRESENT = 0x20;

        /// <summary>
        /// Pseudo reader whose state changes when a reader is added or removed.
        /// </summary>
        public const string PnpNotificationReader = @"\\?PnP?\Notification";

        public enum SCardReturnCode
        {
            SCARD_S_SUCCESS = 0,
            SCARD_E_CANCELLED = unchecked((int) 0x80100002),
            SCARD_E_INVALID_HANDLE = unchecked((int) 0x80100003),
            SCARD_E_UNKNOWN_READER = unchecked((int) 0x80100009),
            SCARD_E_TIMEOUT = unchecked((int) 0x8010000A),
            SCARD_E_NO_SERVICE = unchecked((int) 0x8010001D),
            SCARD_E_SERVICE_STOPPED = unchecked((int) 0x8010001E),
            SCARD_E_NO_READERS_AVAILABLE = unchecked((int) 0x8010002E)
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SCARD_READERSTATE
        {
            public string szReader;
            public IntPtr pvUserData;
            public int dwCurrentState;
            public int dwEventState;
            public int cbAtr;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] rgbAtr;
        }

        [DllImport("winscard.dll")]
        public static extern int SCardEstablishContext(int dwScope, int pvReserved1, int pvReserved2, ref IntPtr phContext);

        [DllImport("winscard.dll")]
        public static extern int SCardReleaseContext(IntPtr hContext);

        [DllImport("winscard.dll")]
        public static extern int SCardCancel(IntPtr hContext);

        [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChangeW", CharSet = CharSet.Unicode)]
        public static extern int SCardGetStatusChange(IntPtr hContext, int dwTimeout,
            [In, Out] SCARD_READERSTATE[] rgReaderStates, int cReaders);

        /// <summary>
        /// On .NET Framework a Unicode string argument is pinned and passed as is, not copied.
        /// So the caller passes new string('\0', size) as mszReaders and reads the
        /// null-separated reader names back from that same string. With a null mszReaders only
        /// the needed size, in characters, is returned in pcchReaders.
        /// </summary>
        [DllImport("winscard.dll", EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
        public static extern int SCardListReaders(IntPtr hContext, string mszGroups, string mszReaders, ref int pcchReaders);

        public static string GetScardErrMsg(int code)
        {
            switch ((SCardReturnCode) code)
            {
                case SCardReturnCode.SCARD_S_SUCCESS:
                    return "No error.";
                case SCardReturnCode.SCARD_E_CANCELLED:
                    return "The action was cancelled.";
                case SCardReturnCode.SCARD_E_INVALID_HANDLE:
                    return "The supplied handle was invalid.";
                case SCardReturnCode.SCARD_E_UNKNOWN_READER:
                    return "The specified reader name is not recognized.";
                case SCardReturnCode.SCARD_E_TIMEOUT:
                    return "The user-specified timeout value has expired.";
                case SCardReturnCode.SCARD_E_NO_SERVICE:
                    return "The Smart Card Resource Manager is not running.";
                case SCardReturnCode.SCARD_E_SERVICE_STOPPED:
                    return "The Smart Card Resource Manager has shut down.";
                case SCardReturnCode.SCARD_E_NO_READERS_AVAILABLE:
                    return "Cannot find a smart card reader.";
                default:
                    return string.Format("Unknown PC/SC error 0x{0:X8}", code);
            }
        }
    }
}
