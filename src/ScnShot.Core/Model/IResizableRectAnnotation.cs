using SkiaSharp;

namespace ScnShot.Core.Model;

/// <summary>
/// Rectangular annotations implement this interface so editor input can drag one
/// corner/edge handle without knowing each concrete annotation type.
/// </summary>
public interface IResizableRectAnnotation
{
    /// <summary>
    /// Settable so a handle drag can replace the whole rectangle in one assignment.
    /// </summary>
    SKRect Rect { get; set; }
}
