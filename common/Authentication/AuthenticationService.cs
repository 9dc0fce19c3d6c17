using System.Security;

namespace WeldeNix.Common.Authentication
{
    /// <summary>
    /// Compares and measures PINs without keeping them as plain strings.
    /// </summary>
    public abstract class AuthenticationService
    {
        public abstract int GetLength(SecureString pin);

        public abstract bool AreEqual(SecureString first, SecureString second);
    }

    public class TokenAuthenticationService : AuthenticationService
    {
        /// <summary>
        /// A null PIN has the length 0.
        /// </summary>
        public override int GetLength(SecureString pin)
        {
            return pin == null ? 0 : pin.Length;
        }

        /// <summary>
        /// Two PINs are equal when they hold the same characters; two null PINs are equal.
        /// </summary>
        public override bool AreEqual(SecureString first, SecureString second)
        {
            return first.ToUnsecureString() == second.ToUnsecureString();
        }
    }
}
