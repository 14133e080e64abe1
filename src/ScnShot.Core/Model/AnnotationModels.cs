using SkiaSharp;

namespace ScnShot.Core.Model;

public enum ArrowKind
{
    Single,
    Double,
    /// <summary>
    /// Elbow arrows get a separate Control handle, as EndpointHandle describes.
    /// </summary>
    Elbow,
}

public enum ShapeKind
{
    RoundedRectangle,
    Triangle,
    Diamond,
    Pentagon,
    Hexagon,
    Star,
    SpeechBubble,
    Checkmark,
    Cross,
    CurlyBrace,
}

public enum StrokeDashStyle
{
    Solid,
    Dashed,
    Dotted,
}

/// <summary>
/// Common endpoint-handle vocabulary used by the editor.
/// Elbow arrows expose Start, End and Control as independent handles.
/// </summary>
public enum EndpointHandle
{
    /// <summary>
    /// None is the zero value, so an unset handle means nothing is grabbed.
    /// </summary>
    None,
    Start,
    End,
    Control,
}
