using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolneLin.Common.Backend.DataObjects
{
    public class Notification
    {
        public string type { get; set; }

        /// <summary>
        /// Unix seconds.
        /// </summary>
        [JsonProperty("date")]
        public int Date { get; set; }

        /// <summary>
        /// Negative for a group.
        /// </summary>
        public long actor_id { get; set; }

        public JToken feedback { get; set; }

        public JToken parent { get; set; }

        /// <summary>
        /// A type string that NotificationType lacks gives unknown.
        /// </summary>
        [JsonIgnore]
        public NotificationType NotType
        {
            get { return type != null && Enum.IsDefined(typeof(NotificationType), type) ? (NotificationType)Enum.Parse(typeof(NotificationType), type) : NotificationType.unknown; }
        }

        [JsonIgnore]
        public object ParsedFeedback
        {
            get { return Parse(feedback); }
        }

        [JsonIgnore]
        public object ParsedParent
        {
            get { return Parse(parent); }
        }

        /// <summary>
        /// Reads feedback or parent by its shape: an array of owners, a comment, a user or a group.
        /// </summary>
        private static object Parse(JToken token)
        {
            if (token is JArray)
                return token.ToObject<List<FeedbackUser>>();
            JObject item = token as JObject;
            if (item == null)
                return null;
            if (item["from_id"] != null)
                return item.ToObject<Comment>();
            if (item["uid"] != null)
                return item.ToObject<User>();
            if (item["id"] != null && item["name"] != null)
                return item.ToObject<Group>();
            return null;
        }
    }
}
