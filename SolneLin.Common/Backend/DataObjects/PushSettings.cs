namespace SolneLin.Common.Backend.DataObjects
{
    /// <summary>
    /// Which kinds of notification may alert; all on by default.
    /// </summary>
    public class PushSettings
    {
        public bool like { get; set; } = true;

        public bool repost { get; set; } = true;

        public bool comment { get; set; } = true;

        public bool mention { get; set; } = true;

        public bool reply { get; set; } = true;

        public bool friend { get; set; } = true;

        public bool wall_post { get; set; } = true;
    }
}
