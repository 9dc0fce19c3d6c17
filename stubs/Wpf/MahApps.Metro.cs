// Stands in for the MahApps.Metro package (MetroWindow and its message and login dialogs).
// A small own stand-in written from how this project's callers use it, not the real package.
// Dialogs are plain modal WPF windows built in code; the returned tasks are already completed.
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A window that carries default settings for the dialogs shown on it.
    /// </summary>
    public class MetroWindow : Window
    {
        public MetroDialogSettings MetroDialogOptions { get; } = new MetroDialogSettings();
    }
}

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        Affirmative,
        AffirmativeAndNegative
    }

    public enum MessageDialogResult
    {
        Canceled,
        Negative,
        Affirmative
    }

    public enum MetroDialogColorScheme
    {
        Theme,
        Accented,
        Inverted
    }

    /// <summary>
    /// Button texts, focus and cancellation for a dialog. Colour scheme and animation flags are
    /// kept but have no visual effect in this stand-in.
    /// </summary>
    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; } = "OK";
        public string NegativeButtonText { get; set; } = "Cancel";
        public MetroDialogColorScheme ColorScheme { get; set; } = MetroDialogColorScheme.Theme;
        public bool AnimateShow { get; set; } = true;
        public bool AnimateHide { get; set; } = true;
        public MessageDialogResult DefaultButtonFocus { get; set; } = MessageDialogResult.Affirmative;
        public CancellationToken CancellationToken { get; set; }
    }

    public class LoginDialogSettings : MetroDialogSettings
    {
        public string PasswordWatermark { get; set; } = "Password";
        public bool ShouldHideUsername { get; set; }
        public Visibility NegativeButtonVisibility { get; set; } = Visibility.Collapsed;
    }

    public class LoginDialogData
    {
        public string Username { get; internal set; }
        public string Password { get; internal set; }
    }

    /// <summary>
    /// The window shown by ShowMessageAsync.
    /// </summary>
    public class MessageDialog : Window
    {
        internal MessageDialogResult Result { get; set; } = MessageDialogResult.Canceled;
    }

    public static class DialogManager
    {
        /// <summary>
        /// Shows a modal message dialog and returns a completed task with the button pressed;
        /// closing the dialog any other way gives Canceled.
        /// </summary>
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message, MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            settings = settings ?? window.MetroDialogOptions;
            var dialog = new MessageDialog();

            var affirmative = CreateButton(settings.AffirmativeButtonText ?? "OK", dialog, () => dialog.Result = MessageDialogResult.Affirmative);
            affirmative.IsDefault = true;
            var negative = CreateButton(settings.NegativeButtonText ?? "Cancel", dialog, () => dialog.Result = MessageDialogResult.Negative);
            negative.IsCancel = true;
            if (style != MessageDialogStyle.AffirmativeAndNegative)
            {
                negative.Visibility = Visibility.Collapsed;
            }

            var focus = settings.DefaultButtonFocus == MessageDialogResult.Negative && style == MessageDialogStyle.AffirmativeAndNegative
                ? negative
                : affirmative;
            Layout(dialog, window, title, message, new UIElement[0], new[] { affirmative, negative }, focus);
            ShowModal(dialog, settings.CancellationToken);
            return Task.FromResult(dialog.Result);
        }

        /// <summary>
        /// Shows a modal login dialog and returns a completed task with the entered data, or null
        /// when it was cancelled, closed or the settings' token was cancelled.
        /// </summary>
        public static Task<LoginDialogData> ShowLoginAsync(this MetroWindow window, string title, string message, LoginDialogSettings settings = null)
        {
            settings = settings ?? new LoginDialogSettings();
            var dialog = new Window();
            LoginDialogData data = null;

            var userBox = new TextBox { Margin = new Thickness(0, 0, 0, 8), ToolTip = "Username" };
            if (settings.ShouldHideUsername)
            {
                userBox.Visibility = Visibility.Collapsed;
            }
            var passwordBox = new PasswordBox { Margin = new Thickness(0, 0, 0, 12), ToolTip = settings.PasswordWatermark };

            var affirmative = CreateButton(settings.AffirmativeButtonText ?? "OK", dialog,
                () => data = new LoginDialogData { Username = userBox.Text, Password = passwordBox.Password });
            affirmative.IsDefault = true;
            var negative = CreateButton(settings.NegativeButtonText ?? "Cancel", dialog, () => data = null);
            negative.IsCancel = true;
            negative.Visibility = settings.NegativeButtonVisibility;

            Control focus = settings.ShouldHideUsername ? (Control)passwordBox : userBox;
            Layout(dialog, window, title, message, new UIElement[] { userBox, passwordBox }, new[] { affirmative, negative }, focus);
            ShowModal(dialog, settings.CancellationToken);
            return Task.FromResult(data);
        }

        /// <summary>
        /// Returns a completed task with the open dialog of the given type owned by the window,
        /// or null when there is none.
        /// </summary>
        public static Task<TDialog> GetCurrentDialogAsync<TDialog>(this MetroWindow window) where TDialog : Window
        {
            return Task.FromResult(window.OwnedWindows.OfType<TDialog>().LastOrDefault());
        }

        /// <summary>
        /// Closes the dialog; a pending ShowMessageAsync then returns Canceled.
        /// </summary>
        public static Task HideMetroDialogAsync(this MetroWindow window, Window dialog)
        {
            dialog.Close();
            return Task.CompletedTask;
        }

        private static Button CreateButton(string text, Window dialog, System.Action onClick)
        {
            var button = new Button { Content = text, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(10, 3, 10, 3) };
            button.Click += (sender, e) =>
            {
                onClick();
                dialog.Close();
            };
            return button;
        }

        /// <summary>
        /// Sets up the dialog window: owner, title, centring, the wrapped message, the input
        /// controls and a right-aligned button row; focuses <paramref name="focus"/> when loaded.
        /// </summary>
        private static void Layout(Window dialog, MetroWindow owner, string title, string message, UIElement[] inputs, Button[] buttons, Control focus)
        {
            // A window that has never been shown cannot be an owner; then centre on the screen.
            dialog.Owner = owner != null && owner.IsLoaded ? owner : null;
            dialog.WindowStartupLocation = dialog.Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            dialog.Title = title;
            dialog.SizeToContent = SizeToContent.WidthAndHeight;
            dialog.ResizeMode = ResizeMode.NoResize;
            dialog.ShowInTaskbar = false;

            var panel = new StackPanel { Margin = new Thickness(16), MinWidth = 320, MaxWidth = 520 };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            foreach (var input in inputs)
            {
                panel.Children.Add(input);
            }
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (var button in buttons)
            {
                row.Children.Add(button);
            }
            panel.Children.Add(row);
            dialog.Content = panel;
            dialog.Loaded += (sender, e) => focus.Focus();
        }

        /// <summary>
        /// Shows the dialog modally; cancelling the token closes it on its dispatcher.
        /// </summary>
        private static void ShowModal(Window dialog, CancellationToken token)
        {
            bool closed = false;
            dialog.Closed += (sender, e) => closed = true;
            using (token.Register(() => dialog.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (!closed)
                {
                    dialog.Close();
                }
            }))))
            {
                dialog.ShowDialog();
            }
        }
    }
}
