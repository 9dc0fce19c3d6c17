/*
 * Shows a localized PIN prompt on the parent window and returns the entered PIN as a SecureString.
 * The constructor builds the dialog settings once, and their cancellation token comes from a
 * source the dialog owns, so Cancel can close a prompt that is already open. RetrieveLoginPassword
 * throws LoginCancelledException when the dialog returns nothing and NoPinEnteredException when
 * the PIN is empty.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MahApps.Metro.Controls.Dialogs;

namespace WeldeNix
{
	public class PinDialog : PasswordPrompt
	{
	    private readonly MainWindow _parent;
	    private readonly LoginDialogSettings _settings;
	    private readonly CancellationTokenSource _cancellationTokenSource;

        public PinDialog(MainWindow parentWindow, CultureInfo culture)
		{
		    _parent = parentWindow;
		    Culture = culture;
		    
	        _cancellationTokenSource = new CancellationTokenSource();

	        _settings = new LoginDialogSettings
	        {
	            PasswordWatermark = GetResourceString("Text_Password"),
	            ShouldHideUsername = true,
	            AffirmativeButtonText = GetResourceString("Text_Login"),
	            NegativeButtonVisibility = Visibility.Visible,
	            NegativeButtonText = GetResourceString("Text_Cancel"),
	            AnimateHide = true,
	            DefaultButtonFocus = MessageDialogResult.Affirmative,
	            CancellationToken = _cancellationTokenSource.Token
	        };
        }

        public override async Task<SecureString> RetrieveLoginPassword()
	    {
	        var loginDialogData = await _parent.ShowLoginAsync(GetResourceString("Text_Login"), GetResourceString("Text_Login_EnterUserPin"), _settings);
            // A null result from the dialog is treated as the user cancelling.
            if (loginDialogData == null)
	        {
	            throw new LoginCancelledException();
            }
	        if (loginDialogData.Password.Length == 0)
	        {
	            throw new NoPinEnteredException(GetResourceString("Text_NoPinEnteredExceptionMessage"));
	        }
	        return StringToSecureString(loginDialogData.Password);
	    }

	    public void Cancel()
	    {
	        // The token is cancelled through the application dispatcher, so code on any thread can
	        // close the prompt, and the cancellation runs on the UI thread.
	        Application.Current.Dispatcher.Invoke(delegate { _cancellationTokenSource.Cancel(); });
	    }
	}
}
