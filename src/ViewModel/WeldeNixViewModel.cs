/*
 * Holds the bindable state and Prism commands for a window that manages certificates on tokens.
 * The poller's status changes make Load run through the UI dispatcher. Each change of TokenIndex
 * goes to SelectedTokenChanged, which loads the chosen token's certificates or shows an error for
 * it. Certificate selection moves in a loop between the CertificateInfoList items, the
 * selected-index list and IsSelectAllChecked, and the _isSelectAllBusy, _isSelectCertItemBusy and
 * _isCertificateManagerBusy flags stop an update in one direction from echoing back. Button
 * opacity and enabled state follow the selected token's type and login state. The poller starts
 * only when LoadComponentCommand runs, after the constructor has set up resources, culture and
 * commands.
 */
using DomainLogicWrapper;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shell;
using WinForm = System.Windows.Forms;
using WeldeNix.Common.Authentication;
using WeldeNix.Properties;
using System.Globalization;

namespace WeldeNix.ViewModel
{
    public partial class WeldeNixViewModel : BindableBase
    {
        #region Constants

        public const string ArchitectureStringX86 = "x86";

        public const string ArchitectureStringX64 = "x64";

        public const string MiddlewareLogsOn = "00000001";

        public const string MiddlewareLogsOff = "00000000";

        /// <summary>
        /// Path, relative to a registry hive, of the Windows Run key, whose named values list
        /// programs started at user logon; there is no hive prefix, so whoever opens it chooses the
        /// root key.
        /// </summary>
        public const string StartUpSettingsRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        public const string ZalreviaPkiRegistryKey = @"SOFTWARE\DrasaNix Ltd.\ACOS5-ZALREVIA PKI Kit";

        public const string DefaultAuthenticationButtonLabel = "Log-in";

        public const string ApplicationName = "Token Certificate Manager";

        /// <summary>
        /// schtasks.exe is the Windows command-line Task Scheduler tool; TaskName below names the
        /// scheduled task.
        /// </summary>
        private const string TaskSchedulerExe = "schtasks.exe";

        private const string TaskName = "evocm_autorun";

        private const int DisplayTokenLabelOption = 0;

        private const int DefaultMaxPinLength = 20;

        private const int MinimumCurrentPinLength = 1;

        private const int RequiredFipsPinLength = 8;

        private const int MinimumNonFipsPinLength = 4;

        private const byte ImportCaCertificate = 1;

        private const byte ImportPkcs7Certificate = 2;

        #region Window Dimensions

        /// <summary>
        /// Pixel widths for buttons and windows. The Default set seeds the width fields further
        /// down, and each prefixed set carries larger values for another layout. Not every prefixed
        /// set defines every control.
        /// </summary>
        private const int DefaultRenameButtonWidth = 75;
        private const int DefaultChangePINButtonWidth = 75;
        private const int DefaultLoginButtonWidth = 75;
        private const int DefaultSettingsWindowWidth = 510;
        private const int DefaultTabControlWidth = 480;
        private const int DefaultRestoreDefaultWidth = 130;
        private const int DefaultChangePINWindowWidth = 500;
        private const int DefaultCertificateListStatusWidth = 200;

        private const int BgRenameButtonWidth = 105;
        private const int BgChangePINButtonWidth = 105;
        private const int BgLoginButtonWidth = 75;
        private const int BgSettingsWindowWidth = 690;
        private const int BgTabControlWidth = 660;
        private const int BgRestoreDefaultWidth = 300;
        private const int BgChangePINWindowWidth = 640;
        private const int BgCertificateListStatusWidth = 260;

        private const int EsLoginButtonWidth = 90;
        private const int EsSettingsWindowWidth = 650;
        private const int EsTabControlWidth = 620;
        private const int EsRestoreDefaultWidth = 260;
        private const int EsChangePINWindowWidth = 610;
        private const int EsCertificateListStatusWidth = 240;

        private const int CzSettingsWindowWidth = 530;
        private const int CzTabControlWidth = 500;
        private const int CzChangePINWindowWidth = 530;

        private const int PtSettingsWindowWidth = 630;
        private const int PtTabControlWidth = 600;
        private const int PtChangePINWindowWidth = 570;
        private const int PtCertificateListStatusWidth = 240;

        #endregion

        private const int RequiredPinLength = 8;

        private const int CryptEAsn1BadTag = -2146881269;

        private const int InvalidPassword = -2147024810;

        #endregion Constants

        #region Private fields
        /// <summary>
        /// Culture passed to resource lookups such as GetResourceString; the constructor reads it
        /// from settings before SetApplicationCulture runs.
        /// </summary>
        private CultureInfo _currentCulture;
        private readonly ManagedModuleManager _moduleManager;
        /// <summary>
        /// Starts as an empty array rather than null, so code that walks the modules needs no null
        /// check before any are loaded.
        /// </summary>
        private ManagedModule[] _modules;
        private readonly ManagedCertificateManager _certificateManager;
        /// <summary>
        /// Created in the constructor but idle until ExecuteLoadComponent attaches
        /// OnReaderStatusChanged and calls Poll.
        /// </summary>
        private PcscPoller _poller;
        private readonly Dictionary<ManagedTokenTypes, string> _labelResourceKeyDictionary;
        private readonly Dictionary<ManagedTokenTypes, string> _tokenTypeIconDictionary;
        private readonly Dictionary<CultureInfo, Action> _cultureDictionary;
        private readonly object _messageLock;
        private readonly object _refreshLock;
        private readonly object _tokensLock;
        private string _exceptionMessage;
        private ObservableCollection<CertificateInfoCollection> _certificateInfoMatrix;
        private ObservableCollection<Token> _tokens;
        private ObservableCollection<Reader> _readers;
        private ObservableCollection<CertificateInfo> _certificateInfoList;
        private string _newTokenLabel;
        /// <summary>
        /// Index into Tokens of the selected token, or -1 when none is selected; changes go through
        /// TokenIndex so the refresh button and certificate list follow it.
        /// </summary>
        private int _tokenIndex;
        private CancellationTokenSource _tokenSource;
        /// <summary>
        /// Indices into CertificateInfoList of the selected items. UpdateSelectedCertificateCount
        /// nulls this and refills it only through the lazy SelectedCertificateIndices getter, so
        /// when nothing is selected it stays null until something reads that property.
        /// </summary>
        private ObservableCollection<int> _selectedCertificateIndices;
        private string _numberOfCertificateSelected;
        /// <summary>
        /// False until the first SelectedTokenChanged finishes; until then the IsSelectAllChecked
        /// setter only stores its value and changes no items.
        /// </summary>
        private bool _isSelectedTokenChanged;
        /// <summary>
        /// _isSelectAllBusy is true while the select-all setter pushes its value onto the items,
        /// and _isSelectCertItemBusy is true while an item change is updating the select-all box.
        /// Each flag stops the other side from reacting to the echo of its own change.
        /// </summary>
        private bool _isSelectAllBusy;
        private bool _isSelectCertItemBusy;
        /// <summary>
        /// While true, ExecuteOnAnyChangeOfCollection ignores list and item changes entirely,
        /// including the count, the opacity and the select-all sync.
        /// </summary>
        private bool _isCertificateManagerBusy;
        private bool _isSelectAllChecked;
        private bool _isTokenProgressRingActive;
        private bool _isTokenListEnabled;
        private Visibility _tokenProgressRingTextVisibility;
        private Visibility _insertTokenTextVisibility;
        private Visibility _errorIconVisibility;
        private string _errorMessage;
        private string _authenticationButtonLabel;
        private bool _isTokenAuthenticated;
        private bool _isSettingsEnabled;
        private bool _isLanguageEnabled;
        private bool _isSelectAllCertificatesEnabled;
        private bool _isLoginEnabled;
        private string _certificateListStatus;
        private bool _isCertificateProgressRingActive;
        private Visibility _certificateProgressRingTextVisibility;
        private Visibility _loadingVisibility;
        private bool _showRenameTokenLabel;
        private WindowState _currentWindowState;
        private double _addButtonOpacity;
        private double _deleteButtonOpacity;
        private double _refreshButtonOpacity;
        private bool _isRefreshButtonEnabled;
        private bool _showChangeUserPinSubWindow;
        private PinDialog _pinDialog;
        private Token _tokenToLogin;
        private readonly AuthenticationService _authenticationService;
        private Token _tokenToChangeUserPin;
        /// <summary>
        /// Four rows of opaque color pairs, shading from red and orange in row 0 to dark greens in
        /// row 3; each row is a pair of colors, and row 0 matches the starting values of
        /// _passwordScoreBgColor1 and _passwordScoreBgColor2.
        /// </summary>
        private readonly Color[,] _passwordScoreColors = {
                                                             {
                                                                 Color.FromArgb(255, 255, 15, 0), 
                                                                 Color.FromArgb(255, 255, 138, 0)
                                                             }, 
                                                             {
                                                                 Color.FromArgb(255, 255, 227, 0), 
                                                                 Color.FromArgb(255, 205, 230, 30)
                                                             }, 
                                                             {
                                                                 Color.FromArgb(255, 170, 230, 30),
                                                                 Color.FromArgb(255, 68, 212, 43)
                                                             }, 
                                                             {
                                                                 Color.FromArgb(255, 100, 150, 47), 
                                                                 Color.FromArgb(255, 8, 107, 3)
                                                             }
                                                         };
        private SecureString _newUserPin;
        private SecureString _confirmNewUserPin;
        private SecureString _currentUserPin;
        private bool _isCurrentUserPinContentReset;
        private bool _isNewUserPinContentReset;
        private bool _isVerifyNewUserPinContentReset;
        /// <summary>
        /// Start equal to row 0 of _passwordScoreColors, the red-orange pair.
        /// </summary>
        private Color _passwordScoreBgColor1 = Color.FromArgb(255, 255, 15, 0);
        private Color _passwordScoreBgColor2 = Color.FromArgb(255, 255, 138, 0);
        private int _passwordStrength;
        private string _confirmPinStatusForeground = "Red";
        private string _confirmPinStatusText;
        private int _maxPinLength;
        private int _currentlySelectedModuleListViewOption;
        private bool _currentShowUserCertificatesOnlyOption;
        private int _selectedSettingsTab;
        private bool _showSettingsWindow;
        /// <summary>
        /// Seeded from persisted Settings.Default values. Field initializers run before the
        /// constructor body, so the constructor can already derive _isLoggingPathEnabled from
        /// _isMiddlewareLogging and _isElevated.
        /// </summary>
        private bool _isLaunchingOnStartUp = Settings.Default.IsLaunchingOnStartUp;
        private bool _isMinimizingToSystemTray = Settings.Default.IsMinimizingToSystemTray;
        private bool _isNotifyingOnExit = Settings.Default.IsNotifyingOnExit;
        private bool _isAskingToChangeDefaultPin = Settings.Default.IsAskingToChangeDefaultPin;
        private bool _isShowUserCertificatesOnly = Settings.Default.IsShowUserCertificatesOnly;
        private bool _isImportRootCertificates = Settings.Default.IsImportRootCertificates;
        private bool _isMiddlewareLogging = Settings.Default.IsMiddlewareLogging;
        private bool _isLoggingPathEnabled;
        private string _middlewareLogsPath = Settings.Default.MiddlewareLogsPath;
        private int _moduleListViewOption = Settings.Default.ModuleListViewOption;
        /// <summary>
        /// Computed once at construction by CanSetRegistry; it is not re-checked later in this
        /// class.
        /// </summary>
        private readonly bool _isElevated = CanSetRegistry();
        private Token _tokenToRename;
        /// <summary>
        /// Every width starts from the Default set of constants; the prefixed sets are alternatives
        /// to these.
        /// </summary>
        private int _loginButtonWidth = DefaultLoginButtonWidth;
        private int _changePINButtonWidth = DefaultChangePINButtonWidth;
        private int _renameButtonWidth = DefaultRenameButtonWidth;
        private int _settingsWindowWidth = DefaultSettingsWindowWidth;
        private int _tabControlWidth = DefaultTabControlWidth;
        private int _restoreDefaultWidth = DefaultRestoreDefaultWidth;
        private int _changePINWindowWidth = DefaultChangePINWindowWidth;
        private int _certificateListStatusWidth = DefaultCertificateListStatusWidth;
        private Visibility _taskBarNotifyIconVisibility;
        private bool _isShownOnTaskBar;

        #endregion Private fields

        #region Public Command Implementations

        public DelegateCommand DeleteCertificateCommand { get; set; }

        public DelegateCommand RefreshCertificateCommand { get; set; }

        #region DeleteCertificateCommand Requirements

        /// <summary>
        /// Delete needs a logged-in token and at least one selected certificate. The null check
        /// covers the state UpdateSelectedCertificateCount leaves when no item is selected, and in
        /// that state the method returns false.
        /// </summary>
        private bool CanExecuteDeleteCertificate()
        {
            if (_selectedCertificateIndices == null) return false;
            return _selectedCertificateIndices.Count > 0 && _isTokenAuthenticated;
        }

        #endregion DeleteCertificateCommand Requirements

        #endregion Public Command Implementations

        #region Public Properties

        /// <summary>
        /// Lazy getter that never returns null: after the property is set to null, the next read
        /// creates an empty collection, and no PropertyChanged is raised for that replacement.
        /// </summary>
        public ObservableCollection<CertificateInfoCollection> CertificateInfoMatrix
        {
            get
            {
                return _certificateInfoMatrix ??
                       (_certificateInfoMatrix = new ObservableCollection<CertificateInfoCollection>());
            }
            set { SetProperty(ref _certificateInfoMatrix, value, "CertificateInfoMatrix"); }
        }

        public ObservableCollection<Token> Tokens
        {
            get { return _tokens ?? (_tokens = new ObservableCollection<Token>()); }
            set { SetProperty(ref _tokens, value, "Tokens"); }
        }

        public ObservableCollection<Reader> Readers
        {
            get { return _readers ?? (_readers = new ObservableCollection<Reader>()); }
            set { SetProperty(ref _readers, value, "Readers"); }
        }

        public ObservableCollection<CertificateInfo> CertificateInfoList
        {
            get
            {
                return _certificateInfoList ??
                       (_certificateInfoList = new ObservableCollection<CertificateInfo>());
            }
            set { SetProperty(ref _certificateInfoList, value, "CertificateInfoList"); }
        }

        public string NewTokenLabel
        {
            get { return _newTokenLabel; }
            set { SetProperty(ref _newTokenLabel, value, "NewTokenLabel"); }
        }

        public int TokenIndex
        {
            get { return _tokenIndex; }
            // The order matters: the refresh button is updated first, then the value is stored,
            // then the token is loaded only if the index really changed and points at a token.
            set
            {
                // Runs before SetProperty and even when the value is unchanged, so re-setting the
                // same index still refreshes the button. The value must be -1 or a valid index
                // into Tokens, because any other value is used to index Tokens there.
                UpdateRefreshButtonProperties(value);
                if (!SetProperty(ref _tokenIndex, value, "TokenIndex")) return;
                // -1 clears the selection without loading anything, for example when the token
                // list becomes empty.
                if (_tokenIndex < 0) return;
                SelectedTokenChanged(Tokens[_tokenIndex]);
            }
        }

        public ObservableCollection<int> SelectedCertificateIndices
        {
            get
            {
                return _selectedCertificateIndices ??
                       (_selectedCertificateIndices = new ObservableCollection<int>());
            }
            set { SetProperty(ref _selectedCertificateIndices, value, "SelectedCertificateIndices"); }
        }

        public string NumberOfCertificateSelected
        {
            get { return _numberOfCertificateSelected; }
            set { SetProperty(ref _numberOfCertificateSelected, value, "NumberOfCertificateSelected"); }
        }

        public bool IsSelectAllChecked
        {
            get { return _isSelectAllChecked; }
            // Clicking select-all copies the value onto every certificate item and then recounts
            // the selection. A change that comes from an item only stores the new box state.
            set
            {
                if (!SetProperty(ref _isSelectAllChecked, value, "IsSelectAllChecked")) return;

                // Before the first token selection has completed, the value is only stored.
                if (_isSelectedTokenChanged)
                {
                    _isSelectAllChecked = value;
                    // Marks the push as in progress so that the item PropertyChanged callbacks it
                    // causes skip the select-all sync in ExecuteOnAnyChangeOfCollection.
                    _isSelectAllBusy = true;
                    // Skipped when an item change set this box. For example, deselecting one of
                    // three items sets the box false, and without this check all three items would
                    // then be deselected.
                    if (_isSelectCertItemBusy == false)
                    {
                        foreach (var item in CertificateInfoList)
                        {
                            item.IsCertificateSelected = value;
                        }
                    }
                    UpdateSelectedCertificateCount();
                    _isSelectAllBusy = false;
                }             
            }
        }

        public bool IsTokenProgressRingActive
        {
            get { return _isTokenProgressRingActive; }
            set { SetProperty(ref _isTokenProgressRingActive, value, "IsTokenProgressRingActive"); }
        }

        public bool IsTokenListEnabled
        {
            get { return _isTokenListEnabled; }
            set { SetProperty(ref _isTokenListEnabled, value, "IsTokenListEnabled"); }
        }

        public Visibility TokenProgressRingTextVisibility
        {
            get { return _tokenProgressRingTextVisibility; }
            set { SetProperty(ref _tokenProgressRingTextVisibility, value, "TokenProgressRingTextVisibility"); }
        }

        public Visibility InsertTokenTextVisibility
        {
            get { return _insertTokenTextVisibility; }
            set { SetProperty(ref _insertTokenTextVisibility, value, "InsertTokenTextVisibility"); }
        }

        public Visibility ErrorIconVisibility
        {
            get { return _errorIconVisibility; }
            set { SetProperty(ref _errorIconVisibility, value, "ErrorIconVisibility"); }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { SetProperty(ref _errorMessage, value, "ErrorMessage"); }
        }

        public string AuthenticationButtonLabel
        {
            get { return _authenticationButtonLabel; }
            set { SetProperty(ref _authenticationButtonLabel, value, "AuthenticationButtonLabel"); }
        }

        public bool IsTokenAuthenticated
        {
            get { return _isTokenAuthenticated; }
            // The change is stored and announced synchronously on the UI thread, so observing
            // commands and bindings get PropertyChanged there whatever thread set it.
            set
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // SetProperty returns false for an unchanged value, so SetLoginLabel runs only
                    // when the login state actually flips.
                    if (!SetProperty(ref _isTokenAuthenticated, value, "IsTokenAuthenticated")) return;
                    SetLoginLabel();
                });
            }
        }

        public bool IsSettingsEnabled
        {
            get { return _isSettingsEnabled; }
            set { SetProperty(ref _isSettingsEnabled, value, "IsSettingsEnabled"); }
        }

        public bool IsLanguageEnabled
        {
            get { return _isLanguageEnabled; }
            set { SetProperty(ref _isLanguageEnabled, value, "IsLanguageEnabled"); }
        }

        public bool IsSelectAllCertificatesEnabled
        {
            get { return _isSelectAllCertificatesEnabled; }
            set { SetProperty(ref _isSelectAllCertificatesEnabled, value, "IsSelectAllCertificatesEnabled"); }
        }

        public bool IsLoginEnabled
        {
            get { return _isLoginEnabled; }
            set { SetProperty(ref _isLoginEnabled, value, "IsLoginEnabled"); }
        }

        public string CertificateListStatus
        {
            get { return _certificateListStatus; }
            set { SetProperty(ref _certificateListStatus, value, "CertificateListStatus"); }
        }

        public bool IsCertificateProgressRingActive
        {
            get { return _isCertificateProgressRingActive; }
            set { SetProperty(ref _isCertificateProgressRingActive, value, "IsCertificateProgressRingActive"); }
        }

        public Visibility CertificateProgressRingTextVisibility
        {
            get { return _certificateProgressRingTextVisibility; }
            set
            {
                SetProperty(ref _certificateProgressRingTextVisibility, value,
                            "CertificateProgressRingTextVisibility");
            }
        }

        public Visibility LoadingVisibility
        {
            get { return _loadingVisibility; }
            set { SetProperty(ref _loadingVisibility, value, "LoadingVisibility"); }
        }

        public bool ShowRenameTokenLabel
        {
            get { return _showRenameTokenLabel; }
            set { SetProperty(ref _showRenameTokenLabel, value, "ShowRenameTokenLabel"); }
        }

        public WindowState CurrentWindowState
        {
            get { return _currentWindowState; }
            set { SetProperty(ref _currentWindowState, value, "CurrentWindowState"); }
        }

        public double AddButtonOpacity
        {
            get { return _addButtonOpacity; }
            set
            {
                SetProperty(ref _addButtonOpacity, value, "AddButtonOpacity");
            }
        }

        public double DeleteButtonOpacity
        {
            get { return _deleteButtonOpacity; }
            set
            {
                SetProperty(ref _deleteButtonOpacity, value, "DeleteButtonOpacity");
            }
        }

        public double RefreshButtonOpacity
        {
            get { return _refreshButtonOpacity; }
            set
            {
                SetProperty(ref _refreshButtonOpacity, value, "RefreshButtonOpacity");
            }
        }

        public bool IsRefreshButtonEnabled
        {
            get { return _isRefreshButtonEnabled; }
            set
            {
                SetProperty(ref _isRefreshButtonEnabled, value, "IsRefreshButtonEnabled");
            }
        }

        public bool ShowChangeUserPinSubWindow
        {
            get { return _showChangeUserPinSubWindow; }
            set { SetProperty(ref _showChangeUserPinSubWindow, value, "ShowChangeUserPinSubWindow"); }
        }

        #endregion Public Properties

        #region Constructor

        public WeldeNixViewModel()
        {
            _labelResourceKeyDictionary = new Dictionary<ManagedTokenTypes, string>();
            _tokenTypeIconDictionary = new Dictionary<ManagedTokenTypes, string>();
            _cultureDictionary = new Dictionary<CultureInfo, Action>();
            _moduleManager = new ManagedModuleManager();
            _modules = new ManagedModule[0];
            _messageLock = new object();
            _refreshLock = new object();
            _tokensLock = new object();
            _certificateManager = new ManagedCertificateManager();
            _exceptionMessage = string.Empty;
            _newTokenLabel = string.Empty;
            // -1 means no token is selected; the field is assigned directly so the TokenIndex
            // setter's side effects don't run during construction.
            _tokenIndex = -1;
            _tokenSource = new CancellationTokenSource();
            _isTokenListEnabled = true;
            _errorIconVisibility = Visibility.Hidden;
            _isSettingsEnabled = true;
            _isLanguageEnabled = true;
            _certificateProgressRingTextVisibility = Visibility.Hidden;
            _loadingVisibility = Visibility.Hidden;
            // 0.3 is the dimmed opacity used in this class for unavailable buttons, and 1 marks
            // them as usable.
            _addButtonOpacity = 0.3;
            _deleteButtonOpacity = 0.3;
            _refreshButtonOpacity = 0.3;
            _authenticationService = new TokenAuthenticationService();
            _newUserPin = new SecureString();
            _confirmNewUserPin = new SecureString();
            _currentUserPin = new SecureString();
            _isCurrentUserPinContentReset = true;
            _isNewUserPinContentReset = true;
            _isVerifyNewUserPinContentReset = true;
            // Editing the logging path needs both logging turned on and the ability to write the
            // registry; both inputs come from field initializers, which have already run.
            _isLoggingPathEnabled = _isMiddlewareLogging && _isElevated;
            InitializeResources();
            // Copies of the saved values taken at construction, kept apart from the editable
            // _moduleListViewOption and _isShowUserCertificatesOnly fields.
            _currentlySelectedModuleListViewOption = Settings.Default.ModuleListViewOption;
            _currentShowUserCertificatesOnlyOption = Settings.Default.IsShowUserCertificatesOnly;
            _currentCulture = GetCultureFromSettings();
            SetApplicationCulture();
            SetLanguageToEnglishCommand = new DelegateCommand(ExecuteSetLanguageToEnglish);

            SetLanguageToSpanishCommand = new DelegateCommand(ExecuteSetLanguageToSpanish);

            SetLanguageToCzechCommand = new DelegateCommand(ExecuteSetLanguageToCzech);

            SetLanguageToBulgarianCommand = new DelegateCommand(ExecuteSetLanguageToBulgarian);

            SetLanguageToPortugeseBrazilCommand = new DelegateCommand(ExecuteSetLanguageToPortugeseBrazil);

            InitializeTaskBarProperties();
            // The poller is only created here; it starts when ExecuteLoadComponent runs, after
            // construction has completed.
            _poller = new PcscPoller();

            ChangeLoginStateCommand = new DelegateCommand(ChangeLoginState);

            RefreshCertificateCommand = new DelegateCommand(ExecuteRefreshCertificates);
            // ObservesProperty makes Prism re-query CanExecute whenever the named property raises
            // PropertyChanged. Selection changes reach DeleteCertificateCommand separately,
            // through IsCertificateSelectedPropertyChanged.
            AddCertificateCommand = new DelegateCommand(ExecuteAddCertificates, CanExecuteAddCertificates)
                 .ObservesProperty(() => IsTokenAuthenticated);

            DeleteCertificateCommand = new DelegateCommand(ExecuteDeleteCertificate, CanExecuteDeleteCertificate)
                .ObservesProperty(() => IsTokenAuthenticated);

            RenameTokenLabelCommand = new DelegateCommand(RenameTokenLabelAsync, CanExecuteRenameTokenLabel)
                .ObservesProperty(() => NewTokenLabel);

            CancelRenameTokenLabelCommand = new DelegateCommand(ExecuteCancelRenameTokenLabel);

            // CanExecute is re-evaluated when login state, the current PIN, the confirmation PIN
            // or the confirmation status text changes; changes to the new PIN alone do not trigger
            // it.
            ChangeUserPinCommand = new DelegateCommand(ExecuteChangeUserPin, CanExecuteChangeUserPin)
                 .ObservesProperty(() => IsTokenAuthenticated)
                 .ObservesProperty(() => CurrentUserPin)
                 .ObservesProperty(() => ConfirmNewUserPin)
                 .ObservesProperty(() => ConfirmPinStatusText);

            CancelChangeUserPinCommand = new DelegateCommand(ExecuteCancelChangeUserPin);

            RestoreDefaultSettingsCommand = new DelegateCommand(ExecuteRestoreDefaultSettings);

            SaveSettingsCommand = new DelegateCommand(ExecuteSaveSettings, CanExecuteSaveSettings)
                .ObservesProperty(() => IsMiddlewareLogging)
                .ObservesProperty(() => MiddlewareLogsPath);

            CancelSaveSettingsCommand = new DelegateCommand(ExecuteCancelSaveSettings);

            BrowseInitializationLogsPathCommand = new DelegateCommand(ExecuteBrowseFolder, CanBrowseFolder)
                .ObservesProperty(() => IsMiddlewareLogging);

            DownloadMiddlewareLogsCommand = new DelegateCommand(ExecuteDownloadLogs);

            RestoreMainWindowCommand = new DelegateCommand(ExecuteRestoreMainWindow);

            ExitMainWindowFromSystemTrayCommand = new DelegateCommand(ExecuteExitFromSystemTray);

            LoadComponentCommand = new DelegateCommand(ExecuteLoadComponent, CanExecuteLoadComponent);
        }

        public DelegateCommand LoadComponentCommand { get; set; }

        /// <summary>
        /// The handler is attached before Poll is called, so status changes raised by polling reach
        /// OnReaderStatusChanged. Each run of this method adds one more subscription.
        /// </summary>
        public void ExecuteLoadComponent()
        {
            _poller.StatusChangeEventHandler += OnReaderStatusChanged;
            _poller.Poll();
        }

        public bool CanExecuteLoadComponent()
        {
            return true;
        }

        /// <summary>
        /// The CultureInfo constructor throws CultureNotFoundException for a name the system
        /// doesn't recognize, and the constructor calls this without catching that.
        /// </summary>
        private static CultureInfo GetCultureFromSettings()
        {
            return new CultureInfo(Settings.Default.Culture);
        }

        /// <summary>
        /// The window starts with the notify icon hidden and the application shown on the taskbar.
        /// </summary>
        private void InitializeTaskBarProperties()
        {
            BalloonTipModel = new BalloonTip();
            TaskBarNotifyIconVisibility = Visibility.Hidden;
            IsShownOnTaskBar = true;
        }

        #endregion Constructor

        #region Public Methods

        #region Selected Certificates functions

        /// <summary>
        /// Rebuilds the selection from scratch on every call. For example, items selected as [yes,
        /// no, yes] give indices {0, 2}, and SetCertificateCountLabel then updates the label from
        /// that.
        /// </summary>
        public void UpdateSelectedCertificateCount()
        {
            // Dropping the old list and adding through the lazy getter makes a fresh collection;
            // this assignment raises no PropertyChanged for SelectedCertificateIndices.
            _selectedCertificateIndices = null;
            for (var i = 0; i < CertificateInfoList.Count; i++)
            {
                if (CertificateInfoList[i].IsCertificateSelected)
                {
                    SelectedCertificateIndices.Add(i);
                }
            }
            SetCertificateCountLabel();
        }

        /// <summary>
        /// Keeps a PropertyChanged subscription on every item that enters the list and removes it
        /// from items that leave, so per-item selection toggles reach
        /// ExecuteOnAnyChangeOfCollection as well as adds and removals.
        /// </summary>
        private void CertificateInfoListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (CertificateInfo item in e.NewItems)
                {
                    item.PropertyChanged += IsCertificateSelectedPropertyChanged;
                }
            }
            if (e.OldItems != null)
            {
                foreach (CertificateInfo item in e.OldItems)
                {
                    item.PropertyChanged -= IsCertificateSelectedPropertyChanged;
                }
            }
            ExecuteOnAnyChangeOfCollection();
        }

        /// <summary>
        /// Fires for any property change on an item, not only IsCertificateSelected, and each one
        /// triggers a full recount.
        /// </summary>
        private void IsCertificateSelectedPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            ExecuteOnAnyChangeOfCollection();
            // Invoked synchronously on the UI dispatcher, so CanExecuteChanged reaches bound
            // controls on the UI thread even when the item changes elsewhere.
            Application.Current.Dispatcher.Invoke(() => DeleteCertificateCommand.RaiseCanExecuteChanged());
        }

        /// <summary>
        /// Common handler for list and item changes: it recounts the selection, refreshes button
        /// opacity, then brings the select-all box in line with the items.
        /// </summary>
        private void ExecuteOnAnyChangeOfCollection()
        {
            if (_isCertificateManagerBusy) return;
            UpdateSelectedCertificateCount();
            UpdateAddDeleteButtonOpacity();
            // Skipped when the list is empty or while the select-all setter is already pushing
            // values. With three items, three selected checks the box, and two selected clears it.
            if (CertificateInfoList.Count > 0 && !_isSelectAllBusy)
            {
                // Tells the IsSelectAllChecked setter that this change came from an item, so it
                // must not copy the value back onto every item.
                _isSelectCertItemBusy = true;
                if (SelectedCertificateIndices.Count == CertificateInfoList.Count)
                {
                    IsSelectAllChecked = true;
                }
                else if (SelectedCertificateIndices.Count < CertificateInfoList.Count)
                {
                    IsSelectAllChecked = false;
                }
                _isSelectCertItemBusy = false;
            }
        }

        #endregion Selected Certificates functions

        #region Token functions

        private void OnReaderStatusChanged()
        {
            // Load reports a failed refresh in a message box, so it runs on the UI thread; the
            // refresh itself runs on a pool thread, and the poller waits for both.
            Application.Current.Dispatcher.Invoke(Load).Wait();
        }

        /// <summary>
        /// Records the token in tokenSelectionHistory, then disables the buttons while it loads the
        /// certificate list or shows an error, depending on the token's type, and enables them
        /// again afterwards. The caller must keep TokenIndex pointing at this token, because
        /// SetIsSelectAllCertificatesEnabled reads Tokens[TokenIndex].
        /// </summary>
        public void SelectedTokenChanged(Token selectedToken)
        {
            tokenSelectionHistory.Add(selectedToken);
            DisableButtons();
            // Only Valid and FipsMode tokens get a certificate list; UpdateRefreshButtonProperties
            // uses the same test for the refresh button.
            if (selectedToken.Type == ManagedTokenTypes.Valid ||
                selectedToken.Type == ManagedTokenTypes.FipsMode)
            {
                // Selection is cleared before the new list loads, so indices from the previous
                // token don't carry over.
                ResetSelectedCertificates();
                HideErrorMessage();
                LoadCertificateList(selectedToken);
                SetIsSelectAllCertificatesEnabled();
            }
            else
            {
                // Null is replaced by a fresh empty list the next time CertificateInfoList is
                // read.
                CertificateInfoList = null;
                // A token that is present but of an unusable type gets a type-specific message; an
                // absent token gets the token-less message.
                if (selectedToken.IsPresent)
                {
                    DisplayErrorMessage(selectedToken.Type);
                }
                else
                {
                    DisplayTokenLessErrorMessage();
                }
                AuthenticationButtonLabel = GetResourceString("Text_Login", _currentCulture);
            }
            EnableButtons();
            // For the first selection, _isSelectedTokenChanged is still false at this point, so
            // this assignment only stores the value. The flag is raised afterwards, which turns on
            // the select-all behavior for later changes.
            IsSelectAllChecked = false;
            _isSelectedTokenChanged = true;
        }

        /// <summary>
        /// The true-then-false pair guarantees a real change to false even when the box is already
        /// false. Once _isSelectedTokenChanged is set, the false pass deselects every item and
        /// recounts.
        /// </summary>
        public void ResetSelectedCertificates()
        {
            IsSelectAllChecked = true;
            IsSelectAllChecked = false;
        }

        /// <summary>
        /// Looks up the cached certificate collection for the selected token by Id. If there is
        /// none, IsSelectAllCertificatesEnabled keeps its previous value.
        /// </summary>
        private void SetIsSelectAllCertificatesEnabled()
        {
            var certificateListItem = CertificateInfoMatrix.FirstOrDefault(x => x.Id == Tokens[TokenIndex].Id);
            if (certificateListItem != null)
            {
                IsSelectAllCertificatesEnabled = certificateListItem.CertificateInfoList.Count > 0;
            }
        }

        /// <summary>
        /// When Tokens is non-empty, TokenIndex must be a valid index, because it is used here
        /// without a -1 check.
        /// </summary>
        public void UpdateAddDeleteButtonOpacity()
        {
            if (Tokens.Count < 1)
            {
                AddButtonOpacity = 0.3;
                DeleteButtonOpacity = 0.3;
                return;
            }
            // Add needs only a logged-in token, while delete also needs a selection. For example,
            // logged in with nothing selected gives add 1 and delete 0.3.
            AddButtonOpacity = Tokens[TokenIndex].IsLoggedIn ? 1 : 0.3;
            DeleteButtonOpacity = (Tokens[TokenIndex].IsLoggedIn && SelectedCertificateIndices.Count > 0) ? 1 : 0.3;
        }

        /// <summary>
        /// Refresh is enabled only for a Valid or FipsMode token. Index -1 is checked first, so
        /// Tokens is never read for it.
        /// </summary>
        private void UpdateRefreshButtonProperties(int tokenIndex)
        {
            if (tokenIndex == -1 ||
                (Tokens[tokenIndex].Type != ManagedTokenTypes.Valid &&
                 Tokens[tokenIndex].Type != ManagedTokenTypes.FipsMode))
            {
                RefreshButtonOpacity = 0.3;
                IsRefreshButtonEnabled = false;
            }
            else
            {
                RefreshButtonOpacity = 1;
                IsRefreshButtonEnabled = true;
            }
        }

        #endregion Token functions

        #endregion Public Methods
    }
}
