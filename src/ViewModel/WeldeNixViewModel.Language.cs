/*
 * Switches the program's language, reads texts and shows messages, keeps the certificate rows of
 * each token, turns certificate files into certificates, deletes certificates from the selected
 * token, applies settings handed over by an elevated copy, and brings the window back from the
 * tray. A language change flows from SetLanguage, which saves the culture name, through
 * SetApplicationCulture, which sets the thread cultures and Strings.Instance, runs the width
 * method stored for the culture, and then rebuilds the texts the view model composes itself.
 * Certificates read from a file are filtered by the root-certificate option.
 * UpdateCertificateInfoMatrix merges them by thumbprint into the token's collection on the UI
 * thread and rebuilds the shown list from it. Deletion reads the selection on the UI thread,
 * deletes on the calling thread and removes each row on the UI thread again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using WeldeNix.Common.Authentication;
using WeldeNix.Localization;
using WeldeNix.Properties;

namespace WeldeNix.ViewModel
{
    public partial class WeldeNixViewModel : BindableBase
    {
        /// <summary>
        /// Chooses the sound in DisplayMessage: Error plays SystemSounds.Hand, Warning plays
        /// SystemSounds.Exclamation.
        /// </summary>
        public enum MessageDialogType
        {
            Error,
            Warning
        }

        private const string TempZipFileName = "ZALREVIASmartcard_temp.zip";

        /// <summary>
        /// These are the five cultures the language commands switch to; SetApplicationCulture looks
        /// each one up in _cultureDictionary, so each needs an entry there.
        /// </summary>
        private static readonly CultureInfo CultureEnglish = new CultureInfo("en-US");
        private static readonly CultureInfo CultureBulgarian = new CultureInfo("bg-BG");
        private static readonly CultureInfo CulturePortugeseBrazil = new CultureInfo("pt-BR");
        private static readonly CultureInfo CultureSpanish = new CultureInfo("es-ES");
        private static readonly CultureInfo CultureCzech = new CultureInfo("cs-CZ");

        /// <summary>
        /// Every token that was selected, the latest last.
        /// </summary>
        private readonly List<Token> tokenSelectionHistory = new List<Token>();

        #region Commands

        public DelegateCommand ChangeLoginStateCommand { get; set; }
        public DelegateCommand SetLanguageToEnglishCommand { get; set; }
        public DelegateCommand SetLanguageToSpanishCommand { get; set; }
        public DelegateCommand SetLanguageToCzechCommand { get; set; }
        public DelegateCommand SetLanguageToBulgarianCommand { get; set; }
        public DelegateCommand SetLanguageToPortugeseBrazilCommand { get; set; }
        public DelegateCommand RestoreMainWindowCommand { get; set; }
        public DelegateCommand ExitMainWindowFromSystemTrayCommand { get; set; }

        #endregion

        #region Properties

        public BalloonTip BalloonTipModel { get; set; }

        /// <summary>
        /// ExecuteRestoreMainWindow sets this to Hidden when the window comes back from the tray.
        /// </summary>
        public Visibility TaskBarNotifyIconVisibility
        {
            get { return _taskBarNotifyIconVisibility; }
            set { SetProperty(ref _taskBarNotifyIconVisibility, value); }
        }

        public bool IsShownOnTaskBar
        {
            get { return _isShownOnTaskBar; }
            set { SetProperty(ref _isShownOnTaskBar, value); }
        }

        /// <summary>
        /// This width and the seven that follow are set together by SetUiWidths, with the values
        /// chosen for the current language.
        /// </summary>
        public int LoginButtonWidth
        {
            get { return _loginButtonWidth; }
            set { SetProperty(ref _loginButtonWidth, value); }
        }

        public int ChangePINButtonWidth
        {
            get { return _changePINButtonWidth; }
            set { SetProperty(ref _changePINButtonWidth, value); }
        }

        public int RenameButtonWidth
        {
            get { return _renameButtonWidth; }
            set { SetProperty(ref _renameButtonWidth, value); }
        }

        public int SettingsWindowWidth
        {
            get { return _settingsWindowWidth; }
            set { SetProperty(ref _settingsWindowWidth, value); }
        }

        public int TabControlWidth
        {
            get { return _tabControlWidth; }
            set { SetProperty(ref _tabControlWidth, value); }
        }

        public int RestoreDefaultWidth
        {
            get { return _restoreDefaultWidth; }
            set { SetProperty(ref _restoreDefaultWidth, value); }
        }

        public int ChangePINWindowWidth
        {
            get { return _changePINWindowWidth; }
            set { SetProperty(ref _changePINWindowWidth, value); }
        }

        public int CertificateListStatusWidth
        {
            get { return _certificateListStatusWidth; }
            set { SetProperty(ref _certificateListStatusWidth, value); }
        }

        /// <summary>
        /// The certificate progress ring, for the callers that show progress without a caption.
        /// </summary>
        public bool ProgressIndicatorOn
        {
            // Reading goes to IsCertificateProgressRingActive, so the value reflects the ring
            // whichever caller turned it on.
            get { return IsCertificateProgressRingActive; }
            set
            {
                if (value) ShowCertificateProgressRing();
                else HideCertificateProgressRing();
            }
        }

        /// <summary>
        /// Saving writes the start-up entry and the middleware's logging keys under
        /// HKEY_LOCAL_MACHINE, so it needs administrator rights while that cannot be written.
        /// </summary>
        public bool IsAdminNeeded
        {
            // Worked out anew by CanSetRegistry on each read, not stored.
            get { return !CanSetRegistry(); }
        }

        #endregion

        #region Resources and messages

        public string GetResourceString(string key)
        {
            // Reads in _currentCulture, so the text follows the language last applied and not the
            // thread's culture.
            return GetResourceString(key, _currentCulture);
        }

        public string GetResourceString(string key, CultureInfo culture)
        {
            // GetString falls back through the parent cultures to the neutral resources when a
            // translation lacks the key, and returns null when no resource has it.
            return Strings.ResourceManager.GetString(key, culture);
        }

        /// <summary>
        /// Keeps the message for the next ShowErrorMessageBox.
        /// </summary>
        private void SetExceptionMessage(string message)
        {
            lock (_messageLock)
            {
                // Written under _messageLock, so writers on different threads do not interleave.
                _exceptionMessage = message;
            }
        }

        private async Task DisplayMessage(MessageDialogType type, string title, string message)
        {
            (type == MessageDialogType.Error ? SystemSounds.Hand : SystemSounds.Exclamation).Play();
            // The message has to be stored before the box opens, because ShowErrorMessageBox
            // receives only the title.
            SetExceptionMessage(message);
            await ShowErrorMessageBox(title);
        }

        private static void LogMessage(string message)
        {
            // Goes to every listener in Trace.Listeners, with ApplicationName as the category.
            Trace.WriteLine(message, ApplicationName);
        }

        private void SetLoginLabel()
        {
            // The label reflects IsTokenAuthenticated at the time of the call, so it must be set
            // again after each login change and after a language change, as SetApplicationCulture
            // does.
            AuthenticationButtonLabel = GetResourceString(IsTokenAuthenticated ? "Text_Logout" : "Text_Login");
        }

        private void SetCertificateCountLabel()
        {
            // The resource text is a format with {0} for the count; with three indices selected, 3
            // takes the place of {0}.
            NumberOfCertificateSelected = string.Format(GetResourceString("Format_Certificates_Selected"), SelectedCertificateIndices.Count);
        }

        #endregion

        #region Certificates

        /// <summary>
        /// Adds the certificates that the token's collection in the matrix does not hold yet, and
        /// shows the collection; CA certificates are left out of the shown list while only user
        /// certificates are to be shown.
        /// </summary>
        private void UpdateCertificateInfoMatrix(IEnumerable<X509Certificate2> certificates, Token token)
        {
            // Dispatcher.Invoke blocks the calling thread until the UI thread has run the whole
            // block, so every change to the matrix and the bound lists happens on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // A token's collection is found by its Id; one is created on the first load for
                // that token.
                var certificateInfoCollection = CertificateInfoMatrix.FirstOrDefault(x => x.Id == token.Id);
                if (certificateInfoCollection == null)
                {
                    certificateInfoCollection = new CertificateInfoCollection
                    {
                        Id = token.Id,
                        CertificateInfoList = new ObservableCollection<CertificateInfo>()
                    };
                    CertificateInfoMatrix.Add(certificateInfoCollection);
                }

                foreach (var certificate in certificates)
                {
                    // Duplicates are found by thumbprint, so a certificate already listed keeps
                    // its row and its selection; loading the same two certificates twice adds
                    // nothing. Rows are never removed here; InvokeDeleteCommand removes them.
                    if (certificateInfoCollection.CertificateInfoList.All(x => x.Certificate.Thumbprint != certificate.Thumbprint))
                    {
                        certificateInfoCollection.CertificateInfoList.Add(new CertificateInfo(certificate));
                    }
                }
                // The token gets the full collection, CA certificates included, while the shown
                // list below may be filtered.
                token.CertificateInfoListOnToken = certificateInfoCollection.CertificateInfoList;

                // A new list is built on each call, and the handler is attached before the list is
                // assigned and filled, so each Add below reaches CertificateInfoListChanged.
                var certificateInfoList = new ObservableCollection<CertificateInfo>();
                certificateInfoList.CollectionChanged += CertificateInfoListChanged;
                CertificateInfoList = certificateInfoList;
                // With IsShowUserCertificatesOnly set, a certificate whose basic constraints mark
                // it as a CA is left out; otherwise every row is shown.
                foreach (var certificateInfo in certificateInfoCollection.CertificateInfoList
                    .Where(x => !IsShowUserCertificatesOnly || !IsCaCertificate(x.Certificate)))
                {
                    certificateInfoList.Add(certificateInfo);
                }
            });
        }

        private static bool IsCaCertificate(X509Certificate2 certificate)
        {
            // A certificate with no basic constraints extension counts as not a CA, and only the
            // first such extension is read.
            var basicConstraints = certificate.Extensions.OfType<X509BasicConstraintsExtension>().FirstOrDefault();
            return basicConstraints != null && basicConstraints.CertificateAuthority;
        }

        private List<X509Certificate2> CreateCertificatesFromRawData(byte[] rawData, SecureString password)
        {
            var certificates = new X509Certificate2Collection();
            // The password is turned into a plain string for Import, which throws a
            // CryptographicException when it does not open the file.
            certificates.Import(rawData, password.ToUnsecureString(), X509KeyStorageFlags.DefaultKeySet);
            return GetCertificatesToImport(certificates);
        }

        private List<X509Certificate2> CreateCertificatesFromRawData(byte[] rawData, CertificateType certType)
        {
            var certificates = new X509Certificate2Collection();
            // A .cer file is built as one certificate; every other type goes through Import, which
            // reads PKCS#7 and PKCS#12 data.
            if (certType == CertificateType.Cer)
            {
                certificates.Add(new X509Certificate2(rawData));
            }
            else
            {
                certificates.Import(rawData);
            }
            return GetCertificatesToImport(certificates);
        }

        /// <summary>
        /// The certificates that the token takes from a file: CA certificates only while root
        /// certificates are imported.
        /// </summary>
        private List<X509Certificate2> GetCertificatesToImport(X509Certificate2Collection certificates)
        {
            // For a .pfx holding a user certificate and the CA that issued it, both are returned
            // while root certificates are imported, and only the user certificate otherwise.
            return certificates.Cast<X509Certificate2>()
                .Where(x => _isImportRootCertificates || !IsCaCertificate(x))
                .ToList();
        }

        private static CertificateType GetCertificateType(string fileName)
        {
            // The text after the last dot is taken as the extension, so "id.backup.p12" gives
            // "p12"; a name without a dot passes the whole name on.
            return GetTypeOfExtension(fileName.Split('.'));
        }

        private static CertificateType GetTypeOfExtension(string[] fileNameParts)
        {
            // The extension is upper-cased with the invariant culture, so "cer" and "CER" give the
            // same result whatever the user's culture is.
            return new Certificate().GetType(fileNameParts[fileNameParts.Length - 1].ToUpperInvariant());
        }

        private static byte[] GetCertificateRawData(string fileName)
        {
            return File.ReadAllBytes(fileName);
        }

        private byte GetImportOption(CertificateType certType)
        {
            // The flags are combined with OR as ints and then narrowed to one byte; a .p7b with
            // root import on carries both ImportCaCertificate and ImportPkcs7Certificate.
            var importOption = _isImportRootCertificates ? ImportCaCertificate : 0;
            if (certType == CertificateType.P7B || certType == CertificateType.P7C)
            {
                importOption |= ImportPkcs7Certificate;
            }
            return (byte)importOption;
        }

        private OpenFileDialog OpenFile()
        {
            // Only the filter's caption is translated; the patterns list the five extensions the
            // type lookup is given, and only one file can be picked.
            return new OpenFileDialog
            {
                Filter = GetResourceString("Text_Certificate_Files") + " (*.cer;*.pfx;*.p12;*.p7b;*.p7c)|*.cer;*.pfx;*.p12;*.p7b;*.p7c",
                Multiselect = false
            };
        }

        private void ExecuteRefreshCertificates()
        {
            LoadCertificateOperation();
        }

        private void ExecuteDeleteCertificate()
        {
            DeleteCertificate();
        }

        private void InitializeDeleteOperation()
        {
            // Deletion uses the same start step as adding a certificate.
            InitializeAddCertificateOperation();
        }

        private void FinalizeDeleteOperation()
        {
            // Deletion uses the same end step as adding a certificate.
            FinalizeAddCertificateOperation();
        }

        /// <summary>
        /// Deletes the selected certificates from the token, one by one, and takes each off the
        /// lists once the token has deleted it.
        /// </summary>
        private void InvokeDeleteCommand(Token selectedToken)
        {
            // The indices are turned into rows before anything is removed, because each removal
            // below shortens CertificateInfoList and would shift the remaining indices.
            var selectedCertificates = Application.Current.Dispatcher.Invoke(() =>
                SelectedCertificateIndices.Select(index => CertificateInfoList[index]).ToList());

            foreach (var certificateInfo in selectedCertificates)
            {
                // The token's entry is found by comparing raw certificate bytes; First throws
                // InvalidOperationException when the token holds no such certificate.
                var certificate = selectedToken.Certificates.First(x => x.Value.SequenceEqual(certificateInfo.Certificate.RawData));
                // The token deletes the certificate before any list is changed; if this call
                // throws, the certificate stays in every list and the rest of the selection is
                // left untouched.
                _certificateManager.deleteCertificate(ref _modules[_tokenIndex], certificate);
                selectedToken.Certificates.Remove(certificate);

                // The row leaves both the token's full list and the shown, possibly filtered,
                // list, on the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    selectedToken.CertificateInfoListOnToken.Remove(certificateInfo);
                    CertificateInfoList.Remove(certificateInfo);
                });
            }
        }

        #endregion

        #region Settings and language

        /// <summary>
        /// Applies the settings that ExecuteSaveSettings hands to the elevated copy of the program:
        /// "isSaveSettings", then the values in their order. The logs path comes quoted, as one value.
        /// </summary>
        public void ApplySettings(string[] arguments)
        {
            // Each value is read from a fixed position, so the order here must match the order in
            // which the settings are passed on. bool.Parse takes "True" or "False" in any case and
            // throws a FormatException for anything else.
            IsLaunchingOnStartUp = bool.Parse(arguments[1]);
            IsMinimizingToSystemTray = bool.Parse(arguments[2]);
            IsNotifyingOnExit = bool.Parse(arguments[3]);
            IsAskingToChangeDefaultPin = bool.Parse(arguments[4]);
            IsMiddlewareLogging = bool.Parse(arguments[5]);
            // The logs path is taken as it is, without parsing.
            MiddlewareLogsPath = arguments[6];
            IsShowUserCertificatesOnly = bool.Parse(arguments[7]);
            IsImportRootCertificates = bool.Parse(arguments[8]);
            // int.Parse throws a FormatException when the text is not a whole number.
            ModuleListViewOption = int.Parse(arguments[9]);

            // The elevated copy lists no tokens, so it has no list to refresh for the view option.
            _currentlySelectedModuleListViewOption = ModuleListViewOption;
            // The parameterless ApplySettings runs only after every field above has been set.
            ApplySettings();
        }

        private void ExecuteSetLanguageToEnglish()
        {
            SetLanguage(CultureEnglish);
        }

        private void ExecuteSetLanguageToSpanish()
        {
            SetLanguage(CultureSpanish);
        }

        private void ExecuteSetLanguageToCzech()
        {
            SetLanguage(CultureCzech);
        }

        private void ExecuteSetLanguageToBulgarian()
        {
            SetLanguage(CultureBulgarian);
        }

        private void ExecuteSetLanguageToPortugeseBrazil()
        {
            SetLanguage(CulturePortugeseBrazil);
        }

        /// <summary>
        /// Stores the language for the next start and switches to it now.
        /// </summary>
        private void SetLanguage(CultureInfo culture)
        {
            // The name, for example "cs-CZ", is saved at once. Save writes every changed user
            // setting, not only Culture.
            Settings.Default.Culture = culture.Name;
            Settings.Default.Save();
            _currentCulture = culture;
            SetApplicationCulture();
        }

        /// <summary>
        /// Switches the view's texts, the widths and the view model's own texts to _currentCulture.
        /// </summary>
        private void SetApplicationCulture()
        {
            // The UI thread's culture changes now, and DefaultThreadCurrentUICulture covers
            // threads that have not set their own culture.
            Thread.CurrentThread.CurrentUICulture = _currentCulture;
            CultureInfo.DefaultThreadCurrentUICulture = _currentCulture;
            // This raises the Item[] change, so every text bound through Strings.Instance is read
            // again in the new language.
            Strings.Instance.Culture = _currentCulture;
            // Runs the width method stored for this culture, which is one of the SetUiTo methods
            // below.
            _cultureDictionary[_currentCulture]();

            SetLoginLabel();
            SetCertificateCountLabel();
            // Token names are built from localized text, so each is rebuilt.
            foreach (var token in Tokens)
            {
                UpdateTokenDisplayName(token);
            }
            // A shown error message is redisplayed in the new language, but only when a token is
            // selected: a present token gets the message for its type, an absent one the
            // token-less message.
            if (TokenIndex >= 0 && ErrorIconVisibility == Visibility.Visible)
            {
                if (Tokens[TokenIndex].IsPresent) DisplayErrorMessage(Tokens[TokenIndex].Type);
                else DisplayTokenLessErrorMessage();
            }
        }

        private void SetUiToDefault()
        {
            SetUiWidths(DefaultLoginButtonWidth, DefaultChangePINButtonWidth, DefaultRenameButtonWidth, DefaultSettingsWindowWidth,
                DefaultTabControlWidth, DefaultRestoreDefaultWidth, DefaultChangePINWindowWidth, DefaultCertificateListStatusWidth);
        }

        private void SetUiToBulgarian()
        {
            SetUiWidths(BgLoginButtonWidth, BgChangePINButtonWidth, BgRenameButtonWidth, BgSettingsWindowWidth,
                BgTabControlWidth, BgRestoreDefaultWidth, BgChangePINWindowWidth, BgCertificateListStatusWidth);
        }

        private void SetUiToPortuguese()
        {
            // Portuguese keeps the default widths for the login, change-PIN, rename and
            // restore-default buttons, and uses its own for the settings window, the tab control,
            // the change-PIN window and the certificate status.
            SetUiWidths(DefaultLoginButtonWidth, DefaultChangePINButtonWidth, DefaultRenameButtonWidth, PtSettingsWindowWidth,
                PtTabControlWidth, DefaultRestoreDefaultWidth, PtChangePINWindowWidth, PtCertificateListStatusWidth);
        }

        private void SetUiToSpanish()
        {
            SetUiWidths(EsLoginButtonWidth, DefaultChangePINButtonWidth, DefaultRenameButtonWidth, EsSettingsWindowWidth,
                EsTabControlWidth, EsRestoreDefaultWidth, EsChangePINWindowWidth, EsCertificateListStatusWidth);
        }

        private void SetUiToCzech()
        {
            SetUiWidths(DefaultLoginButtonWidth, DefaultChangePINButtonWidth, DefaultRenameButtonWidth, CzSettingsWindowWidth,
                CzTabControlWidth, DefaultRestoreDefaultWidth, CzChangePINWindowWidth, DefaultCertificateListStatusWidth);
        }

        private void SetUiWidths(int loginButtonWidth, int changePinButtonWidth, int renameButtonWidth, int settingsWindowWidth,
            int tabControlWidth, int restoreDefaultWidth, int changePinWindowWidth, int certificateListStatusWidth)
        {
            // SetProperty raises PropertyChanged only for a width that differs from the current
            // one.
            LoginButtonWidth = loginButtonWidth;
            ChangePINButtonWidth = changePinButtonWidth;
            RenameButtonWidth = renameButtonWidth;
            SettingsWindowWidth = settingsWindowWidth;
            TabControlWidth = tabControlWidth;
            RestoreDefaultWidth = restoreDefaultWidth;
            ChangePINWindowWidth = changePinWindowWidth;
            CertificateListStatusWidth = certificateListStatusWidth;
        }

        #endregion

        #region System tray

        private void ExecuteRestoreMainWindow()
        {
            // Restoring shows the window on the taskbar again and hides the tray icon, so it is
            // not shown in both places.
            TaskBarNotifyIconVisibility = Visibility.Hidden;
            IsShownOnTaskBar = true;
            CurrentWindowState = WindowState.Normal;
        }

        /// <summary>
        /// The window comes back from the tray or the taskbar first, so that the exit prompt can be
        /// seen; an open window keeps its state.
        /// </summary>
        private void ExecuteExitFromSystemTray()
        {
            if (CurrentWindowState == WindowState.Minimized) ExecuteRestoreMainWindow();
            OnWindowClosing();
        }

        #endregion
    }
}
