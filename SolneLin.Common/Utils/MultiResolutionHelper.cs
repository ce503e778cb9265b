using System.IO;

namespace SolneLin.Common.Utils
{
    public class MultiResolutionHelper
    {
        public static MultiResolutionHelper Instance { get; } = new MultiResolutionHelper();

        /// <summary>
        /// The screen's scale factor in percent, set by the app: 100 (WVGA), 150 (720p) or 160 (WXGA).
        /// </summary>
        public int ScaleFactor { get; set; } = 100;

        /// <summary>
        /// The asset's path for the current resolution: "/a/b.png" becomes "/a/b.screen-WXGA.png" at
        /// 160, and stays as it is at the base resolution. A path that is not full is put in folder.
        /// </summary>
        public string AppendResolutionSuffix(string path, bool isFullPath, string folder)
        {
            if (!isFullPath)
                path = folder + path;
            string suffix = ScaleFactor == 150 ? ".screen-720p" : ScaleFactor == 160 ? ".screen-WXGA" : "";
            return path.Substring(0, path.Length - Path.GetExtension(path).Length) + suffix + Path.GetExtension(path);
        }
    }
}
