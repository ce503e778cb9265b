/*
 * Tests the notification poller end to end against one local HTTP server shared by all tests. Each
 * test instance signs in as a fresh user id, so the per-user saved settings never collide. A test
 * posts events to the server, calls CheckForUpdates, and then checks the boolean result, the
 * in-app banner, the system toast or the saved settings. Only items that arrive after both the
 * cursor poll and the date-baseline poll produce an alert.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using SolneLin.Common.Backend.DataObjects;
using SolneLin.Common.Library;
using SolneLin.Common.UC;
using Xunit;

public class NotificationsTests
{
    private static readonly string Url = StartServer();
    private static readonly HttpClient Http = new HttpClient();
    /// <summary>
    /// Seeded from clock ticks, so ids stay distinct across runs as well as within a run, and so do
    /// the setting keys built from them.
    /// </summary>
    private static long nextUser = DateTime.UtcNow.Ticks;

    /// <summary>
    /// Interlocked keeps ids unique even if test instances are created concurrently.
    /// </summary>
    private readonly long user = Interlocked.Increment(ref nextUser);
    private readonly GlobalState state = AppGlobalStateManager.Current.GlobalState;
    private readonly PhoneApplicationFrame frame = new PhoneApplicationFrame();
    private readonly AppNotificationUC banner = new AppNotificationUC();
    /// <summary>
    /// Post increments before use, so the first event gets date 1001; the tests compare LastDate
    /// against this field.
    /// </summary>
    private int date = 1000;

    public NotificationsTests()
    {
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        AppGlobalStateManager.Current.LoggedInUserId = user;
        state.ServerUrl = Url;
        state.AccessToken = "token";
        state.PushNotificationsEnabled = true;
        // MinValue means no block is active.
        state.PushNotificationsBlockedUntil = DateTime.MinValue;
        state.PushSettings = new PushSettings();
        Application.Current.RootVisual = frame;
    }

    private static string StartServer()
    {
        // Port 0 lets the OS pick a free port; the probe is stopped so the server can bind that
        // port itself.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        new OpenVKServer.Server(port, Path.Combine(AppContext.BaseDirectory, "data.json")).Start();
        return "http://127.0.0.1:" + port;
    }

    private static bool Poll(bool background = false)
    {
        TaskCompletionSource<bool> finished = new TaskCompletionSource<bool>();
        OpenVKNotificationsManager.CheckForUpdates(background, (bool hasUpdates) => finished.SetResult(hasUpdates));
        // A hung poll fails the test after 10 s instead of blocking it.
        Assert.True(finished.Task.Wait(10000));
        return finished.Task.Result;
    }

    private void Post(string type, long actorId, string extra = "")
    {
        // For example, Post("gift", 1) with date 1000 gives
        // {"type":"gift","actor_id":1,"date":1001}. Extra is spliced in before the closing brace,
        // so it must start with a comma.
        string json = $"{{\"type\":\"{type}\",\"actor_id\":{actorId},\"date\":{++date}{extra}}}";
        Http.PostAsync(Url + "/events", new StringContent(json)).Result.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Sets the cursor, then the date baseline, so the next new item alerts.
    /// </summary>
    private void Baseline()
    {
        // The first poll only stores the cursor; the like is then consumed by the second poll,
        // which sets the date baseline without an alert.
        Assert.False(Poll());
        Post("like", 1);
        Assert.False(Poll());
        Assert.False(banner.IsShown);
    }

    private object Setting(string key)
    {
        object value;
        // Keys are suffixed with "." plus the user id; a missing key leaves null.
        IsolatedStorageSettings.ApplicationSettings.TryGetValue(key + "." + user, out value);
        return value;
    }

    [Fact]
    public void FirstPollSavesTheCursorAndALaterItemShowsTheBanner()
    {
        Assert.False(Poll());
        Assert.NotNull(Setting("OpenVK.Notifications.LastFetchId"));
        Post("like", 1);
        Assert.False(Poll());
        Assert.False(banner.IsShown);

        Post("comment_post", 2);
        Assert.True(Poll());
        Assert.Equal("Anna Sokolova", banner.Title);
        Assert.Equal("Commented on your post", banner.Text);
        Assert.Equal("http://127.0.0.1/photos/2_50.jpg", banner.Image);
        banner.Tap();
        Assert.Equal("/SolneLin.Common;component/FeedbackPage.xaml", frame.CurrentSource.OriginalString);
    }

    [Fact]
    public void AGiftOpensTheGiftsPageFromTheBannerAndTheSystemToast()
    {
        string giftsPage = $"/SolneLin.Common;component/Gifts/Views/GiftsPage.xaml?UserId={user}&FirstName=&FirstNameGen=";
        Baseline();
        Post("gift", 1);
        Assert.True(Poll());
        banner.Tap();
        Assert.Equal(giftsPage, frame.CurrentSource.OriginalString);

        Post("gift", 2);
        // Passing true takes the background path, which shows a ShellToast rather than the banner.
        Assert.True(Poll(true));
        Assert.Equal("Anna Sokolova", ShellToast.LastShown.Title);
        Assert.Equal("Sent you a gift", ShellToast.LastShown.Content);
        Assert.Equal(giftsPage, ShellToast.LastShown.NavigationUri.OriginalString);
    }

    [Fact]
    public void NoSignedInUserGivesFalseWithoutARequest()
    {
        AppGlobalStateManager.Current.LoggedInUserId = 0;
        bool? result = null;
        bool completed = false;
        OpenVKNotificationsManager.CheckForUpdates(false, (bool hasUpdates) => result = hasUpdates);
        // Both callbacks are asserted right away, so with no signed-in user they must run before
        // CheckForUpdates returns.
        OpenVKNotificationsManager.CheckForUpdates(false, () => completed = true);
        Assert.False(result);
        Assert.True(completed);
    }

    [Theory]
    [InlineData("type off")]
    [InlineData("push off")]
    [InlineData("blocked")]
    public void SuppressedItemsAreMarkedSeenWithoutAnAlert(string setting)
    {
        Baseline();
        // Each case disables exactly one thing: comment alerts, push alerts, or push for the next
        // hour.
        state.PushSettings.comment = setting != "type off";
        state.PushNotificationsEnabled = setting != "push off";
        state.PushNotificationsBlockedUntil = setting == "blocked" ? DateTime.UtcNow.AddHours(1) : DateTime.MinValue;
        Post("comment_post", 2);
        Assert.True(Poll());
        Assert.False(banner.IsShown);
        // The suppressed item's date is still saved, so it counts as seen even though nothing is
        // shown.
        Assert.Equal(date, Setting("OpenVK.Notifications.LastDate"));
    }

    [Fact]
    public void AServerFailureGivesFalseAndTheNextPollStillRuns()
    {
        Baseline();
        Post("like", 1);
        object cursor = Setting("OpenVK.Notifications.LastFetchId");
        // A bad cursor and then a wrong server path each make a poll fail; the real cursor is
        // restored between them.
        IsolatedStorageSettings.ApplicationSettings["OpenVK.Notifications.LastFetchId." + user] = "not-a-cursor";
        Assert.False(Poll());
        IsolatedStorageSettings.ApplicationSettings["OpenVK.Notifications.LastFetchId." + user] = cursor;
        state.ServerUrl = Url + "/missing";
        Assert.False(Poll());

        state.ServerUrl = Url;
        // The like posted before the failures is still delivered, so failed polls did not advance
        // the saved position.
        Assert.True(Poll());
        Assert.Equal("Ivan Petrov", banner.Title);
    }

    /// <summary>
    /// Cases cover a negative actor id (group 15), a parent object, a feedback array with owner_id,
    /// and a feedback object with from_id. An unknown actor gives the generic OpenVK title and
    /// text.
    /// </summary>
    [Theory]
    [InlineData(-15, "", "OpenVK News", "Sent you a gift")]
    [InlineData(0, ",\"parent\":{\"id\":15,\"name\":\"OpenVK News\"}", "OpenVK News", "Sent you a gift")]
    [InlineData(0, ",\"feedback\":[{\"owner_id\":2}]", "Anna Sokolova", "Sent you a gift")]
    [InlineData(0, ",\"feedback\":{\"from_id\":1}", "Ivan Petrov", "Sent you a gift")]
    [InlineData(999, "", "OpenVK", "New notification: poll_vote")]
    public void TheTitleFallsBackFromTheActorToItsGroupThenToOpenVK(long actorId, string extra, string title, string text)
    {
        Baseline();
        // The event type is picked from the expected text.
        Post(text.StartsWith("New") ? "poll_vote" : "gift", actorId, extra);
        Assert.True(Poll());
        Assert.Equal(title, banner.Title);
        Assert.Equal(text, banner.Text);
        if (title == "OpenVK")
            Assert.Equal("/Resources/New/NotificationVK.png", banner.Image);
    }
}
