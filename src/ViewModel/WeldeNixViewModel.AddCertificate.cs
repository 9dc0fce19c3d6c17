using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using DomainLogicWrapper;
using MahApps.Metro.Controls.Dialogs;
using Prism.Mvvm;

namespace WeldeNix.ViewModel
{
    public partial class WeldeNixViewModel : BindableBase
    {

        #region Log-Download / Log-to-ZIP

        /// <summary>
        /// Creates a zip archive from the log files of the given directory
        /// </summary>
        /// <param name="targetPath">Path of the zip archive to create</param>
        /// <param name="middlewareLogsDirectory">Directory that holds the log files</param>
        public async Task CreateZipFromLogs(string targetPath, DirectoryInfo middlewareLogsDirectory)
        {
            try
            {
                // Log files are copied into a _temp subfolder so that only *.LOG files end up in
                // the archive and the originals stay in place.
                var tempDirectory = Directory.CreateDirectory($"{middlewareLogsDirectory.FullName}\\_temp");

                var logFileInfos = middlewareLogsDirectory.GetFiles("*.LOG");
                foreach (var logFileInfo in logFileInfos)
                {
                    File.Copy(logFileInfo.FullName, Path.Combine(tempDirectory.FullName, logFileInfo.Name), true);
                }

                // CreateFromDirectory throws when the target file already exists, so an older
                // archive is removed first.
                if (File.Exists(targetPath))
                    File.Delete(targetPath);

                System.IO.Compression.ZipFile.CreateFromDirectory(tempDirectory.FullName, targetPath);
                // The temp folder is deleted only on success; after an exception it remains and
                // the next run reuses it, overwriting copies of the same name.
                tempDirectory.Delete(true);
            }
            catch (Exception ex)
            {
                SetExceptionMessage(GetResourceString("Text_Exception_UnhandledSystemException") + ex.Message);
            }
            // Shown after every run, but it only opens a dialog when an exception message was
            // stored.
            await ShowErrorMessageBox(GetResourceString("Text_Troubleshoot_DownloadLogs"));
        }

        #endregion

        #region Read Token Infos

        /// <summary>
        /// Refreshes the token list if the selected list view option differs from the current one
        /// </summary>
        private async Task RefreshTokenListOnOptionChange()
        {
            // Skipping when the option is unchanged avoids re-reading every token when the same
            // list view option is picked again.
            if (_currentlySelectedModuleListViewOption == ModuleListViewOption)
                return;

            // Load runs RefreshTokenList on a pool thread so the UI stays responsive, and shows a
            // failed refresh rather than letting it escape the save.
            await Load();

            _currentlySelectedModuleListViewOption = ModuleListViewOption;
        }

        #endregion

        #region New Token Label

        public async void RenameTokenLabelAsync()
        {
            // The poller is paused so it does not touch the modules while the label is written;
            // Resume sits after the try/catch so polling restarts whether or not the rename threw.
            _poller.Pause();

            try
            {
                ShowRenameTokenLabel = false;

                // The token is renamed first; the local Tokens entry is only updated after rename
                // returns, so a failed rename leaves the displayed label unchanged.
                _modules[TokenIndex].rename(NewTokenLabel);

                Tokens[TokenIndex].Label = NewTokenLabel;

                // With a list view option other than 0 the entry shows the reader name and, on the
                // next line indented by three spaces, the label, e.g. "Reader 1\n   MyToken".
                var readerAndLabel = Tokens[TokenIndex].ReaderName + Environment.NewLine + "   " + NewTokenLabel;

                Tokens[TokenIndex].DisplayName = (ModuleListViewOption == DisplayTokenLabelOption
                    ? NewTokenLabel
                    : readerAndLabel) + GetFipsModeDisplayName(Tokens[TokenIndex]);
            }
            catch (ManagedModuleNotLoggedInException)
            {
                SetExceptionMessage(GetResourceString("Text_Exception_NotLoggedIn"));
            }
            catch (ManagedModuleDeviceProblemException)
            {
                SetExceptionMessage(GetResourceString("Text_Exception_DeviceError"));
            }
            catch (ManagedModuleException mex)
            {
                SetExceptionMessage(string.Format(GetResourceString("Format_Exception_ErrorCode"), mex.ErrorCode));
            }
            catch (Exception ex)
            {
                SetExceptionMessage($"{GetResourceString("Text_Exception_UnhandledSystemException")}{ex.Message}");
            }

            _poller.Resume();

            // This call only opens a dialog when one of the catch blocks above stored a message;
            // after a successful rename nothing is shown.
            await ShowErrorMessageBox(GetResourceString("Text_Error_RenameTokenLabel_Failed"));
        }

        #endregion

        #region Add Certificate

        /// <summary>
        /// Adds the certificates contained in the given file to the token
        /// </summary>
        /// <param name="fileName">The file which contains one or multiple certificates</param>
        private async void AddCertAsync(string fileName)
        {
            InitializeAddCertificateOperation();
            try
            {
                var certType = GetCertificateType(fileName);
                var rawData = GetCertificateRawData(fileName);

                await AddCertificatesToToken(certType, rawData);
            }
            catch (ManagedCertificateInvalidKeySizeException)
            {
                SetExceptionMessage(GetResourceString("Text_Exception_CertificateKeysInvalid"));
            }
            catch (ManagedModuleInactiveException)
            {
                SetExceptionMessage(GetResourceString("Text_Exception_ModuleInactive"));
            }
            catch (ManagedModuleMemoryFullException)
            {
                SetExceptionMessage(GetResourceString("Text_Exception_MemoryFull"));
            }
            catch (ManagedModuleDeviceProblemException)
            {
                SetExceptionMessage(GetResourceString("Text_Exception_DeviceError"));
            }
            catch (ManagedModuleException mex)
            {
                SetExceptionMessage(string.Format(GetResourceString("Format_Exception_ErrorCode"), mex.ErrorCode));
            }
            catch (CryptographicException cex)
            {
                SetExceptionMessage(ParseAddCertificateError(cex));
            }
            // Finalizing runs after every handled outcome; an exception type not caught above
            // skips it and leaves this async void method.
            FinalizeAddCertificateOperation();

            // The dialog only appears when one of the handlers stored a message, so a successful
            // import shows nothing.
            await ShowErrorMessageBox(GetResourceString("Text_Error_Certificate_Import_Failed"));
        }

        /// <summary>
        /// Adds the certificates to the token depending on the certificate type
        /// </summary>
        private async Task AddCertificatesToToken(CertificateType certType, byte[] certificateRawData)
        {
            if (certType == CertificateType.P12 || certType == CertificateType.Pfx)
                await AddPfxP12CertificatesToToken(certificateRawData);
            else
                await AddCerP7CertificatesToToken(certificateRawData, certType);
        }

        /// <summary>
        /// Asks for the certificate password and adds the password protected certificates to the token
        /// </summary>
        private async Task AddPfxP12CertificatesToToken(byte[] certificateRawData)
        {
            var securePassword = await ShowCertificatePasswordDialog();
            // A null password ends the import without a message or progress ring.
            if (securePassword == null)
                return;

            ShowCertificateProgressRing(GetResourceString("Text_Certificate_Add_Progress"));
            var certificates = CreateCertificatesFromRawData(certificateRawData, securePassword);
            // With no certificates read from the data, nothing is written to the token.
            if (certificates.Count == 0)
                return;

            await Task.Factory.StartNew(() =>
            {
                // The password is passed by ref so the callee can change or clear the caller's
                // SecureString.
                AddCertificateToToken(certificateRawData, ref securePassword);
                // The matrix is updated for the token at _tokenIndex as read inside the task,
                // after the write has returned.
                UpdateCertificateInfoMatrix(certificates, Tokens[_tokenIndex]);
            });
        }

        /// <summary>
        /// Adds the certificates that are not password protected to the token
        /// </summary>
        private async Task AddCerP7CertificatesToToken(byte[] certificateRawData, CertificateType certType)
        {
            ShowCertificateProgressRing(GetResourceString("Text_Certificate_Add_Progress"));
            var certificates = CreateCertificatesFromRawData(certificateRawData, certType);
            if (certificates.Count == 0)
                return;

            await Task.Factory.StartNew(() =>
            {
                AddCertificateToToken(certificateRawData, GetImportOption(certType));
                UpdateCertificateInfoMatrix(certificates, Tokens[_tokenIndex]);
            });
        }

        /// <summary>
        /// Shows the dialog that asks for the certificate password
        /// </summary>
        /// <returns>The entered password</returns>
        private async Task<SecureString> ShowCertificatePasswordDialog()
        {
            var dialog = new CertificatePasswordDialog(Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(), _currentCulture);
            return await dialog.RetrieveLoginPassword();
        }

        #endregion

        #region Error Message Box

        /// <summary>
        /// Shows the current exception message, if any, in a message box and clears it
        /// </summary>
        /// <param name="title">The title of the message box</param>
        public async Task<int> ShowErrorMessageBox(string title)
        {
            await HideErrorMessageBox();

            string message;
            // The message is read and cleared under one lock, so a message set concurrently is
            // either shown now or kept for the next call, never lost.
            lock (_messageLock)
            {
                message = _exceptionMessage;
                _exceptionMessage = string.Empty;
            }

            // An empty message means nothing failed, so no dialog is opened.
            if (message != string.Empty)
            {
                var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                var settings = new MetroDialogSettings
                {
                    AffirmativeButtonText = GetResourceString("Text_Ok"),
                    ColorScheme = mainWindow.MetroDialogOptions.ColorScheme
                };
                await mainWindow.ShowMessageAsync(title, message, MessageDialogStyle.Affirmative, settings);
            }

            // The return value is always 0.
            return 0;
        }

        #endregion
    }
}
