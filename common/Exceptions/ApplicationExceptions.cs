using System;

namespace WeldeNix.Common.Exceptions
{
    /// <summary>
    /// An error of the token or certificate handling whose message is shown to the user as it is.
    /// </summary>
    public class ZalreviaException : Exception
    {
        public ZalreviaException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// An error of the system below the program (the file system, the certificate parser).
    /// </summary>
    public class CoreSystemException : Exception
    {
        public CoreSystemException(string message) : base(message)
        {
        }
    }
}
