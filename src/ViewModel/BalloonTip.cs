using System;
using System.Reactive.Subjects;
using Hardcodet.Wpf.TaskbarNotification;
using WeldeNix.Utility;

namespace WeldeNix.ViewModel
{
    /// <summary>
    /// The balloons of the tray icon: TaskbarIconRx.BalloonTipNotifier subscribes to it, and Show
    /// pops one up.
    /// </summary>
    public class BalloonTip : IObservable<TaskbarIconRxBalloonNotification>
    {
        private readonly Subject<TaskbarIconRxBalloonNotification> _notifications = new Subject<TaskbarIconRxBalloonNotification>();

        public IDisposable Subscribe(IObserver<TaskbarIconRxBalloonNotification> observer)
        {
            return _notifications.Subscribe(observer);
        }

        public void Show(string title, string message)
        {
            _notifications.OnNext(new TaskbarIconRxBalloonNotification(BalloonIcon.Info, title, message));
        }
    }
}
