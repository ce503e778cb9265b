namespace VKCamera.Common
{
    /// <summary>
    /// Raw lookup-table data for a filter: a packed int array plus the dimensions and name it is
    /// uploaded under.
    /// </summary>
    class FilterResource
    {
        public int[] data;
        public int width;
        public int height;
        public string name;

        /// <summary>
        /// The array is stored as given, not copied, so the caller must not change it afterwards.
        /// width times height should equal d.Length.
        /// </summary>
        public FilterResource(int w, int h, string n, int[] d)
        {
            width = w;
            height = h;
            data = d;
            name = n;
        }
    }
}
