/*
 * Fetches notifications from the server named in the app's global state on a pool thread, then
 * hands the parsed NotificationData, or a Failed result, to the caller's callback.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SolneLin.Common.Backend.DataObjects;
using SolneLin.Common.Library;
using SolneLin.Common.Utils;

namespace SolneLin.Common.Backend
{
    public class NewsFeedService
    {
        private static readonly HttpClient Client = new HttpClient();

        public static NewsFeedService Current { get; } = new NewsFeedService();

        /// <summary>
        /// Asks the OpenVK instance for the notifications after lastId without blocking the caller.
        /// Any network, status, error-body or JSON failure calls back with Failed and no data.
        /// </summary>
        public void FetchNotifications(string lastId, Action<BackendResult<NotificationData, ResultCode>> callback)
        {
            // The callback runs on this pool thread, not the UI thread; Execute.ExecuteOnUIThread
            // can move UI work back.
            Task.Run(async delegate
            {
                BackendResult<NotificationData, ResultCode> result = new BackendResult<NotificationData, ResultCode> { ResultCode = ResultCode.Failed };
                try
                {
                    GlobalState state = AppGlobalStateManager.Current.GlobalState;
                    // TrimEnd leaves a single slash before method/ when ServerUrl ends with one. A
                    // null lastId makes EscapeDataString throw, which ends as Failed, while a null
                    // token is sent as empty.
                    string url = state.ServerUrl.TrimEnd('/') + "/method/notifications.get?last_id=" + Uri.EscapeDataString(lastId) + "&access_token=" + Uri.EscapeDataString(state.AccessToken ?? "");
                    JObject body = JObject.Parse(await Client.GetStringAsync(url));
                    // A body with an error key, or whose response is missing or not an object,
                    // leaves the result Failed without throwing.
                    if (body["error"] == null && body["response"] is JObject response)
                    {
                        result.ResultData = response.ToObject<NotificationData>();
                        result.ResultCode = ResultCode.Succeeded;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("notifications.get failed", ex);
                }
                // Called exactly once per fetch, after the catch, so failures still reach the
                // caller.
                callback(result);
            });
        }
    }
}
