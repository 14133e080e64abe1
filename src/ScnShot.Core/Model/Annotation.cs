/*
 * Abstract base for annotations drawn over an image; each subclass supplies its own bounds,
 * rendering, hit testing in image coordinates, moving and cloning.
 */
using System;
using SkiaSharp;

namespace ScnShot.Core.Model;

public abstract class Annotation
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public StrokeStyle Style { get; set; }

    protected Annotation(StrokeStyle style)
    {
        Style = style;
    }

    public abstract SKRect Bounds { get; }
    public abstract void Render(SKCanvas canvas);
    public abstract bool HitTest(SKPoint imagePoint, float tolerance = 6f);
    public abstract void Offset(SKPoint delta);
    public abstract Annotation Clone();
}
