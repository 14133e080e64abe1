/*
 * Scrolls by simulated input: the cursor is placed at the point, then one wheel event per notch is
 * sent in a single SendInput call.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ScnShot.Core.Platform;
using SkiaSharp;
using static ScnShot.Platform.Windows.NativeMethods;

namespace ScnShot.Platform.Windows.Input;

/// <summary>
/// Moves the cursor to a virtual-screen point and sends mouse-wheel-down notches there.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsScrollInputService : IScrollInputService
{
    public void ScrollDownAt(SKPointI virtualScreenPoint, int wheelNotches = 3)
    {
        if (wheelNotches <= 0)
        {
            return;
        }

        // The wheel inputs carry no coordinates, so moving the cursor first decides where they
        // apply.
        SetCursorPos(virtualScreenPoint.X, virtualScreenPoint.Y);

        var inputs = new INPUT[wheelNotches];
        for (var i = 0; i < inputs.Length; i++)
        {
            inputs[i].type = INPUT_MOUSE;
            // A negative WHEEL_DELTA is one notch toward the user, which scrolls down. mouseData
            // is unsigned, hence the unchecked cast.
            inputs[i].mi.mouseData = unchecked((uint)-WHEEL_DELTA);
            inputs[i].mi.dwFlags = MOUSEEVENTF_WHEEL;
        }

        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }
}
