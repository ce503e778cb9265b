// Stand-in for an OpenVK instance, which this project can't have: it serves notifications.get from
// the profiles and groups of a data file and the notifications posted to /events while it runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace OpenVKServer
{
    /// <summary>
    /// Each request is handled under one lock, so posts and reads never interleave. Ids rise
    /// strictly, with seq counting events within one millisecond even if the clock steps back, and
    /// a read returns only events after last_id, so 0-0 returns all. access_token is never read, so
    /// any token is accepted, unlike a real instance.
    /// </summary>
    public class Server
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly JObject data;
        private readonly List<KeyValuePair<long[], JObject>> notifications = new List<KeyValuePair<long[], JObject>>();
        private long[] lastId = { 0, 0 };

        /// <summary>
        /// Listens on 127.0.0.1 at port; the data file holds "profiles" and "groups".
        /// </summary>
        public Server(int port, string dataFile)
        {
            data = JObject.Parse(File.ReadAllText(dataFile));
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            new Server(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("OpenVK server stand-in on http://127.0.0.1:" + args[0] + "/");
            Task.Delay(-1).Wait();
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async delegate
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Handle(context);
                }
            });
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            JObject body;
            lock (notifications)
            {
                if (path == "/events" && context.Request.HttpMethod == "POST")
                    body = AddEvent(new StreamReader(context.Request.InputStream).ReadToEnd());
                else if (path == "/method/notifications.get")
                    body = GetNotifications(context.Request.QueryString["last_id"]);
                else
                    body = null;
            }
            context.Response.StatusCode = body == null ? 404 : 200;
            context.Response.ContentType = "application/json";
            byte[] bytes = Encoding.UTF8.GetBytes((body == null ? "{}" : body.ToString()) + "\n");
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Keeps one notification under the next stream id, "&lt;unix ms&gt;-&lt;seq&gt;".
        /// </summary>
        private JObject AddEvent(string json)
        {
            JObject notification;
            try
            {
                notification = JObject.Parse(json);
            }
            catch (Exception)
            {
                return Error("Body is not a JSON object");
            }
            long ms = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), lastId[0]);
            lastId = new[] { ms, ms == lastId[0] ? lastId[1] + 1 : 0 };
            notifications.Add(new KeyValuePair<long[], JObject>(lastId, notification));
            return new JObject { ["id"] = Format(lastId) };
        }

        private JObject GetNotifications(string lastIdText)
        {
            string[] parts = (lastIdText ?? "").Split('-');
            long ms, seq;
            if (parts.Length != 2 || !long.TryParse(parts[0], out ms) || !long.TryParse(parts[1], out seq))
                return Error("last_id must be <unix ms>-<seq>");
            List<KeyValuePair<long[], JObject>> newer = notifications.Where(n => n.Key[0] > ms || (n.Key[0] == ms && n.Key[1] > seq)).ToList();
            string newest = newer.Count > 0 ? Format(newer.Last().Key) : null;
            JObject response = new JObject
            {
                ["items"] = new JArray(newer.Select(n => n.Value)),
                ["profiles"] = data["profiles"] ?? new JArray(),
                ["groups"] = data["groups"] ?? new JArray(),
                ["next_last_id"] = newest ?? lastIdText
            };
            if (newest != null)
                response["new_lastId"] = newest;
            return new JObject { ["response"] = response };
        }

        private static string Format(long[] id)
        {
            return id[0] + "-" + id[1];
        }

        private static JObject Error(string message)
        {
            return new JObject { ["error"] = new JObject { ["error_code"] = 100, ["error_msg"] = message } };
        }
    }
}
