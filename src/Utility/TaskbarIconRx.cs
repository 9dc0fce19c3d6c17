/*
 * Shows a tray balloon tip for each notification that an observable bound to BalloonTipNotifier
 * pushes. Each time the property changes, the earlier subscription is disposed and the new
 * observable, if not null, is subscribed. Only the latest source can raise balloons. Each
 * notification's title, message and icon go straight to ShowBalloonTip.
 */
using System;
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;

namespace WeldeNix.Utility
{
    /// <summary>
    /// An immutable message: its setters are private, so its values are fixed once the constructor
    /// runs.
    /// </summary>
    public class TaskbarIconRxBalloonNotification
    {
        public BalloonIcon Icon { get; private set; }
        public string BalloonTitle { get; private set; }
        public string Message { get; private set; }

        public TaskbarIconRxBalloonNotification(BalloonIcon icon, string balloonTitle, string message)
        {
            Icon = icon;
            BalloonTitle = balloonTitle;
            Message = message;
        }
    }

    public class TaskbarIconRx : TaskbarIcon
    {
        /// <summary>
        /// Registered under the name "BalloonTipNotifier", so XAML binds by that name, and every
        /// change goes through BalloonTipNotifierChanged.
        /// </summary>
        public static readonly DependencyProperty BalloonTipNotifierProperty = DependencyProperty.Register(
            "BalloonTipNotifier", typeof(IObservable<TaskbarIconRxBalloonNotification>), typeof(TaskbarIconRx),
            new PropertyMetadata(null, BalloonTipNotifierChanged));

        public IObservable<TaskbarIconRxBalloonNotification> BalloonTipNotifier
        {
            get { return (IObservable<TaskbarIconRxBalloonNotification>) GetValue(BalloonTipNotifierProperty); }
            set { SetValue(BalloonTipNotifierProperty, value); }
        }

        /// <summary>
        /// The subscription to the currently bound observable, or null when none is bound; it is
        /// replaced on every property change.
        /// </summary>
        IDisposable _subscription;

        protected void OnNextNotification(TaskbarIconRxBalloonNotification notification)
        {
            ShowBalloonTip(notification.BalloonTitle, notification.Message, notification.Icon);
        }

        public static void BalloonTipNotifierChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback is static and shared, so objects of any other type are ignored.
            var sender = d as TaskbarIconRx;

            if (sender == null)
                return;

            var newValue = e.NewValue as IObservable<TaskbarIconRxBalloonNotification>;

            // Disposing before resubscribing stops a replaced observable from still raising
            // balloons. Setting the property to null therefore just unsubscribes.
            if (sender._subscription != null)
            {
                sender._subscription.Dispose();
                sender._subscription = null;
            }

            if(newValue != null)
            {
                sender._subscription = newValue.Subscribe(sender.OnNextNotification);
            }
        }
    }
}
