/*
 * Copies screen pixels through GDI into a new SkiaSharp bitmap that the caller owns.
 * CaptureVirtualScreen gets the desktop bounds and the monitor list from the monitor service and
 * passes the same bounds to CaptureRegion, so pixel (0,0) of the result is the top-left corner of
 * those bounds. CaptureRegion blits from the screen DC into a DIB section, copies the rows out
 * with alpha forced to opaque, and then releases the GDI objects it obtained.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ScnShot.Core.Platform;
using SkiaSharp;
using static ScnShot.Platform.Windows.NativeMethods;

namespace ScnShot.Platform.Windows.Capture;

/// <summary>
/// GDI screen capture of the virtual desktop into opaque Bgra8888 bitmaps.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsScreenCaptureService : IScreenCaptureService
{
    private readonly IMonitorService _monitorService;

    public WindowsScreenCaptureService(IMonitorService monitorService)
    {
        ArgumentNullException.ThrowIfNull(monitorService);
        _monitorService = monitorService;
    }

    public CapturedScreen CaptureVirtualScreen()
    {
        var bounds = _monitorService.GetVirtualScreenBounds();
        var monitors = _monitorService.GetMonitors();
        return new CapturedScreen(CaptureRegion(bounds), bounds, monitors);
    }

    /// <summary>
    /// Coordinates are virtual-screen pixels and may be negative. For bounds (-1920, 0, 1920, 1080)
    /// the blit reads from x = -1920 into a 3840 x 1080 bitmap. Empty or inverted bounds throw
    /// before any GDI call is made.
    /// </summary>
    public unsafe SKBitmap CaptureRegion(SKRectI virtualBounds)
    {
        var width = virtualBounds.Width;
        var height = virtualBounds.Height;
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentException("Capture region must not be empty.", nameof(virtualBounds));
        }

        var header = new BITMAPINFOHEADER
        {
            biSize = sizeof(BITMAPINFOHEADER),
            biWidth = width,
            biHeight = -height, // top-down rows
            biPlanes = 1,
            biBitCount = 32,
            biCompression = BI_RGB,
        };

        var screenDc = GetDC(IntPtr.Zero);
        var memoryDc = CreateCompatibleDC(screenDc);
        // The DIB section exposes its pixel memory through bits, which is valid only while dib
        // exists, so the rows are copied out before the finally block deletes it.
        var dib = CreateDIBSection(screenDc, ref header, DIB_RGB_COLORS, out var bits, IntPtr.Zero, 0);
        var previous = IntPtr.Zero;
        try
        {
            if (dib == IntPtr.Zero || bits == IntPtr.Zero)
            {
                throw new InvalidOperationException("Could not create the capture bitmap.");
            }

            // The previously selected object is kept so it can be put back before the DIB is
            // deleted, because DeleteObject fails on a bitmap that is still selected into a DC.
            previous = SelectObject(memoryDc, dib);

            // CAPTUREBLT also copies layered windows.
            if (!BitBlt(memoryDc, 0, 0, width, height, screenDc, virtualBounds.Left, virtualBounds.Top, SRCCOPY | CAPTUREBLT))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }

            var bitmap = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
            // A 32-bit DIB row holds exactly width pixels with no padding, so source row y starts
            // at y * width. The Skia bitmap may pad its rows, which is why each target row is
            // addressed through RowBytes.
            var source = new ReadOnlySpan<uint>((void*)bits, width * height);
            var target = (byte*)bitmap.GetPixels();
            for (var y = 0; y < height; y++)
            {
                var row = new Span<uint>(target + (long)y * bitmap.RowBytes, width);
                source.Slice(y * width, width).CopyTo(row);
                for (var x = 0; x < row.Length; x++)
                {
                    row[x] |= 0xFF000000; // GDI leaves the alpha byte undefined
                }
            }

            // The pixels were written through a raw pointer, so Skia is told that its content
            // changed.
            bitmap.NotifyPixelsChanged();
            return bitmap;
        }
        finally
        {
            if (previous != IntPtr.Zero)
            {
                SelectObject(memoryDc, previous);
            }

            if (dib != IntPtr.Zero)
            {
                DeleteObject(dib);
            }

            DeleteDC(memoryDc);
            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }
}
