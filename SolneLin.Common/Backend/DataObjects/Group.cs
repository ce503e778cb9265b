/*
 * Holds one group as NewsFeedService reads it from the groups of a notifications response;
 * UiAvatarSmall only returns photo_50.
 */
namespace SolneLin.Common.Backend.DataObjects
{
    public class Group
    {
        public long id { get; set; }

        public string name { get; set; }

        public string photo_50 { get; set; }

        public string UiAvatarSmall
        {
            get { return photo_50; }
        }
    }
}
