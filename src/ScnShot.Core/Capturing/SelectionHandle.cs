/*
 * Which part a selection drag grabs: none, whole, or corner/edge.
 */
namespace ScnShot.Core.Capturing;

public enum SelectionHandle
{
    None = 0,
    Move = 1,
    TopLeft = 2,
    Top = 3,
    TopRight = 4,
    Right = 5,
    BottomRight = 6,
    Bottom = 7,
    BottomLeft = 8,
    Left = 9,
}
