using System.Security;
using System.Threading.Tasks;

namespace WeldeNix.Common.Authentication
{
    /// <summary>
    /// Asks the prompt for the PIN and logs the token in with it. A cancelled prompt
    /// (LoginCancelledException) and the token's exceptions are passed on; an empty entry is
    /// thrown as an InvalidPinException with the prompt's message.
    /// </summary>
    public class LoginCommand
    {
        private readonly PasswordPrompt _prompt;
        private readonly TokenAuthenticator _authenticator;
        private SecureString _loginPassword;

        public LoginCommand(PasswordPrompt prompt, TokenAuthenticator authenticator)
        {
            _prompt = prompt;
            _authenticator = authenticator;
        }

        public async Task Execute()
        {
            SecureString pin;
            try
            {
                pin = await _prompt.RetrieveLoginPassword();
            }
            catch (NoPinEnteredException exception)
            {
                throw new InvalidPinException(exception.Message);
            }

            _authenticator.Execute(pin);
            _loginPassword = pin;
        }

        /// <summary>
        /// The PIN that logged the token in; null until a login succeeded.
        /// </summary>
        public SecureString GetLoginPassword()
        {
            return _loginPassword;
        }
    }
}
