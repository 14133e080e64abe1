/*
 * Defines five named options; values count up from zero in order.
 */
namespace ScnShot.App.Views;

public enum RegionCaptureAction
{
    /// <summary>
    /// Edit is zero, so an unset value reads as Edit.
    /// </summary>
    Edit,
    Copy,
    Pin,
    Ocr,
    Scroll
}
