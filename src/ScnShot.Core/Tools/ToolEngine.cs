/*
 * Defines the editor's tool kinds, the combinable modifier flags and the ITool contract. A tool
 * receives pointer down, move and up events in image coordinates, together with a shared context
 * and the held modifiers. It can also draw an in-progress preview onto a canvas and be cancelled.
 */
using ScnShot.Core.Undo;
using SkiaSharp;

namespace ScnShot.Core.Tools;

public enum ToolType
{
    Select,
    Arrow,
    Rectangle,
    Text,
    Highlight,
    Crop,
    Blur,
    Step,
    Ellipse,
    Line,
    Freehand,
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
    DoubleArrow,
    ElbowArrow,
    Marker,
}

/// <summary>
/// The values are powers of two so modifiers combine bitwise, for example Shift|Control is 3.
/// </summary>
[Flags]
public enum ToolModifiers
{
    None = 0,
    Shift = 1,
    Control = 2,
    Alt = 4,
}

public interface ITool
{
    ToolType Kind { get; }
    void OnPointerDown(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers);
    void OnPointerMove(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers);
    void OnPointerUp(ToolContext context, SKPoint imagePoint, ToolModifiers modifiers);
    void RenderPreview(SKCanvas canvas);
    void Cancel();
}
