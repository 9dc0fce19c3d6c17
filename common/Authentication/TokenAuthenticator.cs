using System.Security;
using DomainLogicWrapper;

namespace WeldeNix.Common.Authentication
{
    /// <summary>
    /// Logs one module in with a PIN. The module's exceptions are passed on unchanged.
    /// </summary>
    public class TokenAuthenticator
    {
        private readonly ManagedModule _module;

        public TokenAuthenticator(ref ManagedModule module)
        {
            _module = module;
        }

        public void Execute(SecureString pin)
        {
            _module.login(pin);
        }
    }
}
