using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using WeldeNix.ViewModel;

namespace WeldeNix
{
    /// <summary>
    /// The main window; its DataContext is the WeldeNixViewModel. The code here covers what
    /// bindings cannot: PIN boxes, the tray, and the exit prompt.
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        private bool _isExitPromptShown;
        private bool _isClearingPinBox;

        public MainWindow()
        {
            InitializeComponent();
            Loaded += (s, e) => ViewModel.LoadComponentCommand.Execute();
            StateChanged += OnStateChanged;
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
            ChangePinButton.Click += (s, e) => ViewModel.ChangeUserPin();
            RenameButton.Click += (s, e) => ViewModel.RenameTokenLabel();
            SettingsButton.Click += (s, e) => ViewModel.ShowSettingsWindow = true;
            // Closing runs ExitMainWindowFromSystemTrayCommand (OnClosing); binding the item to the
            // command as well would show the exit prompt twice.
            TrayExitMenuItem.Click += (s, e) => Close();
        }

        /// <summary>
        /// The view model the window is bound to.
        /// </summary>
        public WeldeNixViewModel ViewModel
        {
            get { return (WeldeNixViewModel)DataContext; }
        }

        /// <summary>
        /// Every close (title bar, tray Exit) goes through the view model's exit prompt, which
        /// closes the window again when the user confirms.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (_isExitPromptShown) return; // the Close that the confirmed prompt makes
            e.Cancel = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The prompt is modal, so the command has finished when Execute returns.
                _isExitPromptShown = true;
                ViewModel.ExitMainWindowFromSystemTrayCommand.Execute();
                _isExitPromptShown = false;
            }));
        }

        /// <summary>
        /// Minimizing hides the window to the notification area when the saved setting asks for it.
        /// </summary>
        private void OnStateChanged(object sender, EventArgs e)
        {
            if (WindowState != WindowState.Minimized || !Properties.Settings.Default.IsMinimizingToSystemTray)
            {
                return;
            }
            ViewModel.IsShownOnTaskBar = false;
            ViewModel.TaskBarNotifyIconVisibility = Visibility.Visible;
            Hide();
            ViewModel.BalloonTipModel.Show(WeldeNixViewModel.ApplicationName, ViewModel.GetResourceString("Text_Balloon_Minimized"));
        }

        /// <summary>
        /// Resets the PIN boxes when the view model asks, and shows the window back from the tray.
        /// </summary>
        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(WeldeNixViewModel.IsCurrentUserPinContentReset):
                    ResetPinBox(CurrentPinBox, ViewModel.IsCurrentUserPinContentReset);
                    break;
                case nameof(WeldeNixViewModel.IsNewUserPinContentReset):
                    ResetPinBox(NewPinBox, ViewModel.IsNewUserPinContentReset);
                    break;
                case nameof(WeldeNixViewModel.IsVerifyNewUserPinContentReset):
                    ResetPinBox(ConfirmPinBox, ViewModel.IsVerifyNewUserPinContentReset);
                    break;
                case nameof(WeldeNixViewModel.IsShownOnTaskBar):
                    if (ViewModel.IsShownOnTaskBar && !IsVisible)
                    {
                        Show();
                        Activate();
                    }
                    break;
            }
        }

        /// <summary>
        /// False clears the box, true (the sub-window opens with empty boxes) passes the empty box
        /// on, so that no PIN of an earlier try stays in the view model.
        /// </summary>
        private void ResetPinBox(PasswordBox box, bool isReset)
        {
            if (isReset)
            {
                PassPinOn(box);
                return;
            }
            _isClearingPinBox = true;
            box.Clear();
            _isClearingPinBox = false;
        }

        /// <summary>
        /// PasswordBox.Password cannot be bound, so each change is passed on here. A clearing asked
        /// for by the view model is not, as the view model may still be changing the PIN with it.
        /// </summary>
        private void PinBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (!_isClearingPinBox)
            {
                PassPinOn((PasswordBox)sender);
            }
        }

        /// <summary>
        /// Copies the box's PIN to the matching view-model property.
        /// </summary>
        private void PassPinOn(PasswordBox box)
        {
            var pin = box.SecurePassword.Copy();
            if (box == CurrentPinBox) ViewModel.CurrentUserPin = pin;
            else if (box == NewPinBox) ViewModel.NewUserPin = pin;
            else ViewModel.ConfirmNewUserPin = pin;
        }
    }
}
