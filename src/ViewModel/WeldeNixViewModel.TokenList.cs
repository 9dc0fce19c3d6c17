using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using DomainLogicWrapper;
using WeldeNix.Localization;
using MahApps.Metro.Controls;
using WeldeNix.Common.Authentication;

namespace WeldeNix.ViewModel
{
    /// <summary>
    /// This class contains the accessors of certain properties of the ERM.
    /// </summary>
    public partial class WeldeNixViewModel
    {
        /// <summary>
        /// Displays the respective error message given the state of the token.
        /// </summary>
        public void DisplayErrorMessage(ManagedTokenTypes tokenType)
        {
            switch (tokenType)
            {
                case ManagedTokenTypes.Invalid:
                    ErrorIconVisibility = Visibility.Visible;
                    ErrorMessage = GetResourceString("Text_Error_TokenType_Invalid");
                    break;

                case ManagedTokenTypes.Blank:
                    ErrorIconVisibility = Visibility.Visible;
                    ErrorMessage = GetResourceString("Text_Error_TokenType_Blank");
                    break;

                case ManagedTokenTypes.Unsupported:
                    ErrorIconVisibility = Visibility.Visible;
                    ErrorMessage = GetResourceString("Text_Error_TokenType_Unsupported");
                    break;

                case ManagedTokenTypes.Unknown:
                case ManagedTokenTypes.Undefined:
                    ErrorIconVisibility = Visibility.Visible;
                    ErrorMessage = GetResourceString("Text_Error_TokenType_Unknown");
                    break;

                case ManagedTokenTypes.Valid:
                case ManagedTokenTypes.FipsMode:
                    HideErrorMessage();
                    break;
            }
        }

        /// <summary>
        /// Displays error message if there is no smart card present.
        /// </summary>
        private void DisplayTokenLessErrorMessage()
        {
            ErrorIconVisibility = Visibility.Visible;
            ErrorMessage = GetResourceString("Text_Error_No_Smart_Card");
        }

        /// <summary>
        /// Verifies if the token has the necessary information
        /// </summary>
        /// <param name="tokenInfo">Device information from the module that will be verified.</param>
        /// <returns>True if valid. False if not.</returns>
        private bool VerifyTokenInfo(ManagedTokenInfo tokenInfo)
        {
            // Tokens that are not Valid or FipsMode pass without checks. Only usable tokens must
            // carry a label, reader name and serial number.
            if ((ManagedTokenTypes.FipsMode != tokenInfo.Type) && (tokenInfo.Type != ManagedTokenTypes.Valid))
            {
                return true;
            }

            if (string.IsNullOrEmpty(tokenInfo.Label) || string.IsNullOrEmpty(tokenInfo.ReaderName) || string.IsNullOrEmpty(tokenInfo.SerialNumber))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates a list of ManagedTokenInfo objects from the modules.
        /// </summary>
        /// <returns>ManagedTokenInfo array.</returns>
        private ManagedTokenInfo[] CreateTokenInfoFromModules()
        {
            // The result keeps module order. CreateTokensFromInfoList then reads _modules by the
            // same index.
            var infoList = new ManagedTokenInfo[_modules.Length];

            for (var i = 0; i < _modules.Length; i++)
            {
                infoList[i] = _modules[i].getInformation();
                if (VerifyTokenInfo(infoList[i]) == false)
                {
                    throw new Exception("Incomplete information");
                }
            }

            return infoList;
        }


        /// <summary>
        /// Converts the ManagedTokenInfo list to Tokens.
        /// </summary>
        /// <param name="infoList">Information</param>
        /// <returns>A list of tokens.</returns>
        private ObservableCollection<Token> CreateTokensFromInfoList(ManagedTokenInfo[] infoList)
        {
            var tokens = new ObservableCollection<Token>();
            for (var i = 0; i < infoList.Length; i++)
            {
                var token = CreateTokenFromInfo(infoList[i]);
                // This reads the module at the same index as the info. It requires infoList to
                // have been built from the current _modules.
                token.IsPresent = _modules[i].hasToken();
                // A present card gets its type icon, and an empty reader gets the warning icon.
                token.TypeIcon = token.IsPresent ? GetTokenIcon(infoList[i].Type) : GetTokenLessIcon();
                UpdateTokenDisplayName(token);
                tokens.Add(token);
            }

            return tokens;
        }

        /// <summary>
        /// Creates a token from information given.
        /// </summary>
        /// <param name="info">Information</param>
        /// <returns>A token.</returns>
        private Token CreateTokenFromInfo(ManagedTokenInfo info)
        {
            return new Token
                   {
                       DisplayName = string.Empty,
                       ReaderName = info.ReaderName,
                       Label = info.Label,
                       Type = info.Type,
                       TypeIcon = null,
                       Id = info.SerialNumber,
                       IsPinChangeNeeded = info.IsPinChangeNeeded,
                       IsPresent = false
                   };
        }

        /// <summary>
        /// Gets the FIPS Mode string.
        /// </summary>
        /// <param name="token">Token in FIPS Mode.</param>
        /// <returns>A string of "[FIPS Mode]" to be appended to the DisplayName of the token.</returns>
        private string GetFipsModeDisplayName(Token token)
        {
            return (ManagedTokenTypes.FipsMode == token.Type) ? " [" + GetResourceString("Text_FIPS_Mode") + "]" : "";
        }

        /// <summary>
        /// Attaches a display name for a given token.
        /// </summary>
        /// <param name="token">A token information.</param>
        private void UpdateTokenDisplayName(Token token)
        {
            var name = GetTokenName(token);
            var full = token.ReaderName + Environment.NewLine + "   " + name;
            // ModuleListViewOption 0 shows only the token name. Any other value prefixes the
            // reader name on its own line. For example, "Reader A\n   MyCard [FIPS Mode]".
            token.DisplayName = (DisplayTokenLabelOption == ModuleListViewOption ? name : full) + GetFipsModeDisplayName(token);
            // Label is overwritten with the display name. For unusable tokens that is a localized
            // type text or a "no card" text, not the card's own label.
            token.Label = name;
        }

        /// <summary>
        /// Retrieve the token name.
        /// </summary>
        /// <param name="token">Token information.</param>
        /// <returns>The token name</returns>
        private string GetTokenName(Token token)
        {
            string name;
            if ((token.Type == ManagedTokenTypes.Valid) || (token.Type == ManagedTokenTypes.FipsMode))
            {
                name = token.Label;
            }
            else
            {
                name = (token.IsPresent) ? GetTokenLabel(token.Type) : GetResourceString("Text_No_Smart_Card_Present");
            }

            return name;
        }

        private void InitializeResources()
        {
            InitializeLabelResourceKeyDictionary();
            InitializeTokenTypeIconDictionary();
            InitializeCultureDictionary();
        }

        private void InitializeLabelResourceKeyDictionary()
        {
            _labelResourceKeyDictionary.Add(ManagedTokenTypes.Invalid, "Text_TokenType_Invalid");
            _labelResourceKeyDictionary.Add(ManagedTokenTypes.Blank, "Text_TokenType_Blank");
            _labelResourceKeyDictionary.Add(ManagedTokenTypes.Unsupported, "Text_TokenType_Unsupported");
            _labelResourceKeyDictionary.Add(ManagedTokenTypes.Unknown, "Text_TokenType_Unknown");
            _labelResourceKeyDictionary.Add(ManagedTokenTypes.Unrecognized, "Text_TokenType_Unrecognized");
        }

        private void InitializeTokenTypeIconDictionary()
        {
            _tokenTypeIconDictionary.Add(ManagedTokenTypes.Invalid, "error.png");
            _tokenTypeIconDictionary.Add(ManagedTokenTypes.Valid, "valid.png");
            _tokenTypeIconDictionary.Add(ManagedTokenTypes.FipsMode, "valid.png");
            _tokenTypeIconDictionary.Add(ManagedTokenTypes.Blank, "blank.png");
            _tokenTypeIconDictionary.Add(ManagedTokenTypes.Unsupported, "error.png");
            _tokenTypeIconDictionary.Add(ManagedTokenTypes.Unknown, "blank.png");
            _tokenTypeIconDictionary.Add(ManagedTokenTypes.Unrecognized, "blank.png");
        }

        public void InitializeCultureDictionary()
        {
            _cultureDictionary.Add(CultureEnglish, SetUiToDefault);
            _cultureDictionary.Add(CultureBulgarian, SetUiToBulgarian);
            _cultureDictionary.Add(CulturePortugeseBrazil, SetUiToPortuguese);
            _cultureDictionary.Add(CultureSpanish, SetUiToSpanish);
            _cultureDictionary.Add(CultureCzech, SetUiToCzech);
        }

        /// <summary>
        /// Gets the description of the type of the token.
        /// </summary>
        /// <param name="type">Type of the token.</param>
        /// <returns>A string that represents the type of the token.</returns>
        private string GetTokenLabel(ManagedTokenTypes type)
        {
            // Undefined shares the Unknown key. Valid and FipsMode have no key here, and
            // GetTokenName never passes them.
            return GetResourceString(_labelResourceKeyDictionary[(ManagedTokenTypes.Undefined == type) ? ManagedTokenTypes.Unknown : type]);
        }

        /// <summary>
        /// Returns the appropriate token icon
        /// </summary>
        /// <param name="type">Type of token</param>
        /// <returns>Icon of the token.</returns>
        private ImageSource GetTokenIcon(ManagedTokenTypes type)
        {
            // Undefined falls back to the Unknown icon. Every other type needs an entry in the
            // dictionary, or the lookup throws.
            var image = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/WeldeNix;component/Resources/" + _tokenTypeIconDictionary[(ManagedTokenTypes.Undefined == type) ? ManagedTokenTypes.Unknown : type]));
            // Freezing makes the image usable from threads other than the one that created it.
            // Refresh builds tokens inside Dispatcher.Invoke.
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Returns the token-less icon.
        /// </summary>
        /// <returns>Token-less icon</returns>
        private static ImageSource GetTokenLessIcon()
        {
            var image = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/WeldeNix;component/Resources/warning.png"));
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Refreshes the list of tokens
        /// </summary>
        public void RefreshTokenList()
        {
            // _refreshLock serializes refreshes, so two callers never dispose and rebuild _modules
            // at the same time.
            lock (_refreshLock)
            {
                Application.Current.Dispatcher.Invoke(() => HideErrorMessageBox());

                if (IsCertificateProgressRingActive)
                {
                    // This runs only while certificates are loading. It cancels that load and
                    // replaces the source, so later loads start with a token that is not
                    // cancelled. Code that captured the old source still sees it cancelled.
                    _tokenSource.Cancel(); // Cancel the task if it is doing something.
                    _tokenSource = new CancellationTokenSource(); // Create a new token source.
                }

                DisableButtons(); // Disable the controls.
                HideErrorMessage();
                HideInsertToken();
                ShowTokenListProgressRing();

                // The finally block always hides the list progress ring, even when building the
                // list throws. ShowInsertToken and EnableButtons below run only if no exception
                // escapes.
                try // This is to ensure that all property is touched. So when an exception happens, we are certain that the UI will get updated.
                {
                    // Old modules must be disposed before new ones are listed. If listing then
                    // fails, _modules stays an empty array rather than a stale one, and the
                    // empty-list branch in SetupTokenList clears the UI.
                    DisposeModules(); // Unload the current configuration of the tokens.
                    SetupTokenList(); // Retrieves the new list of tokens and updates the UI.
                    // These three checks run after the new list is in place. Each one compares a
                    // pending operation's token against the refreshed tokens by Id, so it can
                    // cancel work on a card that was removed.
                    Application.Current.Dispatcher.Invoke(CheckIfTokenToChangeUserPinIsUnplugged);
                    Application.Current.Dispatcher.Invoke(CheckIfTokenToRenameIsUnplugged);
                    Application.Current.Dispatcher.Invoke(CheckIfTokenToLoginIsUnplugged);
                }
                finally
                {
                    HideTokenListProgressRing();
                }

                ShowInsertToken();
                EnableButtons(); // Enable the controls.

                Application.Current.Dispatcher.Invoke(() => ShowErrorMessageBox(GetResourceString("Text_List_Modules")));
            }
        }

        private void DisposeModules()
        {
            foreach (var module in _modules)
            {
                module.Dispose();
            }

            _modules = new ManagedModule[0];
        }

        /// <summary>
        /// This method will setup the token list and updates the UI. This will throw an exception if it encounters an error in getting the list of tokens.
        /// </summary>
        private void SetupTokenList()
        {
            try
            {
                // ModuleListViewOption 0 lists only active modules. Any other value lists all
                // modules, including empty readers.
                _modules = (DisplayTokenLabelOption == ModuleListViewOption) ? _moduleManager.listActiveModules() : _moduleManager.listAllModules();
                    // Updates list of modules and tokens.
            }
            catch (ManagedModuleInactiveException)
            {
                SetExceptionMessage(GetResourceString("Text_Exception_ModuleInactive"));
            }
            catch (ManagedModuleDeviceProblemException)
            {
                SetExceptionMessage(GetResourceString("Text_Exception_DeviceError"));
            }
            catch (ManagedModuleException error)
            {
                SetExceptionMessage(string.Format(GetResourceString("Format_Exception_ErrorCode"), error.ErrorCode));
            }
            catch (Exception exception)
            {
                SetExceptionMessage(GetResourceString("Text_Exception_UnhandledSystemException") + exception.Message);
            }

            // A listing failure leaves _modules empty after DisposeModules. It therefore takes
            // this branch and resets the selection to -1 along with the lists shown.
            if (_modules.Length == 0)
            {
                Application.Current.Dispatcher.Invoke(() =>
                                                      {
                                                          lock (_tokensLock)
                                                          {
                                                              TokenIndex = -1;
                                                              Tokens.Clear();
                                                              CertificateInfoList.Clear();
                                                              CertificateInfoMatrix.Clear();
                                                              AuthenticationButtonLabel
                                                                  = GetResourceString("Text_Login", _currentCulture);
                                                              IsTokenAuthenticated = false;
                                                          }
                                                      });
            }
            else
            {
                UpdateTokenList();
            }
        }

        private void DisableButtons()
        {
            IsSettingsEnabled = false;
            IsLanguageEnabled = false;
            IsSelectAllCertificatesEnabled = false;
            IsLoginEnabled = false;
            IsTokenAuthenticated = false;
            AddButtonOpacity = 0.3;
            DeleteButtonOpacity = 0.3;
        }

        private void EnableButtons()
        {
            EnableMenuButtons();

            if (Tokens.Count > 0)
            {
                // TokenIndex is assumed to be in range whenever Tokens is non-empty.
                // SetSelectedTokenIndex guarantees this after a refresh.
                if ((Tokens[TokenIndex].Type == ManagedTokenTypes.Valid) || (Tokens[TokenIndex].Type == ManagedTokenTypes.FipsMode))
                {
                    IsSelectAllCertificatesEnabled = true;
                    IsLoginEnabled = true;
                    IsTokenAuthenticated = Tokens[TokenIndex].IsLoggedIn;
                    UpdateAddDeleteButtonOpacity();
                }
            }
        }

        private void EnableMenuButtons()
        {
            IsSettingsEnabled = true;
            IsLanguageEnabled = true;
        }

        /// <summary>
        /// Updates the UI's list of tokens.
        /// </summary>
        private void UpdateTokenList()
        {
            // The selected Id and a copy of the old tokens must be captured before Tokens is
            // replaced. Selection, logged-in state and stale matrix entries are all restored from
            // them afterwards.
            var selectedTokenId = GetSelectedTokenId();
            var oldTokens = new ObservableCollection<Token>(Tokens);
            // This throws if a Valid or FipsMode token lacks a label, reader name or serial
            // number. That happens before Tokens is touched, so the previous list stays on screen.
            var newTokenInfoList = CreateTokenInfoFromModules(); // Gets new list of tokens.

            Application.Current.Dispatcher.Invoke(() =>
                                                  {
                                                      lock (_tokensLock)
                                                      {
                                                          var tokens = CreateTokensFromInfoList(newTokenInfoList);
                                                          // Certificates are carried over only for usable
                                                          // tokens whose Id was already listed. Matching is by
                                                          // serial number, because each refresh builds new
                                                          // Token objects.
                                                          foreach (var token in tokens
                                                              .Where(token =>
                                                                     (token.Type == ManagedTokenTypes.Valid) ||
                                                                     (token.Type == ManagedTokenTypes.FipsMode))
                                                              .Where(token => Tokens.Contains(Tokens.FirstOrDefault(x => x.Id == token.Id))))
                                                          {
                                                              var certificateTokenToClone
                                                                  = Tokens.FirstOrDefault(x => x.Id == token.Id);
                                                              if (certificateTokenToClone != null)
                                                              {
                                                                  token.Certificates
                                                                      = certificateTokenToClone.Certificates;
                                                                  token.CertificateInfoListOnToken
                                                                      = certificateTokenToClone
                                                                          .CertificateInfoListOnToken;
                                                              }
                                                          }

                                                          // The whole collection is replaced rather than
                                                          // edited in place. Clearing the old one first
                                                          // empties any view still bound to it.
                                                          Tokens.Clear();
                                                          Tokens = tokens;
                                                      }
                                                  });

            // Stale matrix entries are looked for only when the token count shrank. A swap of one
            // card for another at equal count leaves the old entry in place.
            if (oldTokens.Count > newTokenInfoList.Length)
            {
                RemoveCertificateInfoCollectionFromMatrix(oldTokens.Select(token => token.Id).ToList(),
                                                          newTokenInfoList);
            }

            // The order matters. Logged-in state is copied before the index is restored and
            // auto-login runs, and TokenAutoLogin relies on IsLoggedIn and Pin set here.
            SetTokensLoggedInState(oldTokens);

            SetSelectedTokenIndex(selectedTokenId);

            TokenAutoLogin();
        }

        /// <summary>
        /// Sets the logged in status of new tokens from modules
        /// </summary>
        /// <param name="oldTokens">Old tokens from modules</param>
        /// <remarks>
        /// Some logic may seem redundant but this is necessary because a 
        /// new token from a module is not actually the same no matter how similar
        /// the two are to each other
        /// </remarks>
        private void SetTokensLoggedInState(ObservableCollection<Token> oldTokens)
        {
            lock (_tokensLock)
            {
                // This foreach updates the logged in state of tokens that are inside Tokens
                foreach (var token in Tokens)
                {
                    var oldToken = oldTokens.FirstOrDefault(x => x.Id == token.Id);
                    if (oldToken != null)
                    {
                        token.IsLoggedIn = oldToken.IsLoggedIn;
                        token.Pin = oldToken.Pin;
                    }
                }
            }
        }

        /// <summary>
        /// Every token still marked as logged in is logged in again on its new module, using the
        /// PIN carried over from the old token. The first failure stops the remaining tokens and is
        /// reported as a message.
        /// </summary>
        private void TokenAutoLogin()
        {
            try
            {
                for (var i = 0; i < _modules.Length; ++i)
                {
                    // Modules and tokens are matched by serial number, not by position.
                    var token = Tokens.FirstOrDefault(x => x.Id == _modules[i].getSerialNumberString());
                    if (token != null && token.IsLoggedIn)
                    {
                        var authenticator = new TokenAuthenticator(ref _modules[i]);
                        authenticator.Execute(token.Pin);
                    }
                }
            }
            catch (Exception exception)
            {
                SetExceptionMessage(GetResourceString("Text_Exception_UnhandledSystemException") + exception.Message);
            }
        }

        private string GetSelectedTokenId()
        {
            var selectedTokenId = string.Empty;
            if (Tokens.Count != 0)
            {
                // This reads _tokenIndex directly. It assumes a valid index whenever the list is
                // non-empty.
                selectedTokenId = Tokens[_tokenIndex].Id;
            }

            return selectedTokenId;
        }

        /// <summary>
        /// Removes the stale certificate info collection from the matrix.
        /// </summary>
        /// <param name="oldTokenIds">Old token identification numbers</param>
        /// <param name="tokenInfoList">New token information list</param>
        private void RemoveCertificateInfoCollectionFromMatrix(IEnumerable<string> oldTokenIds, ManagedTokenInfo[] tokenInfoList)
        {
            foreach (var id in oldTokenIds)
            {
                // Ids still present in the new list are kept. The loop stops after removing one
                // matrix entry.
                if (tokenInfoList.Any(tokenInfo => tokenInfo.SerialNumber == id)) continue; 
                var removeCertificateInfoCollection
                    = CertificateInfoMatrix.FirstOrDefault(x => x.Id == id);
                if (removeCertificateInfoCollection == null) continue;
                CertificateInfoMatrix.Remove(removeCertificateInfoCollection);
                break;
            }
        }

        private void SetSelectedTokenIndex(string tokenId)
        {
            // If we cannot find the token_id of the token, set it to the first token found.
            var index = 0;
            // An Id that is not found, including an empty Id, selects index 0.
            for (var i = 0; i < _tokens.Count; i++)
            {
                if (tokenId == _tokens[i].Id)
                {
                    index = i;
                    break;
                }
            }

            TokenIndex = index;
        }

        /// <summary>
        /// Hides the progress ring when it is spinning.
        /// </summary>
        public void HideTokenListProgressRing()
        {
            // The shared loading overlay stays visible while the certificate ring is still
            // showing.
            LoadingVisibility
                = CertificateProgressRingTextVisibility == Visibility.Visible ? Visibility.Visible : Visibility.Hidden;
            IsTokenProgressRingActive = false;
            TokenProgressRingTextVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the progress ring when it is spinning.
        /// </summary>
        public void ShowTokenListProgressRing()
        {
            HideCertificateProgressRing();

            LoadingVisibility = Visibility.Visible;
            IsTokenProgressRingActive = true;
            TokenProgressRingTextVisibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows the insert card text.
        /// </summary>
        public void ShowInsertToken()
        {
            if (Tokens.Count == 0)
            {
                InsertTokenTextVisibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Hides the insert card text.
        /// </summary>
        public void HideInsertToken()
        {
            InsertTokenTextVisibility = Visibility.Hidden;
        }

        /// <summary>
        /// Hides the error message.
        /// </summary>
        public void HideErrorMessage()
        {
            ErrorIconVisibility = Visibility.Hidden;
            ErrorMessage = "";
        }

        /// <summary>
        /// Hides the progress ring when it is spinning.
        /// </summary>
        public void HideCertificateProgressRing()
        {
            LoadingVisibility
                = TokenProgressRingTextVisibility == Visibility.Visible ? Visibility.Visible : Visibility.Hidden;
            // LoadingVisibility always ends up Hidden here, whatever the token ring's state.
            LoadingVisibility = Visibility.Hidden;
            IsCertificateProgressRingActive = false;
            CertificateProgressRingTextVisibility = Visibility.Hidden;
        }

        /// <summary>
        /// Shows the progress ring when it is spinning.
        /// </summary>
        public void ShowCertificateProgressRing()
        {
            LoadingVisibility = Visibility.Visible;
            IsCertificateProgressRingActive = true;
            CertificateProgressRingTextVisibility = Visibility.Visible;
        }

        /// <summary>
        /// Overloaded method that accepts certificate list status as parameter.
        /// </summary>
        /// <param name="caption">Caption for list status</param>
        public void ShowCertificateProgressRing(string caption)
        {
            CertificateListStatus = caption;
            IsCertificateProgressRingActive = true;
            LoadingVisibility = Visibility.Visible;
            CertificateProgressRingTextVisibility = Visibility.Visible;
        }

        /// <summary>
        /// This method loads the certificate list to the UI.
        /// </summary>
        public async void LoadCertificateList(Token selectedToken)
        {
            InitializeLoadCertificateOperation();
            _tokenToRename = selectedToken;
            try
            {
                // Invoke returns the Task from LoadCertificatesFromModule. Awaiting it waits for
                // the background certificate read before the list is displayed.
                await Application.Current.Dispatcher.Invoke(LoadCertificatesFromModule);
                DisplayCertificateList();
            }
            finally
            {
                FinalizeLoadCertificateOperation();
            }
        }

        /// <summary>
        /// Initialize conditions before starting the load operation
        /// </summary>
        private void InitializeLoadCertificateOperation()
        {
            HideTokenListProgressRing();
            CertificateInfoList = null;

            IsTokenListEnabled = false;

            ShowCertificateProgressRing();
        }

        /// <summary>
        /// Finalize conditions after load operation is done
        /// </summary>
        private void FinalizeLoadCertificateOperation()
        {
            HideCertificateProgressRing();

            IsTokenListEnabled = true;
            IsSelectAllChecked = false;
        }

        /// <summary>
        /// Display certificate list on user interface
        /// </summary>
        private void DisplayCertificateList()
        {
            var certificates = new Collection<X509Certificate2>();

            // An index of -1 means there is no selection, for example after the list emptied.
            if (TokenIndex < 0)
            {
                return;
            }

            if (Tokens[TokenIndex].Certificates == null)
            {
                return;
            }

            foreach (var certificate in Tokens[TokenIndex].Certificates)
            {
                certificates.Add(RawDataToCertificate(certificate.Value));
            }

            UpdateCertificateInfoMatrix(certificates, Tokens[TokenIndex]);
            SetIsSelectAllCertificatesEnabled();
        }

        /// <summary>
        /// Loads certificates from a module into the UI.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCertificatesFromModule()
        {
            if (TokenIndex < 0)
            {
                return;
            }

            try
            {
                // Set the loading text.
                CertificateListStatus = GetResourceString("Text_Get_Certificate_Module");

                // Call GetCertificateList() asynchronously.
                Tokens[TokenIndex].Certificates = Tokens[TokenIndex].IsPresent
                    ? await System.Threading.Tasks.Task.Factory.StartNew(() =>
                                                                         _modules[TokenIndex].getCertificateList(),
                                                                         _tokenSource.Token)
                    : new List<ManagedCertificate>();
            }
            catch (OperationCanceledException)
            {
                // After a cancelled load, the selection falls back to the most recent token in the
                // history that is still listed. If no such token exists, the list is emptied so
                // that no later index points past its end.
                while (tokenSelectionHistory.Count > 0 && !Tokens.Contains(tokenSelectionHistory[tokenSelectionHistory.Count - 1]))
                    tokenSelectionHistory.RemoveAt(tokenSelectionHistory.Count - 1); // Prevent an out of bounds error
                if (tokenSelectionHistory.Count > 0 && Tokens.Contains(tokenSelectionHistory[tokenSelectionHistory.Count - 1]))
                    TokenIndex = Tokens.IndexOf(tokenSelectionHistory[tokenSelectionHistory.Count - 1]);
                else Tokens.Clear(); // Prevent an out of bounds error
            }
            catch (ManagedCertificateException e)
            {
                SetExceptionMessage(string.Format(GetResourceString("Text_Exception_GettingCertificate"), e.Message));
            }
            catch (AggregateException ex)
            {
                ShowErrorMessageBox((GetResourceString("Text_Load_Certificate_List_Error")) + ". " + ex.Message);
            }
        }

        /// <summary>
        /// Converts certificate raw data into a certificate object.
        /// </summary>
        /// <param name="rawData">The certificate raw data.</param>
        /// <returns>Returns the certificate Object.</returns>
        public X509Certificate2 RawDataToCertificate(byte[] rawData)
        {
            var certificate = new X509Certificate2();
            certificate.Import(rawData);
            return certificate;
        }

        /// <summary>
        /// This function will cancel the login operation if ever the token is unplugged while waiting for the pin.
        /// </summary>
        private void CheckIfTokenToLoginIsUnplugged()
        {
            // When no login dialog exists, there is nothing to cancel.
            if (_pinDialog == null) return;
            _tokenToLogin = _tokens.FirstOrDefault(x => x.Id == _tokenToLogin?.Id);
            // The dialog is cancelled only when the token being logged into is no longer listed.
            if (_tokenToLogin != null) return;
            _pinDialog.Cancel();
        }
    }
}
