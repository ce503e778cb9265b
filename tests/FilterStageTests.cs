/*
 * Exercises FilterStage end to end on this project's SharpDX classes, whose sprite draw copies
 * pixels unchanged, so every filter must give back its input. FilterStage is static and runs one
 * job at a time, so each test waits for IsRendering to drop before its next call.
 */
using System;
using System.Threading;
using System.Windows.Media.Imaging;
using SharpDX.Toolkit.Graphics;
using VKCamera.Common;
using Xunit;

public class FilterStageTests
{
    private static WriteableBitmap Bitmap()
    {
        // Six distinct pixels, 0xFF102030 to 0xFF102035, so a moved or dropped pixel changes the
        // result.
        WriteableBitmap bitmap = new WriteableBitmap(3, 2);
        for (int i = 0; i < bitmap.Pixels.Length; i++)
            bitmap.Pixels[i] = unchecked((int)0xFF102030) + i;
        return bitmap;
    }

    /// <summary>
    /// Runs one job to its end and returns the error it reported, if any.
    /// </summary>
    private static FilterError? Run(WriteableBitmap bitmap, string key, Filter filter, Action<WriteableBitmap> done)
    {
        FilterError? error = null;
        // ApplyFilter returns true when it takes the job; the wait then gives the job ten seconds
        // to finish.
        Assert.True(FilterStage.ApplyFilter(bitmap, key, filter, done, e => error = e));
        Assert.True(SpinWait.SpinUntil(() => !FilterStage.IsRendering, 10000));
        return error;
    }

    [Fact]
    public void EveryFilterHandsDoneTheSameBitmapWithTheRenderedPixels()
    {
        foreach (Filter filter in Enum.GetValues(typeof(Filter)))
        {
            WriteableBitmap bitmap = Bitmap(), result = null;
            int[] source = (int[])bitmap.Pixels.Clone();
            Assert.Null(Run(bitmap, "every-" + filter, filter, b => result = b));
            // done receives the very bitmap passed in, refilled in place, and its pixels match the
            // copy taken before the run.
            Assert.Same(bitmap, result);
            Assert.Equal(source, result.Pixels);
        }
    }

    [Fact]
    public void ZariaTableReachesItsEffectParameter()
    {
        Assert.Null(Run(Bitmap(), "zaria", Filter.Zaria, b => { }));
        // LastEffect exposes what the last drawn batch bound; the Zaria table arrives under
        // zaria_map as a 256 x 3 texture.
        Texture2D map = SpriteBatch.LastEffect.Parameters["zaria_map"].GetResource<Texture2D>();
        Assert.Equal(256, map.Width);
        Assert.Equal(3, map.Height);
        int[] data = new int[256 * 3];
        map.GetData(data);
        Assert.Equal(-15329760, data[0]);
        Assert.Equal(-15329538, data[767]);
    }

    [Fact]
    public void FailuresReachTheErrorCallback()
    {
        // Both a null bitmap and a throwing done callback are reported through the error callback
        // rather than thrown.
        Assert.Equal(FilterError.TextureLoad, Run(null, "null-bitmap", Filter.Normal, b => { }));
        Assert.Equal(FilterError.CallbackInvoke, Run(Bitmap(), "throwing-done", Filter.Normal, b => { throw new InvalidOperationException(); }));
    }

    [Fact]
    public void BadArgumentsThrowAndABusyStageRefuses()
    {
        // A null key or a null done throws at once; a null error callback is accepted.
        Assert.Throws<ArgumentException>(() => FilterStage.ApplyFilter(Bitmap(), null, Filter.Normal, b => { }, null));
        Assert.Throws<ArgumentException>(() => FilterStage.ApplyFilter(Bitmap(), "no-done", Filter.Normal, null, null));

        ManualResetEventSlim release = new ManualResetEventSlim();
        // done blocks on release and keeps the stage busy, so a second job and Clear are both
        // refused until release is set.
        Assert.True(FilterStage.ApplyFilter(Bitmap(), "busy", Filter.Normal, b => release.Wait(), null));
        Assert.False(FilterStage.ApplyFilter(Bitmap(), "busy", Filter.Normal, b => { }, null));
        Assert.False(FilterStage.Clear());
        release.Set();
        Assert.True(SpinWait.SpinUntil(() => !FilterStage.IsRendering, 10000));
    }

    [Fact]
    public void CreateKeyAndNeedSourceFollowTheLoadedPicture()
    {
        Assert.Equal("a_640x480[1,2,_0]", FilterStage.CreateKey("a", 640, 480, new[] { 1, 2 }, true));
        Assert.Equal("640x480[0_1]", FilterStage.CreateKey(null, 640, 480, null, false));

        Assert.Null(Run(Bitmap(), "loaded", Filter.Normal, b => { }));
        // NeedSource is false only for the key of the picture just loaded.
        Assert.False(FilterStage.NeedSource("loaded"));
        Assert.True(FilterStage.NeedSource("other"));
    }

    [Fact]
    public void ClearThenApplyFilterStartsAfresh()
    {
        Assert.Null(Run(Bitmap(), "before-clear", Filter.Zaria, b => { }));
        // Clear is accepted once the stage is idle and forgets the loaded picture, so NeedSource
        // is true again for its key.
        Assert.True(FilterStage.Clear());
        Assert.True(SpinWait.SpinUntil(() => !FilterStage.IsRendering, 10000));
        Assert.True(FilterStage.NeedSource("before-clear"));

        WriteableBitmap bitmap = Bitmap(), result = null;
        Assert.Null(Run(bitmap, "before-clear", Filter.Zaria, b => result = b));
        // Compared with a fresh Bitmap because the source was refilled in place; a run after Clear
        // still yields the input.
        Assert.Equal(Bitmap().Pixels, result.Pixels);
    }
}
