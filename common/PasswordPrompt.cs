using System.Globalization;
using System.Security;
using System.Threading.Tasks;
using WeldeNix.Localization;

namespace WeldeNix
{
    /// <summary>
    /// Asks the user for a password or PIN. The texts of the prompt come from the
    /// WeldeNix.Localization strings in the prompt's culture.
    /// </summary>
    public abstract class PasswordPrompt
    {
        public CultureInfo Culture { get; set; }

        public string GetResourceString(string key)
        {
            return Strings.ResourceManager.GetString(key, Culture);
        }

        public SecureString StringToSecureString(string text)
        {
            var secureString = new SecureString();
            foreach (var character in text)
            {
                secureString.AppendChar(character);
            }
            return secureString;
        }

        /// <summary>
        /// Returns the entered password, or throws when none can be had.
        /// </summary>
        public abstract Task<SecureString> RetrieveLoginPassword();
    }
}
