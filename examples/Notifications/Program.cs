/*
 * Fills the global state that NewsFeedService reads and installs a frame as root visual for
 * Navigator. Then it runs one CheckForUpdates and reports and taps the banner if it showed.
 */
using System;
using System.Threading;
using System.Windows;
using Microsoft.Phone.Controls;
using SolneLin.Common.Library;
using SolneLin.Common.UC;

// Plays the app for one poll: Notifications <userId> <serverUrl> <token> [background]
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("Usage: Notifications <userId> <serverUrl> <token> [background]");
            return 1;
        }

        // long.Parse throws on a non-numeric user id, ending the program.
        AppGlobalStateManager.Current.LoggedInUserId = long.Parse(args[0]);
        AppGlobalStateManager.Current.GlobalState.ServerUrl = args[1];
        AppGlobalStateManager.Current.GlobalState.AccessToken = args[2];
        // Only the exact word background turns on background mode.
        bool background = args.Length > 3 && args[3] == "background";
        // Navigator casts RootVisual to PhoneApplicationFrame, so any navigation from the tap
        // needs this frame in place.
        PhoneApplicationFrame frame = new PhoneApplicationFrame();
        Application.Current.RootVisual = frame;
        AppNotificationUC banner = new AppNotificationUC();

        ManualResetEvent finished = new ManualResetEvent(false);
        OpenVKNotificationsManager.CheckForUpdates(background, delegate(bool hasUpdates)
        {
            Console.WriteLine("hasUpdates: " + hasUpdates);
            finished.Set();
        });
        finished.WaitOne();

        if (banner.IsShown)
        {
            Console.WriteLine("Banner: {0} | {1} | {2}", banner.Title, banner.Text, banner.Image);
            banner.Tap();
            Console.WriteLine("Frame went to: " + frame.CurrentSource);
        }
        return 0;
    }
}
