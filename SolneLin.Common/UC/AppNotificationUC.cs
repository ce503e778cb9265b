using System;
using System.ComponentModel;
using System.Threading;
using SolneLin.Common.Framework;

namespace SolneLin.Common.UC
{
    /// <summary>
    /// The in-app notification banner. It has no markup here: a view binds to what it shows.
    /// </summary>
    public class AppNotificationUC : INotifyPropertyChanged
    {
        private static readonly TimeSpan ShowTime = TimeSpan.FromSeconds(4);

        private Timer hideTimer;
        private Action tapped;

        /// <summary>
        /// The banner the app created.
        /// </summary>
        public AppNotificationUC()
        {
            Instance = this;
        }

        public static AppNotificationUC Instance { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsShown { get; private set; }

        public string Image { get; private set; }

        public string Title { get; private set; }

        public string Text { get; private set; }

        /// <summary>
        /// Shows the banner, hides it after a few seconds and then runs hidden when given.
        /// </summary>
        public void ShowAndHideLater(string image, string title, string text, Action tapped, Action hidden)
        {
            if (hideTimer != null)
                hideTimer.Dispose();
            Image = image;
            Title = title;
            Text = text;
            this.tapped = tapped;
            Update(true);
            hideTimer = new Timer(delegate
            {
                Execute.ExecuteOnUIThread(delegate
                {
                    if (!IsShown)
                        return;
                    Update(false);
                    if (hidden != null)
                        hidden();
                });
            }, null, ShowTime, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// A tap hides the banner and runs its tapped action.
        /// </summary>
        public void Tap()
        {
            if (!IsShown)
                return;
            Update(false);
            if (tapped != null)
                tapped();
        }

        private void Update(bool shown)
        {
            IsShown = shown;
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(string.Empty));
        }
    }
}
