/*
 * Gives tools access to the document, the current stroke style and host callbacks, so a tool never
 * changes history or redraws by itself. The document, style provider, new-annotation commit and
 * invalidate callbacks are required and checked for null. The move, resize, reshape, text-resize
 * and text-edit callbacks are optional, and when one is null its method does nothing. Tools build
 * the new state, then report old and new values through the Commit methods.
 */
using ScnShot.Core.Model;
using SkiaSharp;

namespace ScnShot.Core.Tools;

public sealed class ToolContext
{
    private readonly Action<Annotation> _commitNewAnnotation;
    private readonly Action _invalidateCanvas;
    private readonly Action<Annotation, SKPoint>? _commitMoveAnnotation;
    private readonly Action<SKPoint, TextAnnotation?>? _beginTextEdit;
    private readonly Action<Annotation, SKRect, SKRect>? _commitResizeAnnotation;
    /// <summary>
    /// The arguments are: annotation, old start, old end, new start, new end, then the optional old
    /// and new curve control points.
    /// </summary>
    private readonly Action<Annotation, SKPoint, SKPoint, SKPoint, SKPoint, SKPoint?, SKPoint?>? _commitReshapeEndpoint;
    /// <summary>
    /// The arguments are: annotation, old position, old font size, new position and new font size.
    /// </summary>
    private readonly Action<TextAnnotation, SKPoint, float, SKPoint, float>? _commitResizeText;

    public ToolContext(
        CaptureDocument document,
        Func<StrokeStyle> styleProvider,
        Action<Annotation> commitNewAnnotation,
        Action invalidateCanvas,
        Action<Annotation, SKPoint>? commitMoveAnnotation = null,
        Action<SKPoint, TextAnnotation?>? beginTextEdit = null,
        Action<Annotation, SKRect, SKRect>? commitResizeAnnotation = null,
        Action<Annotation, SKPoint, SKPoint, SKPoint, SKPoint, SKPoint?, SKPoint?>? commitReshapeEndpoint = null,
        Action<TextAnnotation, SKPoint, float, SKPoint, float>? commitResizeText = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(styleProvider);
        ArgumentNullException.ThrowIfNull(commitNewAnnotation);
        ArgumentNullException.ThrowIfNull(invalidateCanvas);

        Document = document;
        StyleProvider = styleProvider;
        _commitNewAnnotation = commitNewAnnotation;
        _invalidateCanvas = invalidateCanvas;
        _commitMoveAnnotation = commitMoveAnnotation;
        _beginTextEdit = beginTextEdit;
        _commitResizeAnnotation = commitResizeAnnotation;
        _commitReshapeEndpoint = commitReshapeEndpoint;
        _commitResizeText = commitResizeText;
    }

    public CaptureDocument Document { get; }

    public Func<StrokeStyle> StyleProvider { get; }

    /// <summary>
    /// Calls the provider on every read, so each access returns whatever style is current at that
    /// moment.
    /// </summary>
    public StrokeStyle CurrentStyle => StyleProvider();

    public void CommitNewAnnotation(Annotation annotation) => _commitNewAnnotation(annotation);

    /// <summary>
    /// The delta is the total offset for the whole drag, not a per-move step.
    /// </summary>
    public void CommitMoveAnnotation(Annotation annotation, SKPoint totalDelta) => _commitMoveAnnotation?.Invoke(annotation, totalDelta);

    public void CommitResizeAnnotation(Annotation annotation, SKRect oldRect, SKRect newRect) => _commitResizeAnnotation?.Invoke(annotation, oldRect, newRect);

    /// <summary>
    /// Control points stay null for endpoint annotations that have no curve.
    /// </summary>
    public void CommitReshapeEndpoint(Annotation annotation, SKPoint oldStart, SKPoint oldEnd, SKPoint newStart, SKPoint newEnd, SKPoint? oldControl = null, SKPoint? newControl = null) => 
        _commitReshapeEndpoint?.Invoke(annotation, oldStart, oldEnd, newStart, newEnd, oldControl, newControl);

    public void CommitResizeText(TextAnnotation annotation, SKPoint oldPosition, float oldFontSize, SKPoint newPosition, float newFontSize) =>
        _commitResizeText?.Invoke(annotation, oldPosition, oldFontSize, newPosition, newFontSize);

    public void BeginTextEdit(SKPoint imagePoint, TextAnnotation? existingAnnotation = null) => _beginTextEdit?.Invoke(imagePoint, existingAnnotation);

    public void InvalidateCanvas() => _invalidateCanvas();
}
