/*
 * Holds one profile from a notifications response, plus display helpers built from its fields.
 */
namespace SolneLin.Common.Backend.DataObjects
{
    public class User
    {
        public long uid { get; set; }

        public string first_name { get; set; }

        public string last_name { get; set; }

        public string photo_50 { get; set; }

        public string Name
        {
            // Null parts count as empty and Trim drops the spare space: first_name "A" with
            // last_name null gives "A", and both null give an empty string.
            get { return (first_name + " " + last_name).Trim(); }
        }

        public string UiAvatarSmall
        {
            get { return photo_50; }
        }
    }
}
