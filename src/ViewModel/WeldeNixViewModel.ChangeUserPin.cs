using System;
using System.Linq;
using System.Security;
using DomainLogicWrapper;
using WeldeNix.Localization;
using Prism.Commands;
using WeldeNix.Common.Authentication;

namespace WeldeNix.ViewModel
{
    /// <summary>
    /// This class contains the ICommands and methods regarding the Change User Pin operation,
    /// which can be performed only to tokens that are logged in and support Change User Pin.
    /// </summary>    
    public partial class WeldeNixViewModel
    {
        /// <summary>
        /// Gets or sets the command associated with Change User Pin operation.
        /// </summary>
        public DelegateCommand ChangeUserPinCommand { get; set; }

        /// <summary>
        /// Gets or sets the command associated with Cancel Change User Pin operation.
        /// </summary>
        public DelegateCommand CancelChangeUserPinCommand { get; set; }

        /// <summary>
        /// Displays the Change User Pin sub window with fields for User Pin to be changed and new User Pin.
        /// Currently selected token will be the token for which this operation will be performed.
        /// </summary>
        public void ChangeUserPin()
        {
            _tokenToChangeUserPin = Tokens[TokenIndex];

            // FIPS-mode tokens cap the new PIN at 8 characters.
            MaxPinLength = ManagedTokenTypes.FipsMode == _tokenToChangeUserPin.Type ? RequiredFipsPinLength : DefaultMaxPinLength;

            ShowChangeUserPinSubWindow = true;
            SetPinFieldsAreAlreadyCleared();
        }

        private void ExecuteCancelChangeUserPin()
        {
            ShowChangeUserPinSubWindow = false;
            SetPinFieldsHaveToBeCleared();
        }

        /// <summary>
        /// Checks if the operation can still be performed in terms of available UI conditions.
        /// </summary>
        private bool CanExecuteChangeUserPin()
        {
            var isPinFieldsFilled = _authenticationService.GetLength(_currentUserPin) >= MinimumCurrentPinLength;
            if (IsTokenAuthenticated && isPinFieldsFilled)
            {
                // New user pin length validation
                var isFips = ManagedTokenTypes.FipsMode == Tokens[TokenIndex].Type;
                // A new PIN must be exactly 8 characters on FIPS tokens, and at least 4 characters
                // otherwise.
                var isUserPinVerified = isFips
                                            ? _authenticationService.GetLength(_confirmNewUserPin) == RequiredFipsPinLength
                                            : _authenticationService.GetLength(_confirmNewUserPin) >= MinimumNonFipsPinLength;
                if (isUserPinVerified)
                {
                    // The confirmation is accepted only while the status text equals the localized
                    // "match" text, so it depends on the current culture's string.
                    return ConfirmPinStatusText == GetResourceString("Text_ChangeUserPin_Match");
                }
            }

            return false;
        }

        private void AuthenticateCurrentPin(ManagedModule module, SecureString pin)
        {
            var authenticator = new TokenAuthenticator(ref module);
            try
            {
                authenticator.Execute(CurrentUserPin);
            }
            catch (ManagedModuleAlreadyLoggedInException)
            {
                // This is intended so that the user pin would only be changed
                // if the logged in user pin equals the user pin entered by
                // the user.
            }
        }

        /// <summary>
        /// Sets visual properties of the Pin fields to denote they have contain no text
        /// </summary>
        private void SetPinFieldsAreAlreadyCleared()
        {
            IsCurrentUserPinContentReset = true;
            IsNewUserPinContentReset = true;
            IsVerifyNewUserPinContentReset = true;

            SetPasswordStrengthDetailsToWeak();
        }

        /// <summary>
        /// Sets visual properties of the Pin fields to clear current contents and denote that their
        /// contents have to be cleared
        /// </summary>
        private void SetPinFieldsHaveToBeCleared()
        {
            IsCurrentUserPinContentReset = false;
            IsNewUserPinContentReset = false;
            IsVerifyNewUserPinContentReset = false;
        }

        /// <summary>
        /// This function will close the change pin sub window if ever the token is unplugged while on the process of entering the new pin.
        /// </summary>
        private void CheckIfTokenToChangeUserPinIsUnplugged()
        {
            // This only matters while the sub window is open.
            if (!ShowChangeUserPinSubWindow)
            {
                return;
            }

            var tokenToChangePin = _tokens.FirstOrDefault(x => x.Id == _tokenToChangeUserPin.Id);
            if (tokenToChangePin == null)
            {
                ShowChangeUserPinSubWindow = false;
            }
        }
        
        /// <summary>
        /// Sets the visuals for the password
        /// </summary>
        private void SetPasswordStrengthDetails(PasswordScore passwordScore)
        {
            // The score's numeric value drives the strength display directly.
            PasswordStrength = (int)passwordScore;

            switch (passwordScore)
            {
                case PasswordScore.Blank:
                case PasswordScore.Weak:
                    SetPasswordStrengthDetailsToWeak();
                    break;

                case PasswordScore.Fair:
                    SetPasswordStrengthDetailsToFair();
                    break;

                case PasswordScore.Good:
                    SetPasswordStrengthDetailsToGood();
                    break;

                case PasswordScore.Strong:
                    SetPasswordStrengthDetailsToStrong();
                    break;
            }
        }

        /// <summary>
        /// Sets the visuals for the password to worst state
        /// </summary>
        private void SetPasswordStrengthDetailsToWeak()
        {
            // Row 0 of the colour table holds the weak colours. Blank PINs use it too.
            PasswordScoreBgColor1 = _passwordScoreColors[0, 0];
            PasswordScoreBgColor2 = _passwordScoreColors[0, 1];
        }
    }
}
