// Stand-in for the token middleware and the smart card (a plain stand-in for a device),
// written for this project.

using System;

namespace DomainLogicWrapper
{
    /// <summary>
    /// Error reported by the middleware; ErrorCode is the PKCS#11 return code.
    /// </summary>
    public class ManagedModuleException : Exception
    {
        public ManagedModuleException(int errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }

    public class ManagedModuleInactiveException : ManagedModuleException
    {
        public ManagedModuleInactiveException()
            : base(0x190, "The token middleware is not available.")
        {
        }
    }

    public class ManagedModuleDeviceProblemException : ManagedModuleException
    {
        public ManagedModuleDeviceProblemException()
            : base(0x30, "There is no token in the reader.")
        {
        }
    }

    public class ManagedModuleWrongPinException : ManagedModuleException
    {
        public ManagedModuleWrongPinException(int retryCount)
            : base(0xA0, "The PIN is incorrect.")
        {
            RetryCount = retryCount;
        }

        /// <summary>
        /// PIN tries left before the PIN is locked.
        /// </summary>
        public int RetryCount { get; }
    }

    public class ManagedModulePinLockedException : ManagedModuleException
    {
        public ManagedModulePinLockedException()
            : base(0xA4, "The PIN is locked.")
        {
        }
    }

    public class ManagedModuleAlreadyLoggedInException : ManagedModuleException
    {
        public ManagedModuleAlreadyLoggedInException()
            : base(0x100, "The user is already logged in.")
        {
        }
    }

    public class ManagedModuleNotLoggedInException : ManagedModuleException
    {
        public ManagedModuleNotLoggedInException()
            : base(0x101, "The user is not logged in.")
        {
        }
    }

    public class ManagedModuleMemoryFullException : ManagedModuleException
    {
        public ManagedModuleMemoryFullException()
            : base(0x31, "The token memory is full.")
        {
        }
    }

    public class ManagedCertificateException : ManagedModuleException
    {
        public ManagedCertificateException(int errorCode, string message)
            : base(errorCode, message)
        {
        }
    }

    public class ManagedCertificateInvalidKeySizeException : ManagedCertificateException
    {
        public ManagedCertificateInvalidKeySizeException()
            : base(0x62, "The key size of the certificate is not supported.")
        {
        }
    }
}
