/*
 * This part of the view model handles exit confirmation, certificate deletion and reloading of the
 * certificate list. It uses MahApps Metro dialogs on the MainWindow. Deletion runs in this order:
 * InitializeDeleteOperation, a yes/no prompt, and then, if confirmed, the progress ring and a
 * background delete on the token at _tokenIndex. FinalizeDeleteOperation runs last.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Linq;
using System.Threading.Tasks;
using Prism.Mvvm;
using MahApps.Metro.Controls.Dialogs;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Threading;
using DomainLogicWrapper;

namespace WeldeNix.ViewModel
{
    public partial class WeldeNixViewModel : BindableBase
    {
        #region CERTIFICATE_TYPE_INFORMATION
        
        /// <summary>
        /// These are the values the Certificate class returns when it resolves a file extension
        /// through its private methods.
        /// </summary>
        public enum CertificateType
        {
            Cer,
            Pfx,
            P12,
            P7B,
            P7C
        }
        #endregion


        private async void OnWindowClosing()
        {
            // When IsNotifyingOnExit is off, the window closes without asking. When it is on, only
            // the Affirmative answer closes it.
            if (Properties.Settings.Default.IsNotifyingOnExit)
            {
                var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();

                if ((await mainWindow.ShowMessageAsync(
                                        GetResourceString("Text_ExitPrompt_Title"),
                                        GetResourceString("Text_ExitPrompt_Message"),
                                        MessageDialogStyle.AffirmativeAndNegative,
                                        new MetroDialogSettings()
                                        {
                                            AffirmativeButtonText = GetResourceString("Text_Yes"),
                                            NegativeButtonText = GetResourceString("Text_No"),
                                            ColorScheme = mainWindow.MetroDialogOptions.ColorScheme,
                                            AnimateShow = false,
                                            DefaultButtonFocus = MessageDialogResult.Affirmative
                                        })) == MessageDialogResult.Affirmative)
                {
                    Application.Current.MainWindow.Close();
                }
            }
            else
            {
                Application.Current.MainWindow.Close();
            }
            
        }


        /// <summary>
        /// Hides the MessageDialog currently shown on the MainWindow, if there is one. The returned
        /// 0 is a fixed value.
        /// </summary>
        private async Task<int> HideErrorMessageBox()
        {
            var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();

            var dialog = await mainWindow.GetCurrentDialogAsync<MessageDialog>();
            if (dialog != null)
                await mainWindow.HideMetroDialogAsync(dialog);
            return 0;
        }


        private async Task<MessageDialogResult> ConfirmDeletion()
        {
            // For exactly one selected index the format argument is empty, and for any other
            // count, zero included, it is "s". For example, 3 selected gives "s".
            var pluralization = SelectedCertificateIndices.Count == 1 ? "" : "s";

            var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
            return await mainWindow.ShowMessageAsync(
                string.Format(GetResourceString("Format_Delete_Certificates_Title"), pluralization),
                string.Format(GetResourceString("Format_Delete_Certificates_Message"), pluralization),
                MessageDialogStyle.AffirmativeAndNegative,
                new MetroDialogSettings()
                {
                    AffirmativeButtonText = GetResourceString("Text_Yes"),
                    NegativeButtonText = GetResourceString("Text_No"),
                    ColorScheme = mainWindow.MetroDialogOptions.ColorScheme,
                    DefaultButtonFocus = MessageDialogResult.Affirmative
                });
        }

        #region DELETE_OPERATION

        private async void DeleteCertificate()
        {
            InitializeDeleteOperation();
            var result = await ConfirmDeletion();
            if (result == MessageDialogResult.Affirmative)
            {
                ShowCertificateProgressRing();
                await DeleteCertificatesFromToken(Tokens[_tokenIndex]);
            }
            // Runs whether the user confirmed or declined.
            FinalizeDeleteOperation();
        }


        private async Task<int> DeleteCertificatesFromToken(Token selectedToken)
        {

            try
            {
                // The delete command runs on a thread-pool task, off the UI thread. An exception
                // thrown inside the lambda is rethrown at this await, so the catch clauses below
                // handle it.
                await Task.Factory.StartNew(() => InvokeDeleteCommand(selectedToken));
            }
            catch (ManagedModuleInactiveException)
            {
                SetExceptionMessage(GetResourceString("Text_Exception_ModuleInactive"));
            }
            catch (ManagedModuleDeviceProblemException)
            {
                SetExceptionMessage(GetResourceString("Text_Exception_DeviceError"));
            }
            catch (ManagedModuleException ex)
            {
                SetExceptionMessage(string.Format(GetResourceString("Format_Exception_ErrorCode"), ex.ErrorCode));
            }
            catch (Exception ex)
            {
                // Any other exception gets the localized prefix with its own Message appended.
                SetExceptionMessage(GetResourceString("Text_Exception_UnhandledSystemException") + ex.Message);
            }
            await ShowErrorMessageBox(GetResourceString("Text_Delete_Certificate_Failed"));
            return 1;
        }

        #endregion


        private async void LoadCertificateOperation()
        {
            CertificateListStatus = GetResourceString("Text_Loading_Certificates");
            // The list may not exist yet, hence the null check before clearing the stale entries
            // of the current token.
            if (_tokens[_tokenIndex].CertificateInfoListOnToken != null)
            {
                _tokens[_tokenIndex].CertificateInfoListOnToken.Clear();
            }
            // Display and finalization wait until loading completes.
            await LoadCertificatesFromModule();
            DisplayCertificateList();
            FinalizeLoadCertificateOperation();
        }
    }
}
