/*
 * NewsFeedService fills this from the notifications.get response object by key name; the lists
 * start empty, so an absent key leaves an empty list, not null.
 */
using System.Collections.Generic;

namespace SolneLin.Common.Backend.DataObjects
{
    public class NotificationData
    {
        public List<Notification> items { get; set; } = new List<Notification>();

        public List<User> profiles { get; set; } = new List<User>();

        public List<Group> groups { get; set; } = new List<Group>();

        public string new_lastId { get; set; }

        public string next_last_id { get; set; }
    }
}
