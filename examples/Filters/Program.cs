/*
 * Starts one FilterStage job and blocks the main thread until either callback fires, then clears
 * the stage once it is idle.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Media.Imaging;
using VKCamera.Common;

// Runs one filter over a small bitmap: a row of the ARGB hex pixels given after the filter name,
// or a 4 x 2 gradient, and prints the result.
class Program
{
    static int Main(string[] args)
    {
        // IsDefined is case-sensitive, so "zaria" is refused with exit code 1.
        if (args.Length == 0 || !Enum.IsDefined(typeof(Filter), args[0]))
        {
            Console.WriteLine("Unknown filter; use one of: " + string.Join(", ", Enum.GetNames(typeof(Filter))));
            return 1;
        }

        Filter filter = (Filter)Enum.Parse(typeof(Filter), args[0]);
        // Example: "Zaria FF0000FF FF00FF00" gives a 2 x 1 bitmap; no pixel arguments give 4 x 2.
        WriteableBitmap bitmap = new WriteableBitmap(args.Length > 1 ? args.Length - 1 : 4, args.Length > 1 ? 1 : 2);
        for (int i = 0; i < bitmap.Pixels.Length; i++)
            bitmap.Pixels[i] = args.Length > 1 ? (int)uint.Parse(args[i + 1], NumberStyles.HexNumber) : unchecked((int)0xFF000000) | (i * 0x202020);

        ManualResetEvent finished = new ManualResetEvent(false);
        FilterStage.ApplyFilter(bitmap, "example", filter,
            result =>
            {
                Console.WriteLine(filter + ": " + string.Join(" ", Array.ConvertAll(result.Pixels, p => p.ToString("X8"))));
                finished.Set();
            },
            error =>
            {
                Console.WriteLine("FilterError: " + error);
                finished.Set();
            });
        finished.WaitOne();

        // Clear is refused while a job renders (the tests see it return false), so this wait comes
        // before it.
        SpinWait.SpinUntil(() => !FilterStage.IsRendering);
        FilterStage.Clear();
        SpinWait.SpinUntil(() => !FilterStage.IsRendering);
        Console.WriteLine("Cleared");
        return 0;
    }
}
