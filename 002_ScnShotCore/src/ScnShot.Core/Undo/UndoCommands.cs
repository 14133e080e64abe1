using ScnShot.Core.Capturing;
using ScnShot.Core.Model;
using SkiaSharp;

namespace ScnShot.Core.Undo;

/// <summary>Base for commands that switch a document between an old and a new state.</summary>
public abstract class DocumentCommand : IUndoableCommand
{
    protected DocumentCommand(CaptureDocument document, string description)
    {
        ArgumentNullException.ThrowIfNull(document);
        Document = document;
        Description = description;
    }

    protected CaptureDocument Document { get; }

    public string Description { get; }

    public void Execute()
    {
        Apply(redo: true);
        Document.NotifyChanged();
    }

    public void Undo()
    {
        Apply(redo: false);
        Document.NotifyChanged();
    }

    protected abstract void Apply(bool redo);
}

public sealed class AddAnnotationCommand(CaptureDocument document, Annotation annotation)
    : DocumentCommand(document, "Add annotation")
{
    protected override void Apply(bool redo)
    {
        if (redo) Document.AddAnnotation(annotation);
        else Document.RemoveAnnotation(annotation);
    }
}

public sealed class RemoveAnnotationCommand(CaptureDocument document, Annotation annotation)
    : DocumentCommand(document, "Deleted annotation")
{
    private int _index = -1;

    protected override void Apply(bool redo)
    {
        if (redo) _index = Document.RemoveAnnotation(annotation);
        else if (_index >= 0) Document.InsertAnnotation(_index, annotation);
    }
}

public sealed class MoveAnnotationCommand(CaptureDocument document, Annotation annotation, SKPoint delta)
    : DocumentCommand(document, "Move annotation")
{
    protected override void Apply(bool redo) =>
        annotation.Offset(redo ? delta : new SKPoint(-delta.X, -delta.Y));
}

public sealed class ResizeRectAnnotationCommand(CaptureDocument document, Annotation annotation, SKRect oldRect, SKRect newRect)
    : DocumentCommand(document, "Resize annotation")
{
    protected override void Apply(bool redo) =>
        ((IResizableRectAnnotation)annotation).Rect = redo ? newRect : oldRect;
}

public sealed class ReshapeEndpointAnnotationCommand(
    CaptureDocument document,
    Annotation annotation,
    SKPoint oldStart,
    SKPoint oldEnd,
    SKPoint newStart,
    SKPoint newEnd,
    SKPoint? oldControl,
    SKPoint? newControl)
    : DocumentCommand(document, "Reshape annotation")
{
    protected override void Apply(bool redo)
    {
        var endpoint = (IEndpointAnnotation)annotation;
        endpoint.Start = redo ? newStart : oldStart;
        endpoint.End = redo ? newEnd : oldEnd;
        if (annotation is ICurvableEndpointAnnotation curvable)
        {
            curvable.ControlPoint = redo ? newControl : oldControl;
        }
    }
}

public sealed class ResizeTextAnnotationCommand(
    CaptureDocument document,
    TextAnnotation annotation,
    SKPoint oldPosition,
    float oldFontSize,
    SKPoint newPosition,
    float newFontSize)
    : DocumentCommand(document, "Resize text")
{
    protected override void Apply(bool redo)
    {
        annotation.Position = redo ? newPosition : oldPosition;
        annotation.FontSize = redo ? newFontSize : oldFontSize;
    }
}

public sealed class ChangeStyleCommand(CaptureDocument document, Annotation annotation, StrokeStyle oldStyle, StrokeStyle newStyle)
    : DocumentCommand(document, "Change style")
{
    protected override void Apply(bool redo) => annotation.Style = redo ? newStyle : oldStyle;
}

public sealed class EditTextCommand(
    CaptureDocument document,
    TextAnnotation annotation,
    string oldText,
    string newText,
    StrokeStyle oldStyle,
    StrokeStyle newStyle,
    float oldFontSize,
    float newFontSize)
    : DocumentCommand(document, "Edit text")
{
    protected override void Apply(bool redo)
    {
        annotation.Text = redo ? newText : oldText;
        annotation.Style = redo ? newStyle : oldStyle;
        annotation.FontSize = redo ? newFontSize : oldFontSize;
    }
}

public sealed class EditShapeTextCommand(
    CaptureDocument document,
    ShapeAnnotation annotation,
    string oldText,
    string newText,
    float oldFontSize,
    float newFontSize,
    SKColor? oldTextColor,
    SKColor? newTextColor)
    : DocumentCommand(document, "Edit shape text")
{
    protected override void Apply(bool redo)
    {
        annotation.Text = redo ? newText : oldText;
        annotation.FontSize = redo ? newFontSize : oldFontSize;
        annotation.TextColor = redo ? newTextColor : oldTextColor;
    }
}

/// <summary>
/// Crops the capture to <c>cropRect</c>, or enlarges the canvas where the rectangle reaches
/// outside the image. Annotations move with the image; undo restores the old bitmap.
/// </summary>
public sealed class CropDocumentCommand(CaptureDocument document, SKRectI cropRect)
    : DocumentCommand(document, IsInside(document, cropRect) ? "Crop image" : "Resize canvas")
{
    private readonly SKBitmap _oldImage = document.Image;
    private SKBitmap? _newImage;

    protected override void Apply(bool redo)
    {
        if (redo)
        {
            _newImage ??= IsInside(Document, cropRect)
                ? SelectionGeometry.Crop(_oldImage, cropRect)
                : SelectionGeometry.ResizeCanvas(_oldImage, cropRect);
            Document.ApplyImageReplacement(_newImage, new SKPoint(-cropRect.Left, -cropRect.Top));
        }
        else
        {
            Document.ApplyImageReplacement(_oldImage, new SKPoint(cropRect.Left, cropRect.Top));
        }
    }

    private static bool IsInside(CaptureDocument document, SKRectI rect) =>
        rect.Left >= 0 && rect.Top >= 0 && rect.Right <= document.Width && rect.Bottom <= document.Height;
}
