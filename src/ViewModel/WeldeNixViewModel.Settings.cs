/*
 * Backs the settings panel and several dialogs of the main view model. Bindable properties hold
 * the edited values, and commands load them from the stored user or default settings, validate
 * them and persist them. Saving writes the user settings, a logon scheduled task and machine-wide
 * registry values in both the 32-bit and 64-bit views. When IsAdminNeeded is set and the process
 * is not elevated, the app relaunches itself with the values on the command line and applies them
 * once that copy exits. The same part gives PIN-change feedback, exports the log folder as a zip,
 * renames a token's label and imports certificate files onto the selected token while the poller
 * is paused.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DomainLogicWrapper;
using WeldeNix.Common;
using WeldeNix.Common.Authentication;
using WeldeNix.Common.Exceptions;
using WeldeNix.Properties;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using Prism.Commands;
using Prism.Mvvm;
using DefaultSettings = WeldeNix.Properties.DefaultSettings;
using UserSettings = WeldeNix.Properties.Settings;
using System.IO.Compression;
using System.Security.Principal;

namespace WeldeNix.ViewModel
{
    public partial class WeldeNixViewModel : BindableBase
    {
        #region Fields

        #region Password Strength
        /// <summary>
        /// Each strength level reads its two colours from one row of _passwordScoreColors. Column 0
        /// feeds PasswordScoreBgColor1 and column 1 feeds PasswordScoreBgColor2, so Fair, Good and
        /// Strong use rows 1, 2 and 3.
        /// </summary>
        private void SetPasswordStrengthDetailsToFair()
        {
            PasswordScoreBgColor1 = _passwordScoreColors[1, 0];
            PasswordScoreBgColor2 = _passwordScoreColors[1, 1];
        }

        private void SetPasswordStrengthDetailsToGood()
        {
            PasswordScoreBgColor1 = _passwordScoreColors[2, 0];
            PasswordScoreBgColor2 = _passwordScoreColors[2, 1];
        }

        private void SetPasswordStrengthDetailsToStrong()
        {
            PasswordScoreBgColor1 = _passwordScoreColors[3, 0];
            PasswordScoreBgColor2 = _passwordScoreColors[3, 1];
        }

        #endregion

        #region PIN Change String
        public SecureString NewUserPin
        {
            get { return _newUserPin; }
            set
            {
                // SetProperty returns false when the value is unchanged, which skips both updates.
                // Otherwise the PIN becomes a plain string only for scoring. The match status is
                // refreshed because changing the first PIN can make an already typed confirmation
                // start or stop matching.
                if (!SetProperty(ref _newUserPin, value)) return;

                SetPasswordStrengthDetails(PasswordAdvisor.CheckStrength(value.ToUnsecureString()));

                SetConfirmPinStatusString();
            }
        }
        
        public SecureString ConfirmNewUserPin
        {
            get { return _confirmNewUserPin; }
            set
            {
                // Only the match status depends on the confirmation; its strength is never scored.
                if (!SetProperty(ref _confirmNewUserPin, value)) return;

                SetConfirmPinStatusString();
            }
        }

        public SecureString CurrentUserPin
        {
            get { return _currentUserPin; }
            set
            {
                SetProperty(ref _currentUserPin, value);
            }
        }

        public bool IsCurrentUserPinContentReset
        {
            get { return _isCurrentUserPinContentReset; }
            set
            {
                SetProperty(ref _isCurrentUserPinContentReset, value);
            }
        }

        public bool IsNewUserPinContentReset
        {
            get { return _isNewUserPinContentReset; }
            set
            {
                SetProperty(ref _isNewUserPinContentReset, value);
            }
        }

        public bool IsVerifyNewUserPinContentReset
        {
            get { return _isVerifyNewUserPinContentReset; }
            set
            {
                SetProperty(ref _isVerifyNewUserPinContentReset, value);
            }
        }

        #endregion

        #region Binding colors
        public Color PasswordScoreBgColor1
        {
            get { return _passwordScoreBgColor1; }
            set
            {
                SetProperty(ref _passwordScoreBgColor1, value);
            }
        }

        public Color PasswordScoreBgColor2
        {
            get { return _passwordScoreBgColor2; }
            set
            {
                SetProperty(ref _passwordScoreBgColor2, value);
            }
        }

        public int PasswordStrength
        {
            get { return _passwordStrength; }
            set
            {
                SetProperty(ref _passwordStrength, value);
            }
        }
        #endregion

        public string ConfirmPinStatusForeground
        {
            get { return _confirmPinStatusForeground; }
            set { SetProperty(ref _confirmPinStatusForeground, value); }
        }

        public string ConfirmPinStatusText
        {
            get { return _confirmPinStatusText; }
            set { SetProperty(ref _confirmPinStatusText, value); }
        }

        /// <summary>
        /// Compares the confirmation with the new PIN through the authentication service and picks
        /// the status text from resources. Example: new PIN 1234 with confirmation 1234 gives the
        /// hex ARGB colour and the Match text; confirmation 1235 gives Red and the Mismatch text.
        /// An empty confirmation clears the text but leaves the last foreground in place.
        /// </summary>
        private void SetConfirmPinStatusString()
        {
            if (string.IsNullOrEmpty(_confirmNewUserPin.ToUnsecureString()))
            {
                ConfirmPinStatusText = string.Empty;
                return;
            }

            // The foreground is a colour string for the binding: a hex ARGB value on a match, the
            // named colour Red on a mismatch.
            ConfirmPinStatusForeground = _authenticationService.AreEqual(_confirmNewUserPin, _newUserPin) ? "#FF3FAD26" : "Red";

            ConfirmPinStatusText = GetResourceString(_authenticationService.AreEqual(_confirmNewUserPin, _newUserPin) ? "Text_ChangeUserPin_Match" : "Text_ChangeUserPin_Mismatch");
        }

        public int MaxPinLength
        {
            get { return _maxPinLength; }
            set { SetProperty(ref _maxPinLength, value); }
        }

        public DelegateCommand SaveSettingsCommand { get; set; }
        public DelegateCommand RestoreDefaultSettingsCommand { get; set; }
        public DelegateCommand CancelSaveSettingsCommand { get; set; }

        public DelegateCommand BrowseInitializationLogsPathCommand { get; set; }
        public DelegateCommand DownloadMiddlewareLogsCommand { get; set; }


        public int SelectedSettingsTab
        {
            get { return _selectedSettingsTab; }
            set { SetProperty(ref _selectedSettingsTab, value); }
        }
        public bool ShowSettingsWindow
        {
            get { return _showSettingsWindow; }
            set { SetProperty(ref _showSettingsWindow, value); }
        }
        public bool IsLaunchingOnStartUp
        {
            get { return _isLaunchingOnStartUp; }
            set { SetProperty(ref _isLaunchingOnStartUp, value); }
        }
        public bool IsMinimizingToSystemTray
        {
            get { return _isMinimizingToSystemTray; }
            set { SetProperty(ref _isMinimizingToSystemTray, value); }
        }
        public bool IsNotifyingOnExit
        {
            get { return _isNotifyingOnExit; }
            set { SetProperty(ref _isNotifyingOnExit, value); }
        }
        public bool IsAskingToChangeDefaultPin
        {
            get { return _isAskingToChangeDefaultPin; }
            set { SetProperty(ref _isAskingToChangeDefaultPin, value); }
        }
        public bool IsShowUserCertificatesOnly
        {
            get { return _isShowUserCertificatesOnly; }
            set { SetProperty(ref _isShowUserCertificatesOnly, value); }
        }
        public bool IsImportRootCertificates
        {
            get { return _isImportRootCertificates; }
            set { SetProperty(ref _isImportRootCertificates, value); }
        }
        public bool IsMiddlewareLogging
        {
            get { return _isMiddlewareLogging; }
            set
            {
                SetProperty(ref _isMiddlewareLogging, value);
                // The log path field is editable only when logging is on and the process is
                // elevated. The path is written to keys under HKLM when saving.
                IsLoggingPathEnabled = _isMiddlewareLogging && IsElevated;
            }
        }

        public bool IsLoggingPathEnabled
        {
            get { return _isLoggingPathEnabled; }
            set
            {
                SetProperty(ref _isLoggingPathEnabled, value);
            }
        }

        public string MiddlewareLogsPath
        {
            get { return _middlewareLogsPath; }
            set
            {
                // The throw comes after the field is stored, so an invalid path is still kept and
                // the exception only reports the problem. It is raised only while the settings
                // window is open with logging on, so loading settings while the window is hidden
                // accepts any path.
                if (!SetProperty(ref _middlewareLogsPath, value)) return;

                if (string.IsNullOrWhiteSpace(_middlewareLogsPath) || !IsValidDirectoryPath(_middlewareLogsPath))
                {
                    if (_showSettingsWindow && _isMiddlewareLogging) throw new Exception(GetResourceString(@"Text_Error_Invalid_Path"));
                }
            }
        }

        public int ModuleListViewOption
        {
            get { return _moduleListViewOption; }
            set
            {
                SetProperty(ref _moduleListViewOption, value);
            }
        }

        /// <summary>
        /// Discards unsaved edits by reloading the persisted user settings into the properties
        /// before the window closes.
        /// </summary>
        public void ExecuteCancelSaveSettings()
        {
            GetUserSettings();
            ShowSettingsWindow = false;
        }

        public bool IsElevated
        {
            get { return _isElevated; }
        }

        /// <summary>
        /// Probes write access to the startup key under HKLM by opening it writable. Only a
        /// SecurityException counts as no access; any other exception propagates to the caller.
        /// </summary>
        private static bool CanSetRegistry()
        {
            try
            {
                RegistryKey reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                reg.OpenSubKey(StartUpSettingsRegistryPath, true);
                reg.Close();
            }
            catch (System.Security.SecurityException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Persists the edited settings. When IsAdminNeeded is set and the process is not elevated,
        /// the work goes to an elevated copy of the app. Otherwise the steps below run in place in
        /// a fixed order, and the window closes at the end. Because the method is async void,
        /// exceptions after the first await do not reach the caller.
        /// </summary>
        public async void ExecuteSaveSettings()
        {
            #region ADMIN REQUIRED
            if (IsAdminNeeded && !_isElevated)
            {
                try
                {
                    // CodeBase is the entry assembly's location as a URI. With the runas verb and
                    // shell execute, Windows shows the elevation prompt before the copy starts.
                    ProcessStartInfo processInfo = new ProcessStartInfo(Assembly.GetEntryAssembly().CodeBase);

                    processInfo.Verb = "runas";
                    processInfo.UseShellExecute = true;

                    // The values are positional and space separated after the isSaveSettings
                    // marker, so their order must stay as is. The path is quoted in case it has
                    // spaces. Trailing backslashes are doubled so they do not escape the closing
                    // quote: C:\Logs\ becomes C:\Logs\\ and command-line parsing turns the two
                    // backslashes and the quote back into C:\Logs\ plus the end of the argument.
                    processInfo.Arguments =
                        $@"isSaveSettings {IsLaunchingOnStartUp.ToString()} {
                                IsMinimizingToSystemTray.ToString()
                            } {IsNotifyingOnExit.ToString()} {IsAskingToChangeDefaultPin.ToString()} {
                                IsMiddlewareLogging.ToString()
                            } ""{Regex.Replace(_middlewareLogsPath, @"\\+$", "$0$0")}"" {IsShowUserCertificatesOnly.ToString()} {
                                IsImportRootCertificates.ToString()
                            } {_moduleListViewOption.ToString()}";

                    // If the user declines the elevation prompt, Process.Start throws and the
                    // catch below shows the denial message. The window stays open in that case,
                    // because it is closed only after a successful start.
                    Process elevatedCopy = Process.Start(processInfo);

                    ShowSettingsWindow = false;

                    // Once the elevated copy has saved the settings, this window applies them too.
                    await Task.Run(() => elevatedCopy.WaitForExit());
                    // The wait ran on a pool thread so the UI thread was not blocked. The Process
                    // object is disposed only after the child has exited, and then the new values
                    // are applied in this instance.
                    elevatedCopy.Dispose();
                    ApplySettings();
                }
                catch (Exception exception)
                {
                    await DisplayMessage(MessageDialogType.Error, GetResourceString(@"Text_AdminApprove_Denied"),
                        exception.Message);
                }

                // Returning here keeps the unelevated process from attempting the machine-wide
                // writes below.
                return;
            }
            #endregion

            // The scheduled task and the HKLM startup value are both driven by
            // IsLaunchingOnStartUp.
            SetStartupSetting();

            SetApplicationStartUpRegistry();

            // Must run before SetMiddlewareLoggingSwitchRegistry, which reads the logging flag
            // from Settings.Default rather than from the view-model property.
            SetUserSettings();

            SetMiddlewareLogsPathRegistry();

            SetMiddlewareLoggingSwitchRegistry();

            //Replace View by Option
            await RefreshTokenListOnOptionChange();

            // Runs after the token list refresh, so it works on Tokens and _tokenIndex as the
            // refresh left them.
            SetCertificateListSettings();

            ShowSettingsWindow = false;
        }

        private void SetStartupSetting()
        {
            if (IsLaunchingOnStartUp) CreateStartupTask();

            else DeleteStartupTask();
        }

        /// <summary>
        /// Registers a logon-triggered task through TaskSchedulerExe that points at the running
        /// executable, built from the base directory and the app domain's friendly name. The /tr
        /// value wraps the path in escaped quotes so a path with spaces stays one argument. The
        /// child is started and its handle released without waiting, so the task may not exist yet
        /// when this returns.
        /// </summary>
        private static void CreateStartupTask()
        {
            string appPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName);

            string taskCreationArguments =
                $"/create /tn {TaskName} /sc ONLOGON /tr \"\\\"{appPath}\"\\\"";

            Process taskSchedulerCreate = CreateTaskSchedulerInstance(taskCreationArguments);

            taskSchedulerCreate.Start();
            taskSchedulerCreate.Dispose();
        }

        /// <summary>
        /// Deletes the task by name, and /f skips the confirmation prompt so the hidden, windowless
        /// process does not wait for input. The child's exit code is not checked, so a failed
        /// deletion, such as for a task that does not exist, goes unnoticed here.
        /// </summary>
        private void DeleteStartupTask()
        {
            string taskDeletionArguments = $"/delete /tn {TaskName} /f";

            Process taskSchedulerDelete = CreateTaskSchedulerInstance(taskDeletionArguments);

            taskSchedulerDelete.Start();
            taskSchedulerDelete.Dispose();
        }

        /// <summary>
        /// Builds a hidden, windowless process without shell execute; the caller starts and
        /// disposes it.
        /// </summary>
        private static Process CreateTaskSchedulerInstance(string arguments)
        {
            return new Process
            {
                StartInfo =
                {
                    UseShellExecute = false,
                    FileName = TaskSchedulerExe,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments = arguments
                }
            };
        }

        /// <summary>
        /// Reloads the current token's certificates only when the user-certificates-only option
        /// changed since it was last applied. The tracked value is updated before the token checks,
        /// so with no tokens the change is recorded without a reload. Only tokens of type Valid or
        /// FipsMode are reloaded; other types keep their list.
        /// </summary>
        private void SetCertificateListSettings()
        {
            if (_currentShowUserCertificatesOnlyOption == _isShowUserCertificatesOnly) return;

            _currentShowUserCertificatesOnlyOption = _isShowUserCertificatesOnly;

            if (Tokens.Count == 0) return;

            if (Tokens[_tokenIndex].Type == ManagedTokenTypes.Valid ||
                    Tokens[_tokenIndex].Type == ManagedTokenTypes.FipsMode)
            {
                CertificateInfoMatrix.Clear();

                LoadCertificateList(Tokens[_tokenIndex]);
            }
        }
        
        /// <summary>
        /// Saving is allowed whenever logging is off. With logging on, the path must be non-blank
        /// and pass IsValidDirectoryPath: C:\Logs allows saving, while an empty path or C:\Lo?gs
        /// blocks the command.
        /// </summary>
        public bool CanExecuteSaveSettings()
        {
            return !_isMiddlewareLogging || (!string.IsNullOrWhiteSpace(_middlewareLogsPath) && IsValidDirectoryPath(_middlewareLogsPath));
        }

        /// <summary>
        /// Only the properties change; nothing is persisted until Save runs, and Cancel brings back
        /// the stored user settings.
        /// </summary>
        public void ExecuteRestoreDefaultSettings()
        {
            GetDefaultApplicationSettings();
        }

        /// <summary>
        /// When the current log path is valid, the dialog starts in it, with %ProgramData% expanded
        /// and the path made absolute; otherwise InitialDirectory is empty. A confirmed pick goes
        /// through the MiddlewareLogsPath setter and its validation.
        /// </summary>
        public void ExecuteBrowseFolder()
        {
            string fullPath = IsValidDirectoryPath(_middlewareLogsPath) ? Path.GetFullPath(ExpandDirectoryPath(_middlewareLogsPath)) : string.Empty;

            CommonOpenFileDialog folderBrowserDialog = new CommonOpenFileDialog
            {
                IsFolderPicker = true,
                Multiselect = false,
                InitialDirectory = fullPath
            };

            CommonFileDialogResult result = folderBrowserDialog.ShowDialog();

            if (result == CommonFileDialogResult.Ok) MiddlewareLogsPath = folderBrowserDialog.FileName;
        }

        /// <summary>
        /// Browsing depends only on the logging switch, not on elevation.
        /// </summary>
        public bool CanBrowseFolder()
        {
            return IsMiddlewareLogging;
        }

        /// <summary>
        /// Exports the configured log folder as a zip into a folder the user picks. fullPath is the
        /// source log folder and targetPath the destination. Each failed check shows a message and
        /// stops before anything is written.
        /// </summary>
        public async void ExecuteDownloadLogs()
        {
            #region Step 1 - FolderBrowserDialog

            string fullPath = IsValidDirectoryPath(_middlewareLogsPath) ? Path.GetFullPath(ExpandDirectoryPath(_middlewareLogsPath)) : string.Empty;

            CommonOpenFileDialog folderBrowserDialog = new CommonOpenFileDialog
            {
                IsFolderPicker = true,
                Multiselect = false,
                InitialDirectory = fullPath
            };

            CommonFileDialogResult result = folderBrowserDialog.ShowDialog();

            if (result != CommonFileDialogResult.Ok) return;

            #endregion

            #region Step 2 - Check Target Directory
            string targetPath = folderBrowserDialog.FileName;

            if (!IsValidDirectoryPath(targetPath))
            {
                await DisplayMessage(MessageDialogType.Error, GetResourceString(@"Text_Error_Invalid_Path"), GetResourceString(@"Text_WeldeNixViewModel_Invalid_Log_Directory_Path"));

                return;
            }

            #endregion

            #region Step 3 - Check If Middleware Logs Directory Exists
            // An empty fullPath means the configured log path failed validation in step 1. That
            // case is reported the same way as a folder that does not exist.
            DirectoryInfo middlewareLogsDirectory = fullPath == string.Empty ? null : new DirectoryInfo(fullPath);

            if (middlewareLogsDirectory == null || !middlewareLogsDirectory.Exists)
            {
                await DisplayMessage(MessageDialogType.Error, GetResourceString(@"Text_Error_No_Logs_Directory_Exists"), GetResourceString(@"Text_WeldeNixViewModel_Missing_Log_Directory"));

                return;
            }
            #endregion

            #region Step 4 - Check If Middleware Logs Directory Is Filled

            // Only top-level files are counted, so a folder holding only subfolders counts as
            // empty, although CreateFromDirectory would include subfolders.
            FileInfo[] directoryFiles = middlewareLogsDirectory.GetFiles("*", SearchOption.TopDirectoryOnly);

            if (directoryFiles.Length == 0)
            {
                await DisplayMessage(MessageDialogType.Warning, GetResourceString(@"Text_Warning_No_Files_To_Download"), GetResourceString(@"Text_WeldeNixViewModel_No_Log_Files_Inside_Of_Directory"));
                
                return;
            }
            #endregion

            await PerformDownloadLogs(targetPath, middlewareLogsDirectory);
        }

        /// <summary>
        /// Deletes archives from earlier exports that match the export name pattern in the
        /// destination. It then zips the log folder to a temporary name and renames it to a
        /// timestamped name. Errors while zipping or renaming are shown to the user; errors while
        /// deleting old archives propagate to the awaiting caller.
        /// </summary>
        private async Task PerformDownloadLogs(string targetPath, DirectoryInfo middlewareLogsDirectory)
        {
            #region Step 5 - PROCEED - Delete All Existing Compressed Files In Directory
            string[] filePaths = Directory.GetFiles(targetPath, "ZALREVIASmartcard*.zip", SearchOption.TopDirectoryOnly);

            if (filePaths.Length > 0)
            {
                foreach (string filePath in filePaths)
                {
                    File.Delete(filePath);
                }
            }
            #endregion

            string zipPath = Path.Combine(targetPath, TempZipFileName);
            FileInfo zipFileInfo = new FileInfo(zipPath);

            try
            {
                // The time uses the 12-hour hh field, so 02:05:09 and 14:05:09 both give 02-05-09
                // in the name.
                string safeArchiveFileName = $@"ZALREVIASmartcard_{DateTime.Now:yyyy-MM-dd-hh-mm-ss}.zip";
                string exportTargetPath = Path.Combine(targetPath, safeArchiveFileName);

                #region Step 6 - Compress To Temporary Zip File
                // CreateFromDirectory throws when the destination file already exists. The cleanup
                // in finally keeps a leftover temporary zip from blocking the next export.
                ZipFile.CreateFromDirectory(middlewareLogsDirectory.FullName, zipPath);

                zipFileInfo.CreationTime = DateTime.Now;
                #endregion

                #region Step 7 - Rename File
                File.Move(zipPath, exportTargetPath);
                #endregion
            }
            catch (Exception e)
            {
                #region Step 8 - DISPLAY ERROR
                await DisplayMessage(MessageDialogType.Error, GetResourceString(@"Text_Error_Unexpected_Middleware_Download_File"), e.Message);
                #endregion
            }
            finally
            {
                #region Step 9 - DELETE TEMPORARY FILE
                // Removes the temporary zip when it was left behind, for example when the rename
                // failed.
                if (zipFileInfo.Exists) zipFileInfo.Delete();
                #endregion
            }
        }

        /// <summary>
        /// On a 64-bit OS the value is written to both the 64-bit and 32-bit registry views;
        /// otherwise only the 32-bit view is written.
        /// </summary>
        private void SetApplicationStartUpRegistry()
        {
            #region SET VALUES
            //Set registry X64 / Debug / Release
            if (Environment.Is64BitOperatingSystem)
            {
                SetArchitectureStartupRegistry(RegistryView.Registry64);
            }

            //Set registry x86 - default
            SetArchitectureStartupRegistry(RegistryView.Registry32);
            #endregion
        }
        /// <summary>
        /// Stores the entry assembly's path under ApplicationName when launching on start-up is on,
        /// and an empty string when it is off, so the value is cleared rather than removed. If the
        /// key is missing, OpenSubKey returns null and nothing is written. Opening it writable
        /// without rights throws a SecurityException.
        /// </summary>
        private void SetArchitectureStartupRegistry(RegistryView regView)
        {
            #region SET LAUNCH ON START-UP REGISTRY VALUE
            //Get Application executable path
            string executablePath = Assembly.GetEntryAssembly().Location;

            RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, regView);

            RegistryKey editKey = baseKey.OpenSubKey(StartUpSettingsRegistryPath, true);

            // Programmatically setting registry entries
            // Create registry entry for "LaunchOnStartUp" option

            if (editKey != null)
            {
                if (IsLaunchingOnStartUp)
                {
                    editKey.SetValue(ApplicationName, executablePath, RegistryValueKind.String);
                }
                else
                {
                    editKey.SetValue(ApplicationName, string.Empty, RegistryValueKind.String);
                }
            }

            editKey?.Close();
            baseKey.Close();
            #endregion
        }

        /// <summary>
        /// Each view gets its own architecture tag, so the entries in the two views name different
        /// log files.
        /// </summary>
        private void SetMiddlewareLogsPathRegistry()
        {
            #region SET VALUES
            //Set registry X64 
            if (Environment.Is64BitOperatingSystem)
            {
                SetArchitectureMiddlewareRegistry(RegistryView.Registry64, ArchitectureStringX64);
            }

            //Set registry x86 - default
            SetArchitectureMiddlewareRegistry(RegistryView.Registry32, ArchitectureStringX86);
            #endregion
        }

        private void SetMiddlewareLoggingSwitchRegistry()
        {
            #region SET VALUES
            //Set registry X64 
            if (Environment.Is64BitOperatingSystem)
            {
                SetArchitectureMiddlewareLoggingSwitchRegistry(RegistryView.Registry64);
            }

            //Set registry x86 - default
            SetArchitectureMiddlewareLoggingSwitchRegistry(RegistryView.Registry32);
            #endregion
        }

        /// <summary>
        /// Sets the three log switch values to MiddlewareLogsOn or MiddlewareLogsOff from the saved
        /// flag. Each SetValue is skipped when the key is absent.
        /// </summary>
        private void SetArchitectureMiddlewareLoggingSwitchRegistry(RegistryView regView)
        {
            string loggingMode = Settings.Default.IsMiddlewareLogging ? MiddlewareLogsOn : MiddlewareLogsOff;

            RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, regView);

            RegistryKey editKey = baseKey.OpenSubKey(ZalreviaPkiRegistryKey, true);

            editKey?.SetValue("CSPLOG", loggingMode, RegistryValueKind.String);

            editKey?.SetValue("KSPLOG", loggingMode, RegistryValueKind.String);

            editKey?.SetValue("PKCLOG", loggingMode, RegistryValueKind.String);

            editKey?.Close();
            baseKey.Close();
        }

        /// <summary>
        /// Points the three log file values at the expanded log folder, one file per interface with
        /// the architecture tag in its name. For example, C:\Logs with tag T gives
        /// C:\Logs\CSP_T.LOG. The path is written whether or not logging is on.
        /// </summary>
        private void SetArchitectureMiddlewareRegistry(RegistryView regView, string architecture)
        {
            string expandedLogsPath = ExpandDirectoryPath(_middlewareLogsPath);

            RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, regView);

            RegistryKey editKey = baseKey.OpenSubKey(ZalreviaPkiRegistryKey, true);

            editKey?.SetValue("CSPDIR", $@"{expandedLogsPath}\CSP_{architecture}.LOG", RegistryValueKind.String);

            editKey?.SetValue("KSPDIR", $@"{expandedLogsPath}\CNG_{architecture}.LOG", RegistryValueKind.String);

            editKey?.SetValue("PKCDIR", $@"{expandedLogsPath}\PKCS_{architecture}.LOG", RegistryValueKind.String);

            editKey?.Close();
            baseKey.Close();
        }

        /// <summary>
        /// Expands %ProgramData%, then requires a rooted path of at least three characters. It
        /// rejects the path when anything after the first three characters, the drive prefix such
        /// as C:\, is an invalid path character, a colon, a slash, a question mark, an asterisk or
        /// a double quote. Examples: C:\Logs passes, C:\Lo*gs fails, Logs fails because it is not
        /// rooted, and %ProgramData%\Logs passes once expanded. Backslashes are allowed, so nested
        /// folders pass.
        /// </summary>
        private bool IsValidDirectoryPath(string directory)
        {
            string rootedPath = ExpandDirectoryPath(directory);

            if (!Path.IsPathRooted(rootedPath) || rootedPath.Length < 3)
                return false;

            string strTheseAreInvalidFileNameChars = new string(Path.GetInvalidPathChars());
            strTheseAreInvalidFileNameChars += @":/?*" + "\"";

            Regex containsABadCharacter =
                new Regex("[" + Regex.Escape(strTheseAreInvalidFileNameChars) + "]");

            if (containsABadCharacter.IsMatch(rootedPath.Substring(3, rootedPath.Length - 3)))
                return false;

            return true;
        }

        private static string ExpandDirectoryPath(string directory)
        {
            return ReplaceCaseInsensitive(directory, @"%ProgramData%", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        }

        /// <summary>
        /// Regex.Escape makes the search text literal, and doubling $ stops the replacement from
        /// being read as a substitution, so a folder path containing $ is inserted unchanged. Every
        /// occurrence is replaced, in any letter case.
        /// </summary>
        private static string ReplaceCaseInsensitive(string input, string search, string replacement)
        {
            return Regex.Replace(
                input,
                Regex.Escape(search),
                replacement.Replace("$", "$$"),
                RegexOptions.IgnoreCase
            );
        }

        /// <summary>
        /// The log path is stored only while logging is on, so turning logging off keeps the last
        /// stored path for later.
        /// </summary>
        private void SetUserSettings()
        {
            UserSettings.Default.IsLaunchingOnStartUp = IsLaunchingOnStartUp;
            UserSettings.Default.IsMinimizingToSystemTray = IsMinimizingToSystemTray;
            UserSettings.Default.IsNotifyingOnExit = IsNotifyingOnExit;
            UserSettings.Default.IsAskingToChangeDefaultPin = IsAskingToChangeDefaultPin;
            UserSettings.Default.IsMiddlewareLogging = IsMiddlewareLogging;
            if (IsMiddlewareLogging) UserSettings.Default.MiddlewareLogsPath = MiddlewareLogsPath;
            UserSettings.Default.IsShowUserCertificatesOnly = IsShowUserCertificatesOnly;
            UserSettings.Default.IsImportRootCertificates = IsImportRootCertificates;
            UserSettings.Default.ModuleListViewOption = ModuleListViewOption;

            UserSettings.Default.Save();
        }

        /// <summary>
        /// Reload drops in-memory changes and rereads the stored values. The logging flag is
        /// assigned before the path so that the path setter's check sees the new flag.
        /// </summary>
        private void GetUserSettings()
        {
            UserSettings.Default.Reload();

            IsLaunchingOnStartUp = UserSettings.Default.IsLaunchingOnStartUp;
            IsMinimizingToSystemTray = UserSettings.Default.IsMinimizingToSystemTray;
            IsNotifyingOnExit = UserSettings.Default.IsNotifyingOnExit;
            IsAskingToChangeDefaultPin = UserSettings.Default.IsAskingToChangeDefaultPin;
            IsMiddlewareLogging = UserSettings.Default.IsMiddlewareLogging;
            IsShowUserCertificatesOnly = UserSettings.Default.IsShowUserCertificatesOnly;
            IsImportRootCertificates = UserSettings.Default.IsImportRootCertificates;
            MiddlewareLogsPath = UserSettings.Default.MiddlewareLogsPath;
            ModuleListViewOption = UserSettings.Default.ModuleListViewOption;
        }

        /// <summary>
        /// Works like GetUserSettings but reads the DefaultSettings class. Only the properties
        /// change; the stored user settings stay as they were.
        /// </summary>
        private void GetDefaultApplicationSettings()
        {
            DefaultSettings.Default.Reload();

            IsShowUserCertificatesOnly = DefaultSettings.Default.IsShowUserCertificatesOnly;
            IsImportRootCertificates = DefaultSettings.Default.IsImportRootCertificates;
            IsLaunchingOnStartUp = DefaultSettings.Default.IsLaunchingOnStartUp;
            IsMinimizingToSystemTray = DefaultSettings.Default.IsMinimizingToSystemTray;
            IsNotifyingOnExit = DefaultSettings.Default.IsNotifyingOnExit;
            IsAskingToChangeDefaultPin = DefaultSettings.Default.IsAskingToChangeDefaultPin;
            IsMiddlewareLogging = DefaultSettings.Default.IsMiddlewareLogging;
            MiddlewareLogsPath = DefaultSettings.Default.MiddlewareLogsPath;
            ModuleListViewOption = DefaultSettings.Default.ModuleListViewOption;
        }
        #endregion

        #region RENAME TOKEN

        /// <summary>
        /// Remembers the selected token so it can be found again by Id even if the list or
        /// selection changes, and fills the editor with the current label.
        /// </summary>
        public void RenameTokenLabel()
        {
            _tokenToRename = Tokens[TokenIndex];
            NewTokenLabel = Tokens[TokenIndex].Label;
            ShowRenameTokenLabel = true;
        }

        public DelegateCommand RenameTokenLabelCommand { get; set; }

        public DelegateCommand CancelRenameTokenLabelCommand { get; set; }

        /// <summary>
        /// Clearing the text also makes CanExecuteRenameTokenLabel false until something valid is
        /// typed.
        /// </summary>
        public void ExecuteCancelRenameTokenLabel()
        {
            ShowRenameTokenLabel = false;
            NewTokenLabel = string.Empty;
        }

        public bool CanExecuteRenameTokenLabel()
        {
            return CheckTokenLabel(_newTokenLabel);
        }

        /// <summary>
        /// Looks the remembered token up again by Id and returns silently if it is gone. When
        /// another operation holds _isCertificateManagerBusy, nothing happens and the dialog stays
        /// open.
        /// </summary>
        public async void ExecuteRenameTokenLabel()
        {
            Token selectedToken =
                Tokens.FirstOrDefault(x => x.Id == _tokenToRename.Id);

            if (selectedToken == null)
            {
                return;
            }

            if (!_isCertificateManagerBusy)
            {
                _isCertificateManagerBusy = true;

                DisableButtons();

                ProgressIndicatorOn = true;

                try
                {
                    string concatenatedOldLabel = selectedToken.Label;

                    // Keeps everything from the last " - " separator onward and replaces only the
                    // part before it. Example: old label Work - 1234 with new text Home gives Home
                    // - 1234. An old label without the separator is replaced entirely.
                    int separatorIndex = concatenatedOldLabel.LastIndexOf(" - ", StringComparison.Ordinal);

                    string concatenatedNewLabel = _newTokenLabel + (separatorIndex < 0 ? string.Empty : concatenatedOldLabel.Substring(separatorIndex));

                    selectedToken.Label = concatenatedNewLabel;
                }
                catch (ZalreviaException e)
                {
                    await DisplayMessage(MessageDialogType.Error, GetResourceString(@"Text_ShowCheckCertificate_Error_Caption"),
                        e.Message);
                }

                // This cleanup runs after success or a caught ZalreviaException, and it closes the
                // dialog in both cases.
                ProgressIndicatorOn = false;

                ShowRenameTokenLabel = false;

                EnableButtons();

                _isCertificateManagerBusy = false;
            }
        }

        /// <summary>
        /// Accepts only labels of 1 to 32 characters whose characters all lie between space and
        /// 0xFF, with no leading or trailing whitespace. Examples: Token A passes, " Token" fails,
        /// é (0xE9) passes, € (0x20AC) fails, and 33 letters fail. Because Trim removes both ends,
        /// the length comparison rejects leading whitespace as well as trailing whitespace.
        /// </summary>
        public bool CheckTokenLabel(string label)
        {
            int labelLength = 32;
            #region Step 1 - Special characters
            //Step 1 - Special Charaters (special characters are characters < ' ' (space) | characters > 255)
            char[] specialCharactersList = label.ToCharArray();

            // Control characters below space and anything above 0xFF are rejected first. An empty
            // label passes this loop and is rejected by the whitespace check.
            for (int index = 0; index < label.Length; index++)
                if (specialCharactersList[index] < ' ' || specialCharactersList[index] > 0xff) return false;

            #endregion
            #region Step 2 - Whitespace & Null
            //Step 2 - Label should be supplied by user, containing minimal One Character
            //IsNullOrWhiteSpace(label) - Whitespaces can not be supplied by user.
            if (string.IsNullOrWhiteSpace(label)) return false;

            //Step 3 - No Trailing Whitespace
            if (label.Trim().Length < label.Length) return false;
            #endregion
            #region Step 4 - Max Length
            //Step 4 - Max Length
            if (label.Length > labelLength) return false;
            #endregion
            return true;
        }

        #region Check If Token Has Been Unplugged
        /// <summary>
        /// Closes an open rename dialog when the remembered token's Id is no longer in _tokens;
        /// when the dialog is closed it does nothing.
        /// </summary>
        private void CheckIfTokenToRenameIsUnplugged()
        {
            if (!ShowRenameTokenLabel) return;

            Token selectedToken =
                _tokens.FirstOrDefault(x => x.Id == _tokenToRename.Id);

            if (selectedToken == null)
            {
                ShowRenameTokenLabel = false;
            }
        }
        #endregion
        #endregion

        #region ADD CERTIFICATE

        public DelegateCommand AddCertificateCommand { get; set; }

        //Used for DelegateCommand CanExecute Binding
        private bool CanExecuteAddCertificates()
        {
            // Adding certificates is only possible while the selected token is authenticated.
            return _isTokenAuthenticated;
        }

        //Used for DelegateCommand Execute Binding
        private void ExecuteAddCertificates()
        {
            //Open Dialog - Allow User To Select File To Import
            OpenFileDialog openFileDialog = OpenFile();

            // ShowDialog returns a nullable bool, so only a confirmed file choice starts the
            // import; Cancel or closing the dialog does nothing.
            if (openFileDialog.ShowDialog() == true)
            {
                AddCertAsync(openFileDialog.FileName);
            }
        }

        /// <summary>
        /// Reads a certificate file using the selected module's cached PIN and adds it to the
        /// token. The order is fixed: lock the UI and pause the poller, read the file, confirm
        /// token access, then add. FinalizeAddCertificateOperation undoes the lock after success or
        /// either caught exception type.
        /// </summary>
        public async void AddCertificates(string fileName)
        {
            //Progress Indicator
            ProgressIndicatorOn = true;

            try
            {
                //Initialize Add Sequence - Disabled All Tokens / Components & Progress Information
                InitializeAddCertificateOperation();

                //Cache Certificate
                SecureString securePin = _modules[_tokenIndex].getPin();

                byte[] certificateRawData = null;

                // The name is split on every dot and the whole array is passed on, so
                // cert.backup.p12 yields three parts.
                string[] extensionArray = fileName.Split('.');
                
                CertificateType certType = GetTypeOfExtension(extensionArray);
                
                //Read Certificate File
                LogMessage(@"Trying to read certificate : " + fileName + @" ...");

                certificateRawData = _certificateManager.readCertificateFile(fileName, ref securePin);

                LogMessage(@"Certificate - " + fileName + @" succesfully read.");
                
                //Check If Certificate Token Access Is Granted && PIN Is Still Cached
                if (await _certificateManager.isAccessGranted(ref _modules[_tokenIndex]))
                {
                    LogMessage(@"Trying to add certificate: " + fileName + @" to token ...");

                    await AddCertificatesToToken(certType, certificateRawData);
                }
                else
                {
                    // Without granted access nothing is added, and the user is told that token
                    // authentication is required.
                    await DisplayMessage(MessageDialogType.Error,
                        GetResourceString(@"Text_ShowCheckCertificate_Error_Caption"),
                        GetResourceString(@"Text_Message_Token_Authentication_Required"));
                }
            }
            catch (ZalreviaException e)
            {
                await DisplayMessage(MessageDialogType.Error, GetResourceString(@"Text_ShowCheckCertificate_Error_Caption"),
                    e.Message);
            }
            catch (CoreSystemException e)
            {
                await DisplayMessage(MessageDialogType.Error, GetResourceString(@"Text_Exception_CoreSystem_Caption"),
                    ParseAddCertificateError(e));
            }

            //Finalize Add Sequence - Re-Activate Enabled Tokens / Components & Poller
            FinalizeAddCertificateOperation();
        }

        /// <summary>
        /// Maps the HResult to a specific message for InvalidPassword or CryptEAsn1BadTag. Any
        /// other code gets the generic unhandled-exception text with the exception message appended
        /// directly.
        /// </summary>
        private string ParseAddCertificateError(Exception e)
        {
            int errorCode = e.HResult;

            if (errorCode == InvalidPassword)
            {
                return GetResourceString(@"Text_Error_Certificate_Wrong_Password");
            }

            if (errorCode == CryptEAsn1BadTag)
            {
                return GetResourceString(@"Text_Error_Certificate_Invalid_Attributes");
            }

            return GetResourceString("Text_Exception_UnhandledSystemException") + e.Message;
        }

        /// <summary>
        /// Reverses InitializeAddCertificateOperation and must follow every call to it, so the
        /// poller resumes and the UI unlocks. It also clears the certificate selection.
        /// </summary>
        private void FinalizeAddCertificateOperation()
        {
            _poller.Resume();

            HideCertificateProgressRing();

            _isCertificateManagerBusy = false;

            IsTokenListEnabled = true;

            EnableButtons();
            ResetSelectedCertificates();
            SetIsSelectAllCertificatesEnabled();
        }

        /// <summary>
        /// Locks the token list and buttons and sets the busy flag before pausing the poller, so no
        /// polling runs during the import.
        /// </summary>
        private void InitializeAddCertificateOperation()
        {
            IsTokenListEnabled = false;

            _isCertificateManagerBusy = true;

            DisableButtons();

            _poller.Pause();
        }

        /// <summary>
        /// Adds the certificate on the device first and then appends the returned certificates to
        /// the selected token's list, so an add that throws leaves the list unchanged. One import
        /// can return several certificates.
        /// </summary>
        private void AddCertificateToToken(byte[] certificateRawData, byte importOption)
        {
            ManagedCertificate[] managedCertificates = _certificateManager.addCertificate(ref _modules[_tokenIndex], ref certificateRawData, importOption);
            
            foreach (var mc in managedCertificates)
            {
                Tokens[TokenIndex].Certificates.Add(mc);
            }
        }

        /// <summary>
        /// Variant for password-protected data. Whether root certificates are imported follows the
        /// IsImportRootCertificates setting.
        /// </summary>
        private void AddCertificateToToken(byte[] certificateRawData, ref SecureString securePassword)
        {
            //Add Encrypted SecureString Password
            ManagedCertificate[] managedCertificates = _certificateManager.addCertificate(ref _modules[_tokenIndex], ref certificateRawData, ref securePassword, _isImportRootCertificates);

            foreach (var mc in managedCertificates)
            {
                Tokens[TokenIndex].Certificates.Add(mc);
            }
        }
        
        /// <summary>
        /// Returns the first certificate in collection order that IsCaCertificate rejects, or null
        /// when the collection is empty or holds only CA certificates.
        /// </summary>
        private X509Certificate2 GetUserCertificate(X509Certificate2Collection certificates)
        {
            X509Certificate2 x509Certificate2 = null;

            foreach (X509Certificate2 certificate in certificates)
            {
                if (!IsCaCertificate(certificate))
                {
                    x509Certificate2 = certificate;

                    break;
                }
            }

            return x509Certificate2;
        }
        #endregion
    }
}
