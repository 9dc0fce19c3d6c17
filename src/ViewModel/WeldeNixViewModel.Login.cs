/*
 * Logs tokens in and out, changes a token's user PIN, applies option changes and saves middleware
 * logs for the view model. The selected TokenIndex picks both the Tokens entry and the _modules
 * entry, so the two collections are used as if aligned by index. Login runs as ChangeLoginState,
 * then ExecuteLogin, then LoginModule, which builds a PinDialog, TokenAuthenticator and
 * LoginCommand and marks the token logged in on success. Each operation catches its exceptions,
 * records a resource text through SetExceptionMessage, and then calls ShowErrorMessageBox with a
 * heading text. The PIN change runs on a worker task while buttons are disabled and the poller is
 * paused.
 */
using DomainLogicWrapper;
using MahApps.Metro.Controls.Dialogs;
using Prism.Mvvm;
using WeldeNix.Common.Authentication;
using WeldeNix.Properties;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace WeldeNix.ViewModel
{
    public partial class WeldeNixViewModel : BindableBase
    {
        #region methods

        /// <summary>
        /// Refreshes the token list on a background task that can be cancelled through
        /// _tokenSource; exceptions thrown inside RefreshTokenList come back through the await and
        /// are caught here.
        /// </summary>
        private async Task Load()
        {
            try
            {
                await Task.Factory.StartNew(RefreshTokenList, _tokenSource.Token);
            }
            catch (ManagedModuleInactiveException)
            {
                SetExceptionMessage(GetResourceString("Text_Exception_ModuleInactive"));
            }
            catch (ManagedModuleDeviceProblemException)
            {
            }
            catch (ManagedModuleException pkcs11ex)
            {
                SetExceptionMessage(String.Format(GetResourceString("Format_Exception_ErrorCode"), pkcs11ex.ErrorCode));
            }
            catch (Exception ex)
            {
                SetExceptionMessage(GetResourceString("Text_Exception_UnhandledSystemException") + ex.Message);
            }

            // Called whether or not the refresh failed.
            await ShowErrorMessageBox(GetResourceString("Text_Certificate_Load"));
        }

        /// <summary>
        /// Toggles the selected token: a logged-in token is deauthenticated directly, otherwise the
        /// login flow with the PIN dialog runs.
        /// </summary>
        private async void ChangeLoginState()
        {
            try
            {
                if (Tokens[TokenIndex].IsLoggedIn)
                {
                    // Logs out the module at the same index as the token, then clears the token
                    // and view flags so the label and buttons match.
                    _modules[TokenIndex].deauthenticate();

                    Tokens[TokenIndex].IsLoggedIn = false;
                    IsTokenAuthenticated = false;

                    SetLoginLabel();
                    UpdateAddDeleteButtonOpacity();
                }
                else
                {
                    // ExecuteLogin and LoginModule read and update the token through
                    // _tokenToLogin, not through Tokens.
                    _tokenToLogin = Tokens[TokenIndex];

                    await ExecuteLogin();
                }
            }
            catch (Exception ex)
            {
                SetExceptionMessage(ex.Message);
            }

            await ShowErrorMessageBox(GetResourceString("Text_Error_Login_Failed"));
        }

        /// <summary>
        /// Runs the login, reports any error, then may offer a PIN change.
        /// </summary>
        private async Task ExecuteLogin()
        {
            await LoginModule(_modules[TokenIndex]);
            await ShowErrorMessageBox(GetResourceString("Text_Error_Login_Failed"));

            // The checks short-circuit, so the prompt only appears for a token that is now logged
            // in, has the setting on and is flagged as needing a change; for example a failed
            // login leaves IsLoggedIn false and no prompt is shown.
            if ((_tokenToLogin != null) && (_tokenToLogin.IsLoggedIn) && (Settings.Default.IsAskingToChangeDefaultPin) && (_tokenToLogin.IsPinChangeNeeded) && (await UserWantsToChangePin()))
            {
                ChangeUserPin();
            }

            UpdateAddDeleteButtonOpacity();
        }

        private async Task LoginModule(ManagedModule module)
        {
            MainWindow mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();

            _pinDialog = new PinDialog(mainWindow, _currentCulture);
            // The module slot is passed by ref, so the authenticator can replace the array element
            // itself.
            TokenAuthenticator authenticator = new TokenAuthenticator(ref _modules[TokenIndex]);
            LoginCommand loginCommand = new LoginCommand(_pinDialog, authenticator);

            try
            {
                await loginCommand.Execute();
                // The entered PIN is stored on the token only after Execute returns without
                // throwing.
                _tokenToLogin.Pin = loginCommand.GetLoginPassword();
                _tokenToLogin.IsLoggedIn = true;

                IsTokenAuthenticated = true;
                SetLoginLabel();
                ResetSelectedCertificates();
            }
            catch (ManagedModuleWrongPinException e)
            {
                // A retry count of 1 uses the singular text with no argument; any other count, for
                // example 3, is formatted into the plural text.
                SetExceptionMessage(e.RetryCount == 1 ? GetResourceString("Format_WrongPin_RetryCount") : String.Format(GetResourceString("Format_WrongPin_RetriesCount"), e.RetryCount));
            }
            catch (ManagedModulePinLockedException)
            {
                SetExceptionMessage(GetResourceString("Text_Exception_PinLocked"));
            }
            catch (ManagedModuleAlreadyLoggedInException)
            {
                SetExceptionMessage(GetResourceString("Text_Exception_AlreadyLoggedIn"));
            }
            catch(ManagedModuleDeviceProblemException)
            {
                SetExceptionMessage(GetResourceString("Text_Exception_DeviceError"));
            }
            catch (ManagedModuleException pkcs11ex)
            {
                SetExceptionMessage(String.Format(GetResourceString("Format_Exception_ErrorCode"), pkcs11ex.ErrorCode));
            }
            catch (LoginCancelledException)
            {
                //User cancelled the login -> do nothing  
            }
            catch (InvalidPinException pinex)
            {
                SetExceptionMessage(pinex.Message);
            }
            catch (Exception ex)
            {
                SetExceptionMessage(GetResourceString("Text_Exception_UnhandledSystemException") + ex.Message);
            }

            // Every exception is caught above, so the dialog reference is always cleared after an
            // attempt.
            _pinDialog = null;
        }

        private async Task<bool> UserWantsToChangePin()
        {
            MainWindow mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
            // Yes/No prompt with Yes focused; only an affirmative result returns true, so any
            // other result counts as "no".
            MessageDialogResult promptResult = await mainWindow.ShowMessageAsync(GetResourceString("Text_ChangePinPrompt_Title"), GetResourceString("Text_ChangePinPrompt_Message"), MessageDialogStyle.AffirmativeAndNegative,
                new MetroDialogSettings()
                {
                    AffirmativeButtonText = GetResourceString("Text_Yes"),
                    NegativeButtonText = GetResourceString("Text_No"),
                    ColorScheme = mainWindow.MetroDialogOptions.ColorScheme,
                    DefaultButtonFocus = MessageDialogResult.Affirmative
                });

            return promptResult == MessageDialogResult.Affirmative;
        }

        /// <summary>
        /// Hides the PIN sub-window, clears its fields and blocks other actions while the change
        /// runs on a worker task.
        /// </summary>
        private async void ExecuteChangeUserPin()
        {
            ShowChangeUserPinSubWindow = false;
            SetPinFieldsHaveToBeCleared();

            //as changing the pin takes some time, we need to disable previous operations
            DisableButtons();

            // Resumed at the end; the exceptions from the PIN work are caught inside
            // ChangeModuleUserPin, so the await does not skip Resume.
            _poller.Pause();

            await ChangeModuleUserPin(_modules[TokenIndex]);

            // An empty _exceptionMessage, cleared at the start of ChangeModuleUserPin, counts as
            // success.
            if (!String.IsNullOrEmpty(_exceptionMessage))
            {
                await ShowErrorMessageBox(GetResourceString("Text_Error_ChangeUserPin_Failed"));

                //reenable fields
                ShowChangeUserPinSubWindow = true;
                // On failure the sub-window is shown again so the user can retry.
                SetPinFieldsAreAlreadyCleared();
            }
            else
            {
                // The token is no longer flagged once its PIN has changed, so later logins do not
                // prompt again.
                Tokens[TokenIndex].IsPinChangeNeeded = false;
            }

            //reenable everything
            EnableButtons();

            _poller.Resume();
        }

        private async Task ChangeModuleUserPin(ManagedModule module)
        {
            // Cleared before the task starts, so a message from an earlier operation does not mark
            // this change as failed.
            _exceptionMessage = String.Empty;
            await Task.Factory.StartNew(() =>
            {
                try
                {
                    var currentPin = CurrentUserPin.ToByteArray();
                    var newPin = NewUserPin.ToByteArray();

                    // The current PIN is authenticated first, then both byte arrays go by ref into
                    // changeUserPin on the module passed in.
                    AuthenticateCurrentPin(_modules[TokenIndex], CurrentUserPin);
                    module.changeUserPin(ref currentPin, ref newPin);

                    // The stored PIN is replaced only when changeUserPin returned without
                    // throwing.
                    Tokens[TokenIndex].Pin = NewUserPin;
                }
                catch (ManagedModuleWrongPinException e)
                {
                    SetExceptionMessage(e.RetryCount == 1 ? GetResourceString("Format_WrongPin_RetryCount") : String.Format(GetResourceString("Format_WrongPin_RetriesCount"), e.RetryCount));
                }
                catch (ManagedModulePinLockedException)
                {
                    SetExceptionMessage(GetResourceString("Text_Exception_PinLocked"));
                }
                catch (ManagedModuleDeviceProblemException)
                {
                    SetExceptionMessage(GetResourceString("Text_Exception_DeviceError"));
                }
                catch (ManagedModuleException pkcs11ex)
                {
                    SetExceptionMessage(String.Format(GetResourceString("Format_Exception_ErrorCode"), pkcs11ex.ErrorCode));
                }
                catch (Exception ex)
                {
                    SetExceptionMessage(GetResourceString("Text_Exception_UnhandledSystemException") + ex.Message);
                }
            });
        }

        /// <summary>
        /// Saves user settings, refreshes tokens and then applies list settings; startup and
        /// registry settings are written only when the process is elevated.
        /// </summary>
        private async void ApplySettings()
        {
            SetUserSettings();
            await RefreshTokenListOnOptionChange();
            SetCertificateListSettings();

            if (IsElevated)
            {
                SetStartupSetting();
                if (IsMiddlewareLogging)
                {
                    // Creates the log folder, if missing, before its path is written to the
                    // registry.
                    Directory.CreateDirectory(ExpandDirectoryPath(_middlewareLogsPath));
                }
                SetMiddlewareLogsPathRegistry();
                SetMiddlewareLoggingSwitchRegistry();
            }

            // The settings window is closed after the other steps have finished.
            ShowSettingsWindow = false;
        }

        /// <summary>
        /// Asks for a zip file name, starting in the expanded middleware log folder, and collects
        /// the logs only when the user confirms with OK.
        /// </summary>
        private async void DownloadLogFiles()
        {
            DirectoryInfo middlewareLogsDirectory = new DirectoryInfo(ExpandDirectoryPath(Settings.Default.MiddlewareLogsPath));

            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog
            {
                Filter = "Compressed Zip Folder (*.zip)|*.zip",
                FilterIndex = 1,
                CheckFileExists = false,
                InitialDirectory = middlewareLogsDirectory.FullName,
                FileName = "zalrevia_kit_logs.zip"
            };

            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                await PerformDownloadLogs(saveFileDialog.FileName, middlewareLogsDirectory);
            }
        }

        #endregion methods
    }
}
