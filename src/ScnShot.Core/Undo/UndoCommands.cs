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

    /// <summary>
    /// Execute and Undo both notify after Apply, so subclasses only need to change state.
    /// </summary>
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

    /// <summary>
    /// When redo is true the new state is applied, when false the old one. The same method serves
    /// the first execution and every later redo.
    /// </summary>
    protected abstract void Apply(bool redo);
}

public sealed class AddAnnotationCommand : DocumentCommand
{
    private readonly Annotation _annotation;

    public AddAnnotationCommand(CaptureDocument document, Annotation annotation)
        : base(document, "Add annotation")
    {
        ArgumentNullException.ThrowIfNull(annotation);
        _annotation = annotation;
    }

    protected override void Apply(bool redo)
    {
        // Undo removes the same instance that was added.
        if (redo) Document.AddAnnotation(_annotation);
        else Document.RemoveAnnotation(_annotation);
    }
}

public sealed class RemoveAnnotationCommand : DocumentCommand
{
    private readonly Annotation _annotation;
    /// <summary>
    /// Stays -1 until the first removal, so an undo before Execute does nothing.
    /// </summary>
    private int _index = -1;

    public RemoveAnnotationCommand(CaptureDocument document, Annotation annotation)
        : base(document, "Deleted annotation")
    {
        ArgumentNullException.ThrowIfNull(annotation);
        _annotation = annotation;
    }

    protected override void Apply(bool redo)
    {
        // Keeps the index returned by removal so undo puts the annotation back at its old place in
        // the order. A negative index skips the reinsert.
        if (redo) _index = Document.RemoveAnnotation(_annotation);
        else if (_index >= 0) Document.InsertAnnotation(_index, _annotation);
    }
}

public sealed class MoveAnnotationCommand : DocumentCommand
{
    private readonly Annotation _annotation;
    private readonly SKPoint _delta;

    public MoveAnnotationCommand(CaptureDocument document, Annotation annotation, SKPoint delta)
        : base(document, "Move annotation")
    {
        ArgumentNullException.ThrowIfNull(annotation);
        _annotation = annotation;
        _delta = delta;
    }

    /// <summary>
    /// Undo offsets by the negated delta. For example, a delta of (12,-5) is reversed by (-12,5).
    /// </summary>
    protected override void Apply(bool redo) =>
        _annotation.Offset(redo ? _delta : new SKPoint(-_delta.X, -_delta.Y));
}

public sealed class ResizeRectAnnotationCommand : DocumentCommand
{
    private readonly Annotation _annotation;
    private readonly SKRect _oldRect;
    private readonly SKRect _newRect;

    public ResizeRectAnnotationCommand(CaptureDocument document, Annotation annotation, SKRect oldRect, SKRect newRect)
        : base(document, "Resize annotation")
    {
        ArgumentNullException.ThrowIfNull(annotation);
        _annotation = annotation;
        _oldRect = oldRect;
        _newRect = newRect;
    }

    /// <summary>
    /// The cast throws if the annotation does not implement IResizableRectAnnotation. The shown
    /// callers only pass such annotations.
    /// </summary>
    protected override void Apply(bool redo) =>
        ((IResizableRectAnnotation)_annotation).Rect = redo ? _newRect : _oldRect;
}

public sealed class ReshapeEndpointAnnotationCommand : DocumentCommand
{
    private readonly Annotation _annotation;
    private readonly SKPoint _oldStart;
    private readonly SKPoint _oldEnd;
    private readonly SKPoint _newStart;
    private readonly SKPoint _newEnd;
    private readonly SKPoint? _oldControl;
    private readonly SKPoint? _newControl;

    public ReshapeEndpointAnnotationCommand(
        CaptureDocument document,
        Annotation annotation,
        SKPoint oldStart,
        SKPoint oldEnd,
        SKPoint newStart,
        SKPoint newEnd,
        SKPoint? oldControl,
        SKPoint? newControl)
        : base(document, "Reshape annotation")
    {
        ArgumentNullException.ThrowIfNull(annotation);
        _annotation = annotation;
        _oldStart = oldStart;
        _oldEnd = oldEnd;
        _newStart = newStart;
        _newEnd = newEnd;
        _oldControl = oldControl;
        _newControl = newControl;
    }

    protected override void Apply(bool redo)
    {
        // The cast throws unless the annotation implements IEndpointAnnotation.
        var endpoint = (IEndpointAnnotation)_annotation;
        endpoint.Start = redo ? _newStart : _oldStart;
        endpoint.End = redo ? _newEnd : _oldEnd;
        // The control point is restored only for curvable annotations. For others, both control
        // values are ignored.
        if (_annotation is ICurvableEndpointAnnotation curvable)
        {
            curvable.ControlPoint = redo ? _newControl : _oldControl;
        }
    }
}

public sealed class ResizeTextAnnotationCommand : DocumentCommand
{
    private readonly TextAnnotation _annotation;
    private readonly SKPoint _oldPosition;
    private readonly float _oldFontSize;
    private readonly SKPoint _newPosition;
    private readonly float _newFontSize;

    public ResizeTextAnnotationCommand(
        CaptureDocument document,
        TextAnnotation annotation,
        SKPoint oldPosition,
        float oldFontSize,
        SKPoint newPosition,
        float newFontSize)
        : base(document, "Resize text")
    {
        ArgumentNullException.ThrowIfNull(annotation);
        _annotation = annotation;
        _oldPosition = oldPosition;
        _oldFontSize = oldFontSize;
        _newPosition = newPosition;
        _newFontSize = newFontSize;
    }

    protected override void Apply(bool redo)
    {
        _annotation.Position = redo ? _newPosition : _oldPosition;
        _annotation.FontSize = redo ? _newFontSize : _oldFontSize;
    }
}

public sealed class ChangeStyleCommand : DocumentCommand
{
    private readonly Annotation _annotation;
    private readonly StrokeStyle _oldStyle;
    private readonly StrokeStyle _newStyle;

    public ChangeStyleCommand(CaptureDocument document, Annotation annotation, StrokeStyle oldStyle, StrokeStyle newStyle)
        : base(document, "Change style")
    {
        ArgumentNullException.ThrowIfNull(annotation);
        _annotation = annotation;
        _oldStyle = oldStyle;
        _newStyle = newStyle;
    }

    protected override void Apply(bool redo) => _annotation.Style = redo ? _newStyle : _oldStyle;
}

public sealed class EditTextCommand : DocumentCommand
{
    private readonly TextAnnotation _annotation;
    private readonly string _oldText;
    private readonly string _newText;
    private readonly StrokeStyle _oldStyle;
    private readonly StrokeStyle _newStyle;
    private readonly float _oldFontSize;
    private readonly float _newFontSize;

    public EditTextCommand(
        CaptureDocument document,
        TextAnnotation annotation,
        string oldText,
        string newText,
        StrokeStyle oldStyle,
        StrokeStyle newStyle,
        float oldFontSize,
        float newFontSize)
        : base(document, "Edit text")
    {
        ArgumentNullException.ThrowIfNull(annotation);
        _annotation = annotation;
        _oldText = oldText;
        _newText = newText;
        _oldStyle = oldStyle;
        _newStyle = newStyle;
        _oldFontSize = oldFontSize;
        _newFontSize = newFontSize;
    }

    protected override void Apply(bool redo)
    {
        // Text, style and font size switch together as one undo step.
        _annotation.Text = redo ? _newText : _oldText;
        _annotation.Style = redo ? _newStyle : _oldStyle;
        _annotation.FontSize = redo ? _newFontSize : _oldFontSize;
    }
}

public sealed class EditShapeTextCommand : DocumentCommand
{
    private readonly ShapeAnnotation _annotation;
    private readonly string _oldText;
    private readonly string _newText;
    private readonly float _oldFontSize;
    private readonly float _newFontSize;
    private readonly SKColor? _oldTextColor;
    private readonly SKColor? _newTextColor;

    public EditShapeTextCommand(
        CaptureDocument document,
        ShapeAnnotation annotation,
        string oldText,
        string newText,
        float oldFontSize,
        float newFontSize,
        SKColor? oldTextColor,
        SKColor? newTextColor)
        : base(document, "Edit shape text")
    {
        ArgumentNullException.ThrowIfNull(annotation);
        _annotation = annotation;
        _oldText = oldText;
        _newText = newText;
        _oldFontSize = oldFontSize;
        _newFontSize = newFontSize;
        _oldTextColor = oldTextColor;
        _newTextColor = newTextColor;
    }

    protected override void Apply(bool redo)
    {
        _annotation.Text = redo ? _newText : _oldText;
        _annotation.FontSize = redo ? _newFontSize : _oldFontSize;
        // The text color is nullable, and null is restored as null.
        _annotation.TextColor = redo ? _newTextColor : _oldTextColor;
    }
}

/// <summary>
/// Crops the capture to <c>cropRect</c>, or enlarges the canvas where the rectangle reaches
/// outside the image. Annotations move with the image; undo restores the old bitmap.
/// </summary>
public sealed class CropDocumentCommand : DocumentCommand
{
    private readonly SKRectI _cropRect;
    private readonly SKBitmap _oldImage;
    private SKBitmap? _newImage;

    /// <summary>
    /// The description is chosen from the rect at construction: a rect inside the image is a crop,
    /// anything else is a canvas resize.
    /// </summary>
    public CropDocumentCommand(CaptureDocument document, SKRectI cropRect)
        : base(document, SelectionGeometry.IsInsideImage(cropRect, document.Width, document.Height) ? "Crop image" : "Resize canvas")
    {
        _cropRect = cropRect;
        // The old bitmap is kept by reference for undo.
        _oldImage = document.Image;
    }

    protected override void Apply(bool redo)
    {
        if (redo)
        {
            // The new bitmap is built on the first redo and reused afterwards, so every redo
            // applies the same bitmap.
            _newImage ??= SelectionGeometry.IsInsideImage(_cropRect, Document.Width, Document.Height)
                ? SelectionGeometry.Crop(_oldImage, _cropRect)
                : SelectionGeometry.ResizeCanvas(_oldImage, _cropRect);
            // Content shifts by the negated crop origin. For example, a crop at (100,40) moves it
            // by (-100,-40), and undo moves it back by (100,40).
            Document.ApplyImageReplacement(_newImage, new SKPoint(-_cropRect.Left, -_cropRect.Top));
        }
        else
        {
            Document.ApplyImageReplacement(_oldImage, new SKPoint(_cropRect.Left, _cropRect.Top));
        }
    }
}
