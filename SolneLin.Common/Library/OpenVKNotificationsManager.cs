/*
 * Polls the backend for new notifications for the logged-in user and turns the newest relevant one
 * into either a system toast (background) or an in-app popup (foreground). Two per-user values in
 * isolated storage carry state between polls: a fetch cursor passed to the service and the highest
 * notification date already handled. The first poll only establishes the cursor and baseline date
 * without alerting. Later polls go through ProcessResult, which filters by the user's push
 * settings, builds title, text and avatar from the response's profiles and groups, and advances
 * the stored date. A static flag keeps overlapping polls from running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.IsolatedStorage;
using System.Linq;
using Microsoft.Devices;
using Microsoft.Phone.Shell;
using SolneLin.Common.Backend;
using SolneLin.Common.Backend.DataObjects;
using SolneLin.Common.Framework;
using SolneLin.Common.UC;
using SolneLin.Common.Utils;

namespace SolneLin.Common.Library
{
    public static class OpenVKNotificationsManager
    {
        /// <summary>
        /// Base storage key for the newest notification date already handled; GetUserKey appends
        /// the user id.
        /// </summary>
        private const string LastDateKey = "OpenVK.Notifications.LastDate";

        /// <summary>
        /// Base storage key for the cursor sent to FetchNotifications; also made per-user by
        /// GetUserKey.
        /// </summary>
        private const string LastFetchIdKey = "OpenVK.Notifications.LastFetchId";

        /// <summary>
        /// Set while a fetch is outstanding so a second CheckForUpdates call returns at once
        /// instead of starting a parallel poll.
        /// </summary>
        private static bool _isChecking;

        /// <summary>
        /// Convenience overload for callers that only need to know the poll finished; the
        /// hasUpdates flag is dropped.
        /// </summary>
        public static void CheckForUpdates(bool background, Action completed)
        {
            CheckForUpdates(background, delegate(bool hasUpdates)
            {
                if (completed != null)
                    completed();
            });
        }

        /// <summary>
        /// Reports false immediately, without any request, when a poll is already running or no
        /// user is logged in (id 0).
        /// </summary>
        public static void CheckForUpdates(bool background, Action<bool> completed)
        {
            if (_isChecking || AppGlobalStateManager.Current.LoggedInUserId == 0L)
            {
                if (completed != null)
                    completed(false);
                return;
            }
            _isChecking = true;
            // A missing or blank stored cursor means this user has never been polled, so the
            // result is used only to set a baseline.
            string fetchId = ReadLastFetchId();
            bool establishingCursor = string.IsNullOrWhiteSpace(fetchId);
            if (establishingCursor)
            {
                // Seeds the request with a cursor built from the current time, since there is no
                // server-issued cursor yet.
                fetchId = CreateInitialFetchId();
            }
            NewsFeedService.Current.FetchNotifications(fetchId, delegate(BackendResult<NotificationData, ResultCode> res)
            {
                bool hasUpdates = false;
                try
                {
                    if (res.ResultCode == ResultCode.Succeeded && res.ResultData != null)
                    {
                        NotificationData resultData = res.ResultData;
                        // Prefers new_lastId and falls back to next_last_id; if both are blank the
                        // old cursor stays stored and is reused next time.
                        string nextFetchId = (!string.IsNullOrWhiteSpace(resultData.new_lastId)) ? resultData.new_lastId : resultData.next_last_id;
                        if (!string.IsNullOrWhiteSpace(nextFetchId))
                        {
                            SaveLastFetchId(nextFetchId);
                        }
                        // On the first poll the newest date is recorded but nothing is shown and
                        // hasUpdates stays false, so existing notifications don't alert.
                        if (establishingCursor)
                        {
                            if (resultData.items != null && resultData.items.Count > 0)
                            {
                                SaveLastDate(resultData.items.Max((Notification n) => n.Date));
                            }
                        }
                        else
                        {
                            hasUpdates = ProcessResult(resultData, background);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while handling the response is logged and treated as no updates.
                    Logger.Instance.Error("OpenVK notification polling failed", ex);
                }
                finally
                {
                    // Runs on every response path so the guard is released and completed is called
                    // exactly once per request.
                    _isChecking = false;
                    if (completed != null)
                    {
                        completed(hasUpdates);
                    }
                }
            });
        }

        /// <summary>
        /// Returns true whenever the response holds items newer than the stored date, even if no
        /// toast ends up shown; the stored date is advanced except where the in-app popup control
        /// is missing.
        /// </summary>
        private static bool ProcessResult(NotificationData data, bool background)
        {
            if (data.items == null || data.items.Count == 0)
            {
                return false;
            }
            int maxDate = data.items.Max((Notification n) => n.Date);
            int previousDate = ReadLastDate();
            // A stored date of 0 means no baseline yet, so the newest date is saved and nothing is
            // reported.
            if (previousDate == 0)
            {
                SaveLastDate(maxDate);
                return false;
            }
            if (maxDate <= previousDate)
            {
                return false;
            }
            // Picks the newest unseen item whose type the user allows. Example: stored 100, item
            // dates 90, 120, 150; candidates are 150 then 120, and if 150's type is disabled the
            // 120 item is shown, after which 150 is saved.
            Notification notification = data.items.Where((Notification n) => n.Date > previousDate).OrderByDescending((Notification n) => n.Date).FirstOrDefault((Notification n) => IsEnabledByUser(n.NotType));
            // With no allowed item, push disabled, or push blocked until a future time, the items
            // are marked seen silently but still reported as updates.
            if (notification == null || !AppGlobalStateManager.Current.GlobalState.PushNotificationsEnabled || AppGlobalStateManager.Current.GlobalState.PushNotificationsBlockedUntil >= DateTime.UtcNow)
            {
                SaveLastDate(maxDate);
                return true;
            }
            // In the foreground, disabled in-app notifications mark items seen; a missing popup
            // control leaves the date unchanged so the same items are reconsidered on the next
            // poll.
            if (!background && (!AppGlobalStateManager.Current.GlobalState.NotificationsEnabled || AppNotificationUC.Instance == null))
            {
                if (!AppGlobalStateManager.Current.GlobalState.NotificationsEnabled)
                    SaveLastDate(maxDate);
                return true;
            }
            BuildDisplayData(notification, data, out var title, out var text, out var image);
            if (background)
            {
                ShowSystemToast(notification, title, text);
            }
            else
            {
                ShowInAppToast(notification, title, text, image);
            }
            // Saved only after showing, so the same items do not produce another toast.
            SaveLastDate(maxDate);
            return true;
        }

        /// <summary>
        /// Maps each notification type to its push setting flag; types not listed here are always
        /// allowed.
        /// </summary>
        private static bool IsEnabledByUser(NotificationType type)
        {
            PushSettings pushSettings = AppGlobalStateManager.Current.GlobalState.PushSettings;
            switch (type)
            {
                case NotificationType.like:
                case NotificationType.like_comment:
                case NotificationType.like_photo:
                case NotificationType.like_video:
                case NotificationType.like_comment_photo:
                case NotificationType.like_comment_topic:
                case NotificationType.like_comment_video:
                    return pushSettings.like;
                case NotificationType.post:
                case NotificationType.photo:
                case NotificationType.video:
                    return pushSettings.repost;
                case NotificationType.comment_post:
                case NotificationType.comment_photo:
                case NotificationType.comment_video:
                    return pushSettings.comment;
                case NotificationType.mention:
                case NotificationType.mention_comments:
                case NotificationType.mention_comment_photo:
                case NotificationType.mention_comment_video:
                    return pushSettings.mention;
                case NotificationType.reply_comment:
                case NotificationType.reply_comment_photo:
                case NotificationType.reply_comment_video:
                case NotificationType.reply_topic:
                case NotificationType.reply_comment_market:
                    return pushSettings.reply;
                case NotificationType.follow:
                case NotificationType.friend_accepted:
                    return pushSettings.friend;
                case NotificationType.wall:
                case NotificationType.wall_publish:
                    return pushSettings.wall_post;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Resolves who caused the notification and fills the toast fields, falling back from user
        /// to group to fixed defaults.
        /// </summary>
        private static void BuildDisplayData(Notification notification, NotificationData data, out string title, out string text, out string image)
        {
            User user = FindActor(notification, data);
            Group group = null;
            // A negative actor_id denotes a group, looked up in the response by its negated id.
            if (notification.actor_id < 0)
            {
                group = data.groups.FirstOrDefault((Group g) => g.id == -notification.actor_id);
            }
            if (group == null)
            {
                group = (notification.ParsedParent as Group);
            }
            // A user whose name is blank falls through to the group name, then to a fixed title.
            title = (((user != null) && !string.IsNullOrWhiteSpace(user.Name)) ? user.Name : ((group != null && !string.IsNullOrWhiteSpace(group.name)) ? group.name : "OpenVK"));
            // Unlike the title, the image uses the user's avatar whenever a user was found, even
            // one with a blank name; otherwise the group's, then a bundled icon with a resolution
            // suffix.
            image = ((user != null) ? user.UiAvatarSmall : ((group != null) ? group.UiAvatarSmall : MultiResolutionHelper.Instance.AppendResolutionSuffix("/Resources/New/NotificationVK.png", true, "")));
            text = GetNotificationText(notification);
        }

        /// <summary>
        /// Tries, in order: a profile matching actor_id, a User parsed as feedback or parent, the
        /// first feedback user's owner, then the comment author; returns null if none match.
        /// </summary>
        private static User FindActor(Notification notification, NotificationData data)
        {
            if (notification.actor_id != 0L)
            {
                User user = data.profiles.FirstOrDefault((User u) => u.uid == notification.actor_id);
                if (user != null)
                {
                    return user;
                }
            }
            User linkedUser = (notification.ParsedFeedback as User) ?? (notification.ParsedParent as User);
            if (linkedUser != null)
            {
                return linkedUser;
            }
            if (notification.ParsedFeedback is List<FeedbackUser> feedbackUsers && feedbackUsers.Count > 0)
            {
                // Only the first feedback user is used, and only if that owner appears in the
                // response's profiles.
                return data.profiles.FirstOrDefault((User u) => u.uid == feedbackUsers[0].owner_id);
            }
            if (notification.ParsedFeedback is Comment comment)
            {
                return data.profiles.FirstOrDefault((User u) => u.uid == comment.from_id);
            }
            return null;
        }

        private static string GetNotificationText(Notification notification)
        {
            // Russian text is chosen only when the UI culture's two-letter code is "ru"; every
            // other culture gets English.
            bool russian = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru";
            switch (notification.NotType)
            {
                case NotificationType.like:
                    return russian ? "Отметил(а) вашу запись" : "Liked your post";
                case NotificationType.like_photo:
                    return russian ? "Отметил(а) ваше фото" : "Liked your photo";
                case NotificationType.like_video:
                    return russian ? "Отметил(а) ваше видео" : "Liked your video";
                case NotificationType.like_comment:
                case NotificationType.like_comment_photo:
                case NotificationType.like_comment_topic:
                case NotificationType.like_comment_video:
                    return russian ? "Отметил(а) ваш комментарий" : "Liked your comment";
                case NotificationType.post:
                    return russian ? "Поделился(ась) вашей записью" : "Shared your post";
                case NotificationType.photo:
                    return russian ? "Поделился(ась) вашим фото" : "Shared your photo";
                case NotificationType.video:
                    return russian ? "Поделился(ась) вашим видео" : "Shared your video";
                case NotificationType.comment_post:
                    return russian ? "Прокомментировал(а) вашу запись" : "Commented on your post";
                case NotificationType.comment_photo:
                    return russian ? "Прокомментировал(а) ваше фото" : "Commented on your photo";
                case NotificationType.comment_video:
                    return russian ? "Прокомментировал(а) ваше видео" : "Commented on your video";
                case NotificationType.mention:
                    return russian ? "Упомянул(а) вас в записи" : "Mentioned you in a post";
                case NotificationType.mention_comments:
                case NotificationType.mention_comment_photo:
                case NotificationType.mention_comment_video:
                    return russian ? "Упомянул(а) вас в комментарии" : "Mentioned you in a comment";
                case NotificationType.reply_comment:
                case NotificationType.reply_comment_photo:
                case NotificationType.reply_comment_video:
                case NotificationType.reply_topic:
                case NotificationType.reply_comment_market:
                    return russian ? "Ответил(а) на ваш комментарий" : "Replied to your comment";
                case NotificationType.wall:
                case NotificationType.wall_publish:
                    return russian ? "Опубликовал(а) запись на вашей стене" : "Posted on your wall";
                case NotificationType.follow:
                    return russian ? "Подписался(ась) на вас" : "Followed you";
                case NotificationType.friend_accepted:
                    return russian ? "Принял(а) заявку в друзья" : "Accepted your friend request";
                case NotificationType.gift:
                    return russian ? "Отправил(а) вам подарок" : "Sent you a gift";
                case NotificationType.vkv_transtf:
                    return russian ? "Перевёл(а) вам голоса" : "Sent you voices";
                case NotificationType.promote:
                    return russian ? "Повысил(а) ваш рейтинг" : "Increased your rating";
                case NotificationType.makeAdmin:
                    return russian ? "Вы назначены администратором" : "You were made an administrator";
                case NotificationType.subscribe_wall:
                    return russian ? "Новая запись в сообществе" : "New post in a community";
                case NotificationType.businessNotifyIncomingTransferCreated:
                    return russian ? "Вам отправили перевод" : "Sent you a transfer";
                case NotificationType.businessNotifyReceivingTransferOk:
                    return russian ? "Ваш перевод принят" : "Accepted your transfer";
                case NotificationType.businessNotifyReceivingTransferError:
                    return russian ? "Ваш перевод отклонён" : "Declined your transfer";
                default:
                    {
                        // Unknown types show the raw type string, or "unknown" when that is blank.
                        string text = string.IsNullOrWhiteSpace(notification.type) ? "unknown" : notification.type;
                        return russian ? ("Новое уведомление: " + text) : ("New notification: " + text);
                    }
            }
        }

        /// <summary>
        /// Marshals to the UI thread because the popup control and vibration must be touched there.
        /// </summary>
        private static void ShowInAppToast(Notification notification, string title, string text, string image)
        {
            Execute.ExecuteOnUIThread(delegate
            {
                // Checked again after dispatch because the control may have gone away since
                // ProcessResult checked it.
                if (AppNotificationUC.Instance != null)
                {
                    AppNotificationUC.Instance.ShowAndHideLater(image, title, text, delegate
                    {
                        NavigateToNotification(notification);
                    }, null);
                }
                // Vibration runs even when the popup control is gone, as long as the user enabled
                // vibrations.
                if (AppGlobalStateManager.Current.GlobalState.VibrationsEnabled)
                {
                    VibrateController.Default.Start(TimeSpan.FromMilliseconds(100.0));
                }
            });
        }

        /// <summary>
        /// The toast's navigation target mirrors NavigateToNotification: the gifts page for gifts,
        /// the feedback page for everything else.
        /// </summary>
        private static void ShowSystemToast(Notification notification, string title, string text)
        {
            ShellToast shellToast = new ShellToast();
            shellToast.Title = title;
            shellToast.Content = text;
            // The gifts page gets the logged-in user's id and empty name parameters, matching the
            // empty names passed to NavigateToGifts.
            string relativeUri = (notification.NotType == NotificationType.gift) ? $"/SolneLin.Common;component/Gifts/Views/GiftsPage.xaml?UserId={AppGlobalStateManager.Current.LoggedInUserId}&FirstName=&FirstNameGen=" : "/SolneLin.Common;component/FeedbackPage.xaml";
            shellToast.NavigationUri = new Uri(relativeUri, UriKind.Relative);
            shellToast.Show();
        }

        /// <summary>
        /// Invoked when the in-app popup is tapped.
        /// </summary>
        private static void NavigateToNotification(Notification notification)
        {
            if (notification.NotType == NotificationType.gift)
            {
                Navigator.Current.NavigateToGifts(AppGlobalStateManager.Current.LoggedInUserId, "", "");
                return;
            }
            Navigator.Current.NavigateToFeedback();
        }

        /// <summary>
        /// Returns 0 when nothing is stored or the value is not an int, which ProcessResult treats
        /// as no baseline.
        /// </summary>
        private static int ReadLastDate()
        {
            object value;
            if (IsolatedStorageSettings.ApplicationSettings.TryGetValue(GetUserKey(LastDateKey), out value) && value is int)
            {
                return (int)value;
            }
            return 0;
        }

        private static void SaveLastDate(int value)
        {
            IsolatedStorageSettings.ApplicationSettings[GetUserKey(LastDateKey)] = value;
            // Saved right away so the handled date survives the app being closed before settings
            // are flushed.
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// Returns null when the key is missing or holds a non-string, which CheckForUpdates treats
        /// as a first poll.
        /// </summary>
        private static string ReadLastFetchId()
        {
            object value;
            if (IsolatedStorageSettings.ApplicationSettings.TryGetValue(GetUserKey(LastFetchIdKey), out value))
            {
                return value as string;
            }
            return null;
        }

        /// <summary>
        /// Milliseconds since the Unix epoch followed by "-0"; for example 1500 ms after the epoch
        /// gives "1500-0".
        /// </summary>
        private static string CreateInitialFetchId()
        {
            long milliseconds = (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds;
            return milliseconds.ToString(CultureInfo.InvariantCulture) + "-0";
        }

        private static void SaveLastFetchId(string value)
        {
            IsolatedStorageSettings.ApplicationSettings[GetUserKey(LastFetchIdKey)] = value;
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// Appends the user id so each account keeps its own cursor and date, e.g. base key plus
        /// ".42" for user 42.
        /// </summary>
        private static string GetUserKey(string key)
        {
            return key + "." + AppGlobalStateManager.Current.LoggedInUserId;
        }
    }
}
