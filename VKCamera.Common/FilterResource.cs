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
        /// width times height should equal data.Length.
        /// </summary>
        public FilterResource(int width, int height, string name, int[] data)
        {
            this.width = width;
            this.height = height;
            this.data = data;
            this.name = name;
        }
    }
}
