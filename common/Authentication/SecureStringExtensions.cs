using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace WeldeNix.Common.Authentication
{
    public static class SecureStringExtensions
    {
        /// <summary>
        /// The plain text of the SecureString; null for a null SecureString.
        /// </summary>
        public static string ToUnsecureString(this SecureString secureString)
        {
            if (secureString == null)
            {
                return null;
            }

            var pointer = IntPtr.Zero;
            try
            {
                pointer = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }

        /// <summary>
        /// The UTF-8 bytes of the PIN, as the token takes them.
        /// </summary>
        public static byte[] ToByteArray(this SecureString secureString)
        {
            return Encoding.UTF8.GetBytes(secureString.ToUnsecureString() ?? string.Empty);
        }
    }
}
