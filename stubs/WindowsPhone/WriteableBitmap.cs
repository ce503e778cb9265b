// Stand-in for the phone platform's bitmap (System.Windows.Media.Imaging.WriteableBitmap): its size
// and its pixels, packed 32-bit ARGB, row by row.
namespace System.Windows.Media.Imaging
{
    public class WriteableBitmap
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Pixels = new int[pixelWidth * pixelHeight];
        }

        public int PixelWidth { get; private set; }

        public int PixelHeight { get; private set; }

        public int[] Pixels { get; private set; }
    }
}
