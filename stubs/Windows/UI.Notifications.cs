// Stands in for Windows' WinRT API of namespace Windows.UI.Notifications on machines without Windows:
// a shown toast is written to standard output and, when nobody clicks, is dismissed after its display time.
using System;
using System.Threading;
using Windows.Data.Xml.Dom;
using Windows.Foundation;

namespace Windows.UI.Notifications
{
    public enum ToastDismissalReason
    {
        UserCanceled = 0,
        ApplicationHidden = 1,
        TimedOut = 2,
    }

    public sealed class ToastDismissedEventArgs
    {
        internal ToastDismissedEventArgs(ToastDismissalReason reason)
        {
            this.Reason = reason;
        }

        public ToastDismissalReason Reason { get; }
    }

    public sealed class ToastFailedEventArgs
    {
        public Exception ErrorCode { get; }
    }

    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            this.Content = content;
        }

        public XmlDocument Content { get; }

        public DateTimeOffset? ExpirationTime { get; set; }

#pragma warning disable CS0067 // Nothing clicks a toast here, and showing it does not fail.
        public event TypedEventHandler<ToastNotification, object> Activated;

        public event TypedEventHandler<ToastNotification, ToastFailedEventArgs> Failed;
#pragma warning restore CS0067

        public event TypedEventHandler<ToastNotification, ToastDismissedEventArgs> Dismissed;

        internal void OnDismissed(ToastDismissalReason reason)
        {
            this.Dismissed?.Invoke(this, new ToastDismissedEventArgs(reason));
        }
    }

    public sealed class ToastNotifier
    {
        // How long a banner stays on screen before Windows dismisses it unclicked.
        private const int BannerDisplayTime = 3000;

        private readonly string _applicationId;

        internal ToastNotifier(string applicationId)
        {
            this._applicationId = applicationId;
        }

        /// <summary>
        /// Writes "Toast for {applicationId}:" and the toast's XML to standard output, then
        /// raises Dismissed (TimedOut) on a worker thread after the banner's display time.
        /// </summary>
        public void Show(ToastNotification notification)
        {
            Console.WriteLine("Toast for " + this._applicationId + ":");
            Console.WriteLine(notification.Content.GetXml());
            Console.Out.Flush();

            var timer = new Thread(() =>
            {
                Thread.Sleep(BannerDisplayTime);
                notification.OnDismissed(ToastDismissalReason.TimedOut);
            });
            timer.IsBackground = true;
            timer.Start();
        }
    }

    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier(string applicationId)
        {
            return new ToastNotifier(applicationId);
        }
    }
}
