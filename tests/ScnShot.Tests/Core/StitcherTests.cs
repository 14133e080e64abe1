/*
 * Tests ScrollingStitcher on synthetic scroll frames cut from a seeded random page, so every frame
 * is reproducible and rows differ enough to match uniquely. Window builds the frame seen at a
 * given scroll offset. Tests compare frames, find the offset between two frames, and stitch a
 * sequence back into one image. The result is then compared pixel by pixel with Page.
 */
using ScnShot.Core.Capturing;
using SkiaSharp;
using Xunit;

namespace ScnShot.Tests.Core;

/// <summary>
/// A tall page of seeded random noise is cut into overlapping windows, as if captured while scrolling.
/// </summary>
public class StitcherTests
{
    /// <summary>
    /// Frames are 200 rows tall and each scroll step is 70, so consecutive frames overlap by 130
    /// rows.
    /// </summary>
    private const int Width = 160, WindowHeight = 200, Step = 70;
    /// <summary>
    /// 700 rows covers the deepest window used, 3*70 + 200 = 410 rows, with room to spare.
    /// </summary>
    private static readonly SKColor[,] Page = MakePage(Width, 700);

    private static SKColor[,] MakePage(int width, int height)
    {
        // The fixed seed makes the noise, and so every result, the same on each run.
        var random = new Random(1234);
        var page = new SKColor[width, height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                page[x, y] = new SKColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256));
        return page;
    }

    /// <summary>The window of the page visible when scrolled down by <paramref name="scrollY"/> pixels.</summary>
    private static SKBitmap Window(int scrollY)
    {
        // scrollY + WindowHeight must stay within the 700-row page, or Page indexing throws.
        var frame = Pixels.Solid(Width, WindowHeight, SKColors.Black);
        for (var y = 0; y < WindowHeight; y++)
            for (var x = 0; x < Width; x++)
                frame.SetPixel(x, y, Page[x, scrollY + y]);
        return frame;
    }

    [Fact]
    public void AreFramesIdentical_tells_unchanged_from_scrolled_frames()
    {
        using var first = Window(0);
        using var same = Window(0);
        using var scrolled = Window(Step);

        Assert.True(ScrollingStitcher.AreFramesIdentical(first, same));
        Assert.False(ScrollingStitcher.AreFramesIdentical(first, scrolled));
    }

    [Fact]
    public void FindVerticalScrollDelta_finds_the_true_offset()
    {
        using var first = Window(0);
        using var scrolled = Window(Step);

        // Scrolling by Step moves content up by 70 rows, so the reported delta must be exactly 70.
        Assert.Equal(Step, ScrollingStitcher.FindVerticalScrollDelta(first, scrolled));
    }

    [Fact]
    public void FindVerticalScrollDelta_is_zero_when_nothing_scrolled()
    {
        using var first = Window(Step);
        using var same = Window(Step);

        Assert.Equal(0, ScrollingStitcher.FindVerticalScrollDelta(first, same));
    }

    [Fact]
    public void StitchVertical_reassembles_the_page_and_skips_repeated_frames()
    {
        // The repeated Window(Step) is a frame captured when nothing scrolled; the stitcher must
        // drop it, so the output height is 200 + 3*70 = 410.
        SKBitmap[] frames = [Window(0), Window(Step), Window(Step), Window(2 * Step), Window(3 * Step)];
        try
        {
            using var stitched = ScrollingStitcher.StitchVertical(frames);

            Assert.Equal((Width, WindowHeight + 3 * Step), (stitched.Width, stitched.Height));
            for (var y = 0; y < stitched.Height; y++)
                for (var x = 0; x < Width; x++)
                    Assert.True(Page[x, y] == stitched.GetPixel(x, y), $"pixel ({x},{y}) differs from the page");
        }
        finally
        {
            // The frames are disposed in finally, since the array itself is not covered by using.
            foreach (var frame in frames) frame.Dispose();
        }
    }
}
