/*
 * Tests CaptureHistoryStore in a throwaway directory: saving a capture with its annotations,
 * listing entries, updating, deleting and pruning past a size limit. Each test makes its own
 * TempDirectory and store and saves documents at fixed times offset from T0. It then reads back
 * through GetEntries and LoadDocument, so the test's given capture times, not the clock, decide
 * the order the store sees.
 */
using ScnShot.Core.History;
using ScnShot.Core.Model;
using SkiaSharp;
using Xunit;

namespace ScnShot.Tests.Core;

public class HistoryTests
{
    /// <summary>
    /// Fixed UTC base time; tests add hours or minutes to it so ordering and stored capture times
    /// are predictable.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2024, 5, 1, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Saved_capture_loads_back_with_editable_annotations()
    {
        using var temp = new TempDirectory();
        var store = new CaptureHistoryStore(temp.Path);
        using var doc = Pixels.SolidDocument(120, 90, SKColors.SteelBlue);
        var dashed = new StrokeStyle(SKColors.Orange, 5f, DashStyle: StrokeDashStyle.Dashed);
        // Each annotation kind appears once with non-default options: dash style, control point,
        // multi-line text, fill, text colour and marker mode. A field lost on reload would show up
        // in the checks below.
        doc.AddAnnotation(new ArrowAnnotation(new(1, 2), new(80, 60), dashed, new SKPoint(40, 5), ArrowKind.Double));
        doc.AddAnnotation(new TextAnnotation(new(10, 20), "Hello\nworld", new StrokeStyle(SKColors.Lime), 28f, "Arial"));
        doc.AddAnnotation(new ShapeAnnotation(ShapeKind.SpeechBubble, new SKRect(5, 5, 70, 50),
            new StrokeStyle(SKColors.Navy, IsFilled: true), "Note", 22f, SKColors.Yellow));
        doc.AddAnnotation(new StepAnnotation(new(30, 30), 3, new StrokeStyle(SKColors.Red)));
        doc.AddAnnotation(new FreehandAnnotation([new(1, 1), new(5, 8), new(9, 3)], new StrokeStyle(SKColors.Pink), isMarker: true));
        doc.AddAnnotation(new BlurAnnotation(new SKRect(60, 10, 100, 40), new StrokeStyle(SKColors.Gray, 4f)));

        // Save is expected to succeed. The returned id must match the single listed entry, along
        // with capture time and size.
        var saved = store.SaveNewCapture(doc, T0)!;
        var entry = Assert.Single(store.GetEntries());
        Assert.Equal((saved.Id, T0, 120, 90), (entry.Id, entry.CapturedAt, entry.Width, entry.Height));
        using var loaded = store.LoadDocument(entry.Id)!;

        Assert.Equal(SKColors.SteelBlue, loaded.Image.GetPixel(30, 30)); // annotations are not burnt into the base image
        // A freshly loaded document starts with nothing selected.
        Assert.Null(loaded.SelectedAnnotation);
        // Annotations come back in insertion order, so index i matches the i-th AddAnnotation call
        // above.
        var a = Assert.IsType<ArrowAnnotation>(loaded.Annotations[0]);
        Assert.Equal((new SKPoint(1, 2), new SKPoint(80, 60), (SKPoint?)new SKPoint(40, 5), ArrowKind.Double), (a.Start, a.End, a.ControlPoint, a.Kind));
        Assert.Equal((SKColors.Orange, 5f, StrokeDashStyle.Dashed), (a.Style.Color, a.Style.StrokeWidth, a.Style.DashStyle));
        var t = Assert.IsType<TextAnnotation>(loaded.Annotations[1]);
        Assert.Equal((new SKPoint(10, 20), "Hello\nworld", 28f, "Arial", SKColors.Lime), (t.Position, t.Text, t.FontSize, t.FontFamily, t.Style.Color));
        var s = Assert.IsType<ShapeAnnotation>(loaded.Annotations[2]);
        Assert.Equal((ShapeKind.SpeechBubble, new SKRect(5, 5, 70, 50), "Note", 22f, (SKColor?)SKColors.Yellow, true),
            (s.Kind, s.Rect, s.Text, s.FontSize, s.TextColor, s.Style.IsFilled));
        var step = Assert.IsType<StepAnnotation>(loaded.Annotations[3]);
        Assert.Equal((new SKPoint(30, 30), 3), (step.Center, step.Number));
        var f = Assert.IsType<FreehandAnnotation>(loaded.Annotations[4]);
        Assert.True(f.IsMarker);
        Assert.Equal(new SKPoint[] { new(1, 1), new(5, 8), new(9, 3) }, f.Points);
        var b = Assert.IsType<BlurAnnotation>(loaded.Annotations[5]);
        Assert.Equal((new SKRect(60, 10, 100, 40), 4f), (b.Rect, b.Style.StrokeWidth));
    }

    [Fact]
    public void Entries_are_listed_newest_first()
    {
        using var temp = new TempDirectory();
        var store = new CaptureHistoryStore(temp.Path);
        using var doc = Pixels.SolidDocument(10, 10, SKColors.White);

        // Saves are made out of time order, so the listing must sort by capture time, newest
        // first, rather than by save order.
        var middle = store.SaveNewCapture(doc, T0.AddHours(1))!;
        var oldest = store.SaveNewCapture(doc, T0)!;
        var newest = store.SaveNewCapture(doc, T0.AddHours(2))!;

        Assert.Equal([newest.Id, middle.Id, oldest.Id], store.GetEntries().Select(e => e.Id));
    }

    [Fact]
    public void UpdateCapture_replaces_content_but_keeps_id_and_capture_time()
    {
        using var temp = new TempDirectory();
        var store = new CaptureHistoryStore(temp.Path);
        using var original = Pixels.SolidDocument(10, 10, SKColors.White);
        var id = store.SaveNewCapture(original, T0)!.Id;

        using var edited = Pixels.SolidDocument(30, 20, SKColors.Black);
        edited.AddAnnotation(new StepAnnotation(new(5, 5), 7, new StrokeStyle(SKColors.Red)));
        // The update changes size, pixels and annotations of the stored capture under the same id.
        store.UpdateCapture(id, edited);

        var entry = Assert.Single(store.GetEntries());
        // The entry keeps its id and original capture time T0, while width and height follow the
        // edited 30 by 20 document.
        Assert.Equal((id, T0, 30, 20), (entry.Id, entry.CapturedAt, entry.Width, entry.Height));
        using var loaded = store.LoadDocument(id)!;
        Assert.Equal(SKColors.Black, loaded.Image.GetPixel(0, 0));
        Assert.Equal(7, Assert.IsType<StepAnnotation>(Assert.Single(loaded.Annotations)).Number);
    }

    [Fact]
    public void DeleteEntry_removes_all_files_of_the_capture()
    {
        using var temp = new TempDirectory();
        var store = new CaptureHistoryStore(temp.Path);
        using var doc = Pixels.SolidDocument(10, 10, SKColors.White);
        var id = store.SaveNewCapture(doc, T0)!.Id;

        // Delete reports true for an existing id. Afterwards no entry, document or file remains,
        // and a second delete of the same id reports false.
        Assert.True(store.DeleteEntry(id));

        Assert.Empty(store.GetEntries());
        Assert.Null(store.LoadDocument(id));
        Assert.Empty(Directory.EnumerateFiles(temp.Path));
        Assert.False(store.DeleteEntry(id));
    }

    [Fact]
    public void Saving_beyond_MaxEntries_prunes_the_oldest()
    {
        using var temp = new TempDirectory();
        // With a limit of two, the third save drops the oldest entry, and its document can no
        // longer be loaded.
        var store = new CaptureHistoryStore(temp.Path, maxEntries: 2);
        using var doc = Pixels.SolidDocument(10, 10, SKColors.White);

        var first = store.SaveNewCapture(doc, T0)!;
        var second = store.SaveNewCapture(doc, T0.AddMinutes(1))!;
        var third = store.SaveNewCapture(doc, T0.AddMinutes(2))!;

        Assert.Equal([third.Id, second.Id], store.GetEntries().Select(e => e.Id));
        Assert.Null(store.LoadDocument(first.Id));
    }
}
