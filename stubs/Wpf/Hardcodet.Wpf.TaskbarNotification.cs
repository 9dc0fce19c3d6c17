// Stands in for the Hardcodet.NotifyIcon.Wpf package (Hardcodet.Wpf.TaskbarNotification).
// A small own stand-in written from how this project's callers use it, not the real package.
// The tray icon is a System.Windows.Forms.NotifyIcon.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// A notification-area icon that is shown while the element's Visibility is Visible. A right
    /// click opens the element's ContextMenu at the mouse; a double click
    /// runs DoubleClickCommand.
    /// </summary>
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            "Icon", typeof(System.Drawing.Icon), typeof(TaskbarIcon),
            new PropertyMetadata(null, (d, e) => ((TaskbarIcon)d).UpdateNotifyIcon()));

        public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register(
            "ToolTipText", typeof(string), typeof(TaskbarIcon),
            new PropertyMetadata(null, (d, e) => ((TaskbarIcon)d).UpdateNotifyIcon()));

        public static readonly DependencyProperty DoubleClickCommandProperty = DependencyProperty.Register(
            "DoubleClickCommand", typeof(ICommand), typeof(TaskbarIcon), new PropertyMetadata(null));

        private readonly Forms.NotifyIcon _notifyIcon = new Forms.NotifyIcon();
        private bool _disposed;

        static TaskbarIcon()
        {
            VisibilityProperty.OverrideMetadata(typeof(TaskbarIcon),
                new PropertyMetadata(Visibility.Visible, (d, e) => ((TaskbarIcon)d).UpdateNotifyIcon()));
        }

        public TaskbarIcon()
        {
            _notifyIcon.MouseDoubleClick += (sender, e) => OnTrayDoubleClick();
            _notifyIcon.MouseUp += (sender, e) =>
            {
                if (e.Button == Forms.MouseButtons.Right)
                {
                    OpenContextMenu();
                }
            };
            Unloaded += (sender, e) => Dispose();
            if (Application.Current != null)
            {
                Application.Current.Exit += OnApplicationExit;
            }
            UpdateNotifyIcon();
        }

        /// <summary>
        /// The tray icon image; SystemIcons.Application is shown while it is null.
        /// </summary>
        public System.Drawing.Icon Icon
        {
            get { return (System.Drawing.Icon)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        public string ToolTipText
        {
            get { return (string)GetValue(ToolTipTextProperty); }
            set { SetValue(ToolTipTextProperty, value); }
        }

        /// <summary>
        /// Executed (with a null parameter) when the tray icon is double-clicked.
        /// </summary>
        public ICommand DoubleClickCommand
        {
            get { return (ICommand)GetValue(DoubleClickCommandProperty); }
            set { SetValue(DoubleClickCommandProperty, value); }
        }

        /// <summary>
        /// Shows a balloon from the tray icon with the given standard symbol.
        /// </summary>
        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            if (_disposed)
            {
                return;
            }
            // BalloonIcon lists the same symbols as ToolTipIcon, in the same order.
            // NotifyIcon refuses an empty balloon text.
            _notifyIcon.ShowBalloonTip(5000, title ?? string.Empty, string.IsNullOrEmpty(message) ? " " : message, (Forms.ToolTipIcon)symbol);
        }

        /// <summary>
        /// Removes the tray icon and releases it.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            if (Application.Current != null)
            {
                Application.Current.Exit -= OnApplicationExit;
            }
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }

        private void OnApplicationExit(object sender, ExitEventArgs e)
        {
            Dispose();
        }

        /// <summary>
        /// Copies Icon, ToolTipText (cut to the 63 characters Windows allows) and Visibility to
        /// the NotifyIcon.
        /// </summary>
        private void UpdateNotifyIcon()
        {
            if (_disposed)
            {
                return;
            }
            string text = ToolTipText ?? string.Empty;
            _notifyIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
            _notifyIcon.Icon = Icon ?? System.Drawing.SystemIcons.Application;
            _notifyIcon.Visible = Visibility == Visibility.Visible;
        }

        private void OnTrayDoubleClick()
        {
            var command = DoubleClickCommand;
            if (command != null && command.CanExecute(null))
            {
                command.Execute(null);
            }
        }

        private void OpenContextMenu()
        {
            var menu = ContextMenu;
            if (menu == null)
            {
                return;
            }
            // With this element as placement target the menu takes its DataContext.
            menu.PlacementTarget = this;
            menu.Placement = PlacementMode.MousePoint;
            menu.IsOpen = true;

            // The menu's window must be in the foreground, or it would not close when the user
            // clicks elsewhere.
            var source = PresentationSource.FromVisual(menu) as HwndSource;
            if (source != null)
            {
                SetForegroundWindow(source.Handle);
            }
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
