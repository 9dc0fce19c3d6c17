/*
 * Shows a MahApps login dialog over the main window, with the user name hidden and only a password
 * box, and gives back what was typed as a SecureString. Its captions and button texts are read
 * through GetResourceString in the culture passed to the constructor.
 */
using System.Globalization;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using MahApps.Metro.Controls.Dialogs;

namespace WeldeNix
{
    /// <summary>
    /// Asks for the password of a .pfx or .p12 file; null when the user cancels.
    /// </summary>
    public class CertificatePasswordDialog : PasswordPrompt
    {
        private readonly MainWindow _parent;

        public CertificatePasswordDialog(MainWindow parentWindow, CultureInfo culture)
        {
            _parent = parentWindow;
            // The culture is stored on the base prompt, so every GetResourceString call below
            // reads the texts in this language and not in the thread's culture.
            Culture = culture;
        }

        public override async Task<SecureString> RetrieveLoginPassword()
        {
            var settings = new LoginDialogSettings
            {
                PasswordWatermark = GetResourceString("Text_Password"),
                ShouldHideUsername = true,
                AffirmativeButtonText = GetResourceString("Text_Ok"),
                NegativeButtonVisibility = Visibility.Visible,
                NegativeButtonText = GetResourceString("Text_Cancel"),
                DefaultButtonFocus = MessageDialogResult.Affirmative
            };
            var loginDialogData = await _parent.ShowLoginAsync(GetResourceString("Text_Certificate_Password_Title"),
                GetResourceString("Text_Certificate_Password_Message"), settings);
            // The typed text is copied one character at a time into a new SecureString, so an
            // empty entry gives an empty SecureString and not null.
            return loginDialogData == null ? null : StringToSecureString(loginDialogData.Password);
        }
    }
}
