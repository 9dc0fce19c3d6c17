/*
 * Exceptions for PIN entry: two carry a caller-supplied text that they return as Message, and
 * LoginCancelledException marks a login the user backed out of, with no text of its own.
 */
using System;

namespace WeldeNix
{
    /// <summary>
    /// Invalid pin exception.
    /// </summary>
    public class InvalidPinException : Exception
    {
        private readonly string _message;

        public InvalidPinException(string message)
        {
            _message = message;
        }

        /// <summary>
        /// Returns the stored text, because the base constructor is never given it.
        /// </summary>
        public override string Message
        {
            get { return _message; }
        }
    }

    /// <summary>
    /// No pin entered exception.
    /// </summary>
    public class NoPinEnteredException : Exception
    {
        private readonly string _message;

        public NoPinEnteredException(string message)
        {
            _message = message;
        }

        public override string Message
        {
            get { return _message; }
        }
    }

    public class LoginCancelledException : Exception
    {
        
    }
}
