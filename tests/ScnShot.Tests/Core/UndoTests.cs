/*
 * Tests UndoStack and each undoable document command. AssertUndoRedo runs one command through
 * execute, undo and redo and compares a state snapshot, taken by a caller-supplied function, with
 * before and after values. It also counts the document's Changed events. Stack tests check CanUndo
 * and CanRedo, the next undo and redo descriptions, and StateChanged notifications. They also
 * check that PushExecuted records a command a drag has already applied.
 */
using ScnShot.Core.Model;
using ScnShot.Core.Undo;
using SkiaSharp;
using Xunit;

namespace ScnShot.Tests.Core;

public class UndoTests
{
    private static readonly StrokeStyle Red = new(SKColors.Red, 3f);
    /// <summary>
    /// Differs from Red in every constructor argument, including dash style, so a style change that
    /// drops any field fails.
    /// </summary>
    private static readonly StrokeStyle Blue = new(SKColors.Blue, 6f, 30f, true, StrokeDashStyle.Dashed);

    /// <summary>Runs the command through an UndoStack and checks the document state after execute, undo and redo.</summary>
    private static void AssertUndoRedo<T>(CaptureDocument doc, IUndoableCommand command, Func<T> state, T before, T after)
    {
        // Changed events are counted across execute, undo and redo; each must raise at least one,
        // so three is the floor.
        var changes = 0;
        doc.Changed += (_, _) => changes++;
        var stack = new UndoStack();
        // Checking the before state first ensures any difference afterwards comes from the
        // command.
        Assert.Equal(before, state());

        stack.Execute(command);
        Assert.Equal(after, state());
        Assert.True(stack.TryUndo());
        Assert.Equal(before, state());
        Assert.True(stack.TryRedo());
        Assert.Equal(after, state());
        Assert.True(changes >= 3, "every execute/undo/redo must notify the editor to redraw");
    }

    [Fact]
    public void Stack_undoes_and_redoes_with_descriptions_and_notifies()
    {
        using var doc = Pixels.SolidDocument(20, 20, SKColors.White);
        var stack = new UndoStack();
        var notifications = 0;
        stack.StateChanged += (_, _) => notifications++;

        // An empty stack refuses both undo and redo by returning false.
        Assert.False(stack.TryUndo());
        Assert.False(stack.TryRedo());
        stack.Execute(new AddAnnotationCommand(doc, new StepAnnotation(new SKPoint(5, 5), 1, Red)));

        Assert.Single(doc.Annotations);
        Assert.Equal("Add annotation", stack.NextUndoDescription);
        Assert.Null(stack.NextRedoDescription);
        Assert.True(stack.TryUndo());
        Assert.Empty(doc.Annotations);
        Assert.False(stack.CanUndo);
        Assert.Equal("Add annotation", stack.NextRedoDescription);
        Assert.True(stack.TryRedo());
        Assert.Single(doc.Annotations);
        // Execute, undo and redo each raised StateChanged once, and the earlier failed undo and
        // redo raised none, giving 3.
        Assert.Equal(3, notifications);
    }

    [Fact]
    public void New_command_clears_redo_and_Clear_empties_everything()
    {
        using var doc = Pixels.SolidDocument(20, 20, SKColors.White);
        var stack = new UndoStack();
        stack.Execute(new AddAnnotationCommand(doc, new StepAnnotation(new SKPoint(5, 5), 1, Red)));
        stack.TryUndo();
        Assert.True(stack.CanRedo);

        // Executing a new command after an undo discards the redo history.
        stack.Execute(new AddAnnotationCommand(doc, new StepAnnotation(new SKPoint(9, 9), 2, Red)));
        Assert.False(stack.CanRedo);

        // Subscribed after setup so only the notification from Clear is seen.
        var notified = false;
        stack.StateChanged += (_, _) => notified = true;
        stack.Clear();
        Assert.False(stack.CanUndo);
        Assert.False(stack.CanRedo);
        Assert.True(notified);
    }

    [Fact]
    public void PushExecuted_records_without_applying_again()
    {
        using var doc = Pixels.SolidDocument(50, 50, SKColors.White);
        var rect = new RectangleAnnotation(new SKRect(10, 10, 20, 20), Red);
        doc.AddAnnotation(rect);
        var stack = new UndoStack();

        rect.Offset(new SKPoint(5, 5)); // the drag already moved it
        // PushExecuted only records the move, so the rect stays at (15,15,25,25) instead of being
        // offset twice, and undo subtracts the (5,5).
        stack.PushExecuted(new MoveAnnotationCommand(doc, rect, new SKPoint(5, 5)));
        Assert.Equal(new SKRect(15, 15, 25, 25), rect.Rect);

        stack.TryUndo();
        Assert.Equal(new SKRect(10, 10, 20, 20), rect.Rect);
    }

    [Fact]
    public void RemoveAnnotation_restores_at_old_index()
    {
        using var doc = Pixels.SolidDocument(50, 50, SKColors.White);
        // Order prints each annotation's index in this array. Removing the middle one gives 0,2,
        // and undo must reinsert it between the others, not append it, to give 0,1,2 again.
        Annotation[] all = [.. Enumerable.Range(1, 3).Select(n => new StepAnnotation(new SKPoint(n, n), n, Red))];
        foreach (var a in all) doc.AddAnnotation(a);
        string Order() => string.Join(",", doc.Annotations.Select(a => Array.IndexOf(all, a)));

        AssertUndoRedo(doc, new RemoveAnnotationCommand(doc, all[1]), Order, "0,1,2", "0,2");
    }

    [Fact]
    public void MoveAnnotation_round_trips()
    {
        using var doc = Pixels.SolidDocument(50, 50, SKColors.White);
        var rect = new RectangleAnnotation(new SKRect(10, 10, 20, 20), Red);
        doc.AddAnnotation(rect);
        // Offset (5,-3) moves (10,10,20,20) to (15,7,25,17).
        AssertUndoRedo(doc, new MoveAnnotationCommand(doc, rect, new SKPoint(5, -3)),
            () => rect.Rect, new SKRect(10, 10, 20, 20), new SKRect(15, 7, 25, 17));
    }

    [Fact]
    public void ResizeRectAnnotation_round_trips()
    {
        using var doc = Pixels.SolidDocument(50, 50, SKColors.White);
        SKRect oldRect = new(1, 1, 10, 10), newRect = new(1, 1, 30, 25);
        var ellipse = new EllipseAnnotation(oldRect, Red);
        doc.AddAnnotation(ellipse);
        // The command carries both rectangles, so undo restores oldRect as given.
        AssertUndoRedo(doc, new ResizeRectAnnotationCommand(doc, ellipse, oldRect, newRect), () => ellipse.Rect, oldRect, newRect);
    }

    [Fact]
    public void ReshapeEndpoint_round_trips_endpoints_and_control_point()
    {
        using var doc = Pixels.SolidDocument(100, 100, SKColors.White);
        SKPoint s0 = new(0, 0), e0 = new(40, 0), s1 = new(5, 5), e1 = new(80, 60);
        var arrow = new ArrowAnnotation(s0, e0, Red);
        doc.AddAnnotation(arrow);
        // The old control point is null and the new one is set, so undo must restore the null as
        // well as both endpoints.
        AssertUndoRedo(doc, new ReshapeEndpointAnnotationCommand(doc, arrow, s0, e0, s1, e1, null, new SKPoint(50, 10)),
            () => (arrow.Start, arrow.End, arrow.ControlPoint), (s0, e0, (SKPoint?)null), (s1, e1, (SKPoint?)new SKPoint(50, 10)));
    }

    [Fact]
    public void ResizeText_round_trips_position_and_font_size()
    {
        using var doc = Pixels.SolidDocument(100, 100, SKColors.White);
        var text = new TextAnnotation(new SKPoint(10, 10), "Hi", Red, 20f);
        doc.AddAnnotation(text);
        // Position and font size change in one command, so one undo must restore both.
        AssertUndoRedo(doc, new ResizeTextAnnotationCommand(doc, text, new SKPoint(10, 10), 20f, new SKPoint(4, 6), 36f),
            () => (text.Position, text.FontSize), (new SKPoint(10, 10), 20f), (new SKPoint(4, 6), 36f));
    }

    [Fact]
    public void ChangeStyle_round_trips()
    {
        using var doc = Pixels.SolidDocument(50, 50, SKColors.White);
        var rect = new RectangleAnnotation(new SKRect(1, 1, 9, 9), Red);
        doc.AddAnnotation(rect);
        AssertUndoRedo(doc, new ChangeStyleCommand(doc, rect, Red, Blue), () => rect.Style, Red, Blue);
    }

    [Fact]
    public void EditText_round_trips_text_style_and_size()
    {
        using var doc = Pixels.SolidDocument(100, 100, SKColors.White);
        var text = new TextAnnotation(new SKPoint(10, 10), "old", Red, 20f);
        doc.AddAnnotation(text);
        // Text, style and font size change in one command and are undone as one step.
        AssertUndoRedo(doc, new EditTextCommand(doc, text, "old", "new", Red, Blue, 20f, 40f),
            () => (text.Text, text.Style, text.FontSize), ("old", Red, 20f), ("new", Blue, 40f));
    }

    [Fact]
    public void EditShapeText_round_trips_text_size_and_colour()
    {
        using var doc = Pixels.SolidDocument(100, 100, SKColors.White);
        var bubble = new ShapeAnnotation(ShapeKind.SpeechBubble, new SKRect(0, 0, 80, 60), Red, "old", 20f);
        doc.AddAnnotation(bubble);
        // The text colour goes from null to green, so undo must restore the null rather than leave
        // a colour.
        AssertUndoRedo(doc, new EditShapeTextCommand(doc, bubble, "old", "new", 20f, 30f, null, SKColors.Green),
            () => (bubble.Text, bubble.FontSize, bubble.TextColor), ("old", 20f, (SKColor?)null), ("new", 30f, (SKColor?)SKColors.Green));
    }
}
