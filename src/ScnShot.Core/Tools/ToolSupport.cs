/*
 * Classifies tool types into draw, shape and resizable groups, and defines the step and text
 * tools. StepTool keeps a preview step outside the document from pointer down to pointer up, then
 * commits a new annotation through the context. TextTool only decides whether a click edits an
 * existing text annotation or starts a new one, and hands that to the context's text-edit
 * callback.
 */
using ScnShot.Core.Model;
using SkiaSharp;

namespace ScnShot.Core.Tools;

public static class ToolTypeExtensions
{
    public static bool IsDrawGroupTool(this ToolType toolType) => toolType is
        ToolType.Arrow or
        ToolType.Line or
        ToolType.Freehand or
        ToolType.Marker or
        ToolType.ElbowArrow or
        ToolType.DoubleArrow;

    public static bool IsShapeGroupTool(this ToolType toolType) => toolType is
        ToolType.Rectangle or
        ToolType.Ellipse or
        ToolType.RoundedRectangle or
        ToolType.Triangle or
        ToolType.Diamond or
        ToolType.Pentagon or
        ToolType.Hexagon or
        ToolType.Star or
        ToolType.SpeechBubble or
        ToolType.Checkmark or
        ToolType.Cross or
        ToolType.CurlyBrace;

    /// <summary>
    /// Select, Highlight and Blur, plus every shape-group tool.
    /// </summary>
    public static bool IsResizableRectTool(this ToolType toolType) => 
        toolType is ToolType.Select or ToolType.Highlight or ToolType.Blur || 
        toolType.IsShapeGroupTool();
}

public sealed class StepTool : ITool
{
    private StepAnnotation? _preview;

    public ToolType Kind => ToolType.Step;

    /// <summary>
    /// Returns one more than the highest step number in the document, or 1 if there are none. Gaps
    /// are not reused: steps 1, 2 and 5 give 6.
    /// </summary>
    public static int GetNextStepNumber(CaptureDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var maxNumber = 0;
        foreach (var annotation in document.Annotations)
        {
            if (annotation is StepAnnotation step && step.Number > maxNumber)
            {
                maxNumber = step.Number;
            }
        }

        return maxNumber + 1;
    }

    public void OnPointerDown(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        // The number is fixed when the pointer goes down, and the preview is not in the document,
        // so it does not count itself.
        var number = GetNextStepNumber(context.Document);
        _preview = new StepAnnotation(imagePoint, number, context.CurrentStyle);
        context.Document.SelectedAnnotation = null;
        context.InvalidateCanvas();
    }

    public void OnPointerMove(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        if (_preview is null) return;
        _preview.Center = imagePoint;
        _preview.Style = context.CurrentStyle;
        context.InvalidateCanvas();
    }

    public void OnPointerUp(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        if (_preview is null) return;
        // A new annotation is built at the release point with the preview's number and the current
        // style.
        var committed = new StepAnnotation(imagePoint, _preview.Number, context.CurrentStyle);
        // The preview is cleared before committing so that the redraw does not show it beside the
        // committed step.
        _preview = null;
        context.CommitNewAnnotation(committed);
        context.InvalidateCanvas();
    }

    public void RenderPreview(SKCanvas canvas) => _preview?.Render(canvas);

    /// <summary>
    /// Dropping the preview discards the step without committing anything.
    /// </summary>
    public void Cancel() => _preview = null;
}

public sealed class TextTool : ITool
{
    public ToolType Kind => ToolType.Text;

    public void OnPointerDown(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers)
    {
        // Hit test for existing text
        if (context.Document.HitTest(imagePoint, 6f) is TextAnnotation existing)
        {
            context.Document.SelectedAnnotation = existing;
            // Editing starts at the existing annotation's position, not at the click point.
            context.BeginTextEdit(existing.Position, existing);
        }
        else
        {
            context.BeginTextEdit(imagePoint, null);
        }
    }

    public void OnPointerMove(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers) { }

    public void OnPointerUp(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers) { }

    public void RenderPreview(SKCanvas canvas) { }

    public void Cancel() { }
}
