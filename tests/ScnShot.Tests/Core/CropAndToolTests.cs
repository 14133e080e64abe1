/*
 * Exercises cropping, the crop, select and arrow tools, and selection geometry against small
 * synthetic documents. The Pixels helper builds solid or coordinate-encoded bitmaps so a test can
 * tell which source pixel landed where after a crop. Its Context wires a ToolContext whose commit
 * callback appends to a caller-owned list. Tool tests drive each tool through Drag, which sends a
 * down, one midpoint move and an up, so results depend only on the endpoints and modifiers. Crop
 * tests go through UndoStack so undo can be checked on the same document.
 */
using ScnShot.Core.Capturing;
using ScnShot.Core.Model;
using ScnShot.Core.Tools;
using ScnShot.Core.Undo;
using SkiaSharp;
using Xunit;

namespace ScnShot.Tests.Core;

/// <summary>Bitmap and document helpers shared by the Core tests.</summary>
internal static class Pixels
{
    /// <summary>
    /// Uses Bgra8888 with premultiplied alpha and fills every pixel with Erase, so each test starts
    /// from a known uniform colour.
    /// </summary>
    public static SKBitmap Solid(int width, int height, SKColor color)
    {
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        bitmap.Erase(color);
        return bitmap;
    }

    /// <summary>
    /// Wraps a uniform bitmap in a CaptureDocument; the tests dispose the returned document with
    /// using.
    /// </summary>
    public static CaptureDocument SolidDocument(int width, int height, SKColor color) => new(Solid(width, height, color));

    /// <summary>Each pixel encodes its own coordinates: R = x, G = y.</summary>
    public static CaptureDocument CoordinateDocument(int width, int height)
    {
        // The black fill is overwritten by the loop, so only the colour type and alpha of the
        // start bitmap matter. Coordinates are truncated to a byte, so the encoding is unique only
        // for sizes up to 256; at 100 by 80, pixel (59,69) reads R=59, G=69, B=200.
        var bitmap = Solid(width, height, SKColors.Black);
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                bitmap.SetPixel(x, y, new SKColor((byte)x, (byte)y, 200));
        return new CaptureDocument(bitmap);
    }

    /// <summary>
    /// Expected colour for source coordinate (x, y), built the same way CoordinateDocument paints
    /// it, so At(10, 20) names the source pixel expected at a given spot after a crop.
    /// </summary>
    public static SKColor At(int x, int y) => new((byte)x, (byte)y, 200);

    /// <summary>
    /// The style callback is read whenever the tool asks and falls back to StrokeStyle.Default when
    /// no style is given; committed annotations go into the caller's list, and the last callback
    /// does nothing.
    /// </summary>
    public static ToolContext Context(CaptureDocument doc, List<Annotation> committed, StrokeStyle? style = null) =>
        new(doc, () => style ?? StrokeStyle.Default, committed.Add, () => { });
}

public class CropAndToolTests
{
    private static readonly StrokeStyle Red = new(SKColors.Red, 3f);

    /// <summary>
    /// One midpoint move between down and up is the smallest drag; with from equal to to it becomes
    /// a click with no net movement.
    /// </summary>
    private static void Drag(ITool tool, ToolContext context, SKPoint from, SKPoint to, ToolModifiers modifiers = ToolModifiers.None)
    {
        tool.OnPointerDown(context, from, modifiers);
        tool.OnPointerMove(context, new SKPoint((from.X + to.X) / 2, (from.Y + to.Y) / 2), modifiers);
        tool.OnPointerUp(context, to, modifiers);
    }

    [Fact]
    public void Crop_inside_image_keeps_that_region_and_shifts_annotations_and_undo_restores()
    {
        // The crop rect (10,20)-(60,70) is 50 by 50 inside the 100 by 80 image. Output (0,0) must
        // be source (10,20) and output (49,49) source (59,69), since right and bottom are
        // exclusive.
        using var doc = Pixels.CoordinateDocument(100, 80);
        var oldImage = doc.Image;
        var rect = new RectangleAnnotation(new SKRect(30, 30, 40, 40), Red);
        doc.AddAnnotation(rect);
        var stack = new UndoStack();

        stack.Execute(new CropDocumentCommand(doc, new SKRectI(10, 20, 60, 70)));

        Assert.Equal((50, 50), (doc.Width, doc.Height));
        Assert.Equal(Pixels.At(10, 20), doc.Image.GetPixel(0, 0));
        Assert.Equal(Pixels.At(59, 69), doc.Image.GetPixel(49, 49));
        // Annotations shift by minus the crop origin: (30,30,40,40) minus (10,20) gives
        // (20,10,30,20).
        Assert.Equal(new SKRect(20, 10, 30, 20), rect.Rect);

        stack.TryUndo();
        // Undo must put back the very same image instance, not an equal copy, and move the
        // annotation back.
        Assert.Same(oldImage, doc.Image);
        Assert.Equal(new SKRect(30, 30, 40, 40), rect.Rect);
    }

    [Fact]
    public void Crop_reaching_outside_enlarges_canvas_with_transparent_margin()
    {
        using var doc = Pixels.CoordinateDocument(100, 80);
        var step = new StepAnnotation(new SKPoint(10, 10), 1, Red);
        doc.AddAnnotation(step);

        // The rect (-5,-7)-(103,84) reaches past every edge, giving 108 by 91. The source origin
        // lands at (5,7) and source (99,79) at (104,86).
        new UndoStack().Execute(new CropDocumentCommand(doc, new SKRectI(-5, -7, 103, 84)));

        Assert.Equal((108, 91), (doc.Width, doc.Height));
        Assert.Equal(Pixels.At(0, 0), doc.Image.GetPixel(5, 7));
        Assert.Equal(Pixels.At(99, 79), doc.Image.GetPixel(104, 86));
        // Both corners lie in the added margin outside the source image, so they must be fully
        // transparent.
        Assert.Equal(0, doc.Image.GetPixel(0, 0).Alpha);
        Assert.Equal(0, doc.Image.GetPixel(107, 90).Alpha);
        // The step centre moves by the negated crop origin: (10,10) plus (5,7) is (15,17).
        Assert.Equal(new SKPoint(15, 17), step.Center);
    }

    [Fact]
    public void CropTool_drag_gives_pending_rect_clamped_to_image()
    {
        using var doc = Pixels.SolidDocument(100, 80, SKColors.White);
        var crop = new CropTool();

        // The drag ends far outside the 100 by 80 image, so the pending rect's right and bottom
        // stop at the image size while the in-bounds start stays (10,12).
        Drag(crop, Pixels.Context(doc, []), new SKPoint(10, 12), new SKPoint(250, 300));

        Assert.True(crop.HasPendingCrop);
        Assert.Equal(new SKRectI(10, 12, 100, 80), crop.PendingCropRect);
    }

    [Fact]
    public void CropTool_tiny_drag_leaves_no_pending_crop()
    {
        using var doc = Pixels.SolidDocument(100, 80, SKColors.White);
        var crop = new CropTool();

        // The drag is only 1 pixel wide though 30 tall, and it must be rejected as too small.
        Drag(crop, Pixels.Context(doc, []), new SKPoint(10, 10), new SKPoint(11, 40));

        Assert.False(crop.HasPendingCrop);
    }

    [Fact]
    public void CropTool_click_inside_enlarged_crop_keeps_it()
    {
        using var doc = Pixels.SolidDocument(100, 80, SKColors.White);
        var crop = new CropTool();
        var context = Pixels.Context(doc, []);
        Drag(crop, context, new SKPoint(0, 0), new SKPoint(100, 80));
        // The first drag covers the whole image; the second starts on its right edge and pulls it
        // out to 130, past the image.
        Drag(crop, context, new SKPoint(100, 40), new SKPoint(130, 40));

        Drag(crop, context, new SKPoint(50, 40), new SKPoint(50, 40)); // click without moving

        // A zero-length click inside the pending rect must not replace it, so the enlarged
        // (0,0,130,80) survives.
        Assert.Equal(new SKRectI(0, 0, 130, 80), crop.PendingCropRect);
    }

    [Fact]
    public void Selection_move_stays_on_screen_and_keeps_its_size()
    {
        // Moving by (500,-500) would push the 40 by 30 rect off a 200 by 100 screen. Clamping pins
        // it to the right edge (160..200) and the top (0..30) while keeping its size.
        var moved = SelectionGeometry.MoveAndClamp(new SKRectI(10, 10, 50, 40), 500, -500, 200, 100);
        Assert.Equal(new SKRectI(160, 0, 200, 30), moved);
    }

    [Fact]
    public void Selection_handle_drag_is_clamped_to_screen_and_minimum_size()
    {
        var start = new SKRectI(10, 10, 50, 50);

        // Dragging the bottom-right handle by (500,500) is stopped at the 100 by 80 screen bounds.
        var pastEdge = SelectionGeometry.ApplyHandleDrag(start, SelectionHandle.BottomRight, 500, 500, 100, 80);
        Assert.Equal(new SKRectI(10, 10, 100, 80), pastEdge);

        // Moving the left edge right by 39 would leave a width of 1. The result is widened to the
        // default minimum, and the undragged right edge stays at 50.
        var squashed = SelectionGeometry.ApplyHandleDrag(start, SelectionHandle.Left, 39, 0, 100, 80);
        Assert.Equal(SelectionGeometry.DefaultMinimumSelectionSize, squashed.Width);
        Assert.True(SelectionGeometry.MeetsMinimumSize(squashed));
        Assert.Equal(start.Right, squashed.Right);
    }

    [Fact]
    public void SelectTool_handle_drag_resizes_and_a_squashed_rect_keeps_its_fixed_edge()
    {
        using var doc = Pixels.SolidDocument(200, 200, SKColors.White);
        var rect = new RectangleAnnotation(new SKRect(40, 40, 100, 80), Red);
        doc.AddAnnotation(rect);
        doc.SelectedAnnotation = rect;
        var tool = new SelectTool();
        var context = Pixels.Context(doc, []);

        // Pressing on the selected rect's bottom-right corner (100,80) grabs that handle, so
        // dragging to (120,90) resizes rather than moves.
        Drag(tool, context, new SKPoint(100, 80), new SKPoint(120, 90));
        Assert.Equal(new SKRect(40, 40, 120, 90), rect.Rect);

        // Dragging the top-left handle to just inside the new bottom-right corner would almost
        // collapse the rect. The bottom-right (120,90) stays fixed, and width and height fall back
        // to the helper's minimum.
        Drag(tool, context, new SKPoint(40, 40), new SKPoint(118, 89));
        Assert.Equal(new SKRect(120 - ResizableRectHelper.MinimumSize, 90 - ResizableRectHelper.MinimumSize, 120, 90), rect.Rect);
    }

    [Fact]
    public void ArrowTool_drag_commits_arrow_of_its_kind_with_current_style()
    {
        using var doc = Pixels.SolidDocument(200, 200, SKColors.White);
        var committed = new List<Annotation>();
        var tool = new ArrowTool(ArrowKind.Double, ToolType.DoubleArrow);

        // Passing Red makes the context's style callback return it instead of the default, so the
        // committed style can be checked.
        Drag(tool, Pixels.Context(doc, committed, Red), new SKPoint(10, 10), new SKPoint(60, 30));

        // The up event must commit exactly one annotation, and it must be an arrow.
        var arrow = Assert.IsType<ArrowAnnotation>(Assert.Single(committed));
        Assert.Equal(ArrowKind.Double, arrow.Kind);
        Assert.Equal((new SKPoint(10, 10), new SKPoint(60, 30)), (arrow.Start, arrow.End));
        Assert.Equal(Red, arrow.Style);
    }

    [Fact]
    public void ArrowTool_shift_snaps_to_45_degrees()
    {
        using var doc = Pixels.SolidDocument(200, 200, SKColors.White);
        var committed = new List<Annotation>();

        // Shift snaps a (60,50) drag from the origin onto the 45 degree diagonal while keeping its
        // length, about 78.1, so X and Y both come out near 55.2.
        Drag(new ArrowTool(ArrowKind.Single, ToolType.Arrow), Pixels.Context(doc, committed),
            new SKPoint(0, 0), new SKPoint(60, 50), ToolModifiers.Shift);

        var end = Assert.IsType<ArrowAnnotation>(Assert.Single(committed)).End;
        Assert.Equal(end.X, end.Y, 0.01f);
        Assert.Equal(MathF.Sqrt(60 * 60 + 50 * 50), end.Length, 0.01f);
    }

    [Fact]
    public void ArrowTool_tiny_drag_commits_nothing()
    {
        using var doc = Pixels.SolidDocument(200, 200, SKColors.White);
        var committed = new List<Annotation>();

        // A (2,1) drag is too short to count, so nothing is committed.
        Drag(new ArrowTool(ArrowKind.Single, ToolType.Arrow), Pixels.Context(doc, committed), new SKPoint(10, 10), new SKPoint(12, 11));

        Assert.Empty(committed);
    }
}
