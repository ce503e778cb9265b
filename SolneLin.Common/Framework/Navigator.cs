/*
 * Builds relative pack URIs for this library's pages and hands them to the app frame, which must
 * already be the root visual.
 */
using System;
using System.Windows;
using Microsoft.Phone.Controls;

namespace SolneLin.Common.Framework
{
    /// <summary>
    /// Navigates the app's frame, its root visual, to the library's pages.
    /// </summary>
    public class Navigator
    {
        public static Navigator Current { get; } = new Navigator();

        public void NavigateToFeedback()
        {
            Navigate("/SolneLin.Common;component/FeedbackPage.xaml");
        }

        public void NavigateToGifts(long userId, string firstName, string firstNameGen)
        {
            // Names are escaped so that spaces or & cannot break the query: "A B" goes as A%20B. A
            // null name makes EscapeDataString throw.
            Navigate($"/SolneLin.Common;component/Gifts/Views/GiftsPage.xaml?UserId={userId}&FirstName={Uri.EscapeDataString(firstName)}&FirstNameGen={Uri.EscapeDataString(firstNameGen)}");
        }

        private static void Navigate(string relativeUri)
        {
            ((PhoneApplicationFrame)Application.Current.RootVisual).Navigate(new Uri(relativeUri, UriKind.Relative));
        }
    }
}
