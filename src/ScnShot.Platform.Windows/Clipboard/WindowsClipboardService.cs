/*
 * Puts image or text data on the Win32 clipboard. TryCopyImage builds a CF_DIB copy of the image
 * and, when the PNG format is registered, offers the caller's PNG bytes ahead of it. TryCopyText
 * sends null-terminated UTF-16 text. Both go through TrySetClipboard, which opens the clipboard
 * for a temporary owner window, empties it and passes each format to TrySetData in a global memory
 * block. Clipboard failures return false instead of throwing.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using ScnShot.Core.Platform;
using SkiaSharp;
using static ScnShot.Platform.Windows.NativeMethods;

namespace ScnShot.Platform.Windows.Clipboard;

/// <summary>
/// Writes images (registered "PNG" format + CF_DIB) and Unicode text to the Win32 clipboard.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsClipboardService : IClipboardService
{
    /// <summary>
    /// RegisterClipboardFormat returns 0 on failure, and TryCopyImage then sends only CF_DIB.
    /// </summary>
    private static readonly uint PngFormat = RegisterClipboardFormat("PNG");

    public bool TryCopyImage(SKImage image, byte[] pngBytes)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(pngBytes);

        var dib = CreateDib(image);
        if (dib is null)
        {
            return false;
        }

        return PngFormat == 0
            ? TrySetClipboard((CF_DIB, dib))
            : TrySetClipboard((PngFormat, pngBytes), (CF_DIB, dib));
    }

    public bool TryCopyText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // CF_UNICODETEXT needs a terminating null, and appending "\0" adds two bytes, so "ab"
        // becomes 6 bytes.
        return TrySetClipboard((CF_UNICODETEXT, Encoding.Unicode.GetBytes(text + "\0")));
    }

    // BITMAPINFOHEADER followed by bottom-up 32-bit BGRA rows.
    private static unsafe byte[]? CreateDib(SKImage image)
    {
        var width = image.Width;
        var height = image.Height;
        var stride = width * 4;
        var headerSize = sizeof(BITMAPINFOHEADER);
        var pixels = new byte[stride * height];
        fixed (byte* pixelPtr = pixels)
        {
            // Reading as Bgra8888 Unpremul converts any source format into straight-alpha BGRA,
            // which is what a 32-bit BI_RGB DIB holds. If the read fails, the method returns null
            // and the copy is abandoned.
            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            if (!image.ReadPixels(info, (IntPtr)pixelPtr, stride, 0, 0))
            {
                return null;
            }
        }

        var dib = new byte[headerSize + pixels.Length];
        var header = new BITMAPINFOHEADER
        {
            biSize = headerSize,
            biWidth = width,
            biHeight = height,
            biPlanes = 1,
            biBitCount = 32,
            biCompression = BI_RGB,
            biSizeImage = (uint)pixels.Length,
        };
        MemoryMarshal.Write(dib, in header);

        for (var y = 0; y < height; y++)
        {
            // A positive biHeight means bottom-up rows, so DIB row y takes image row height - 1 -
            // y. With height 3, DIB rows 0, 1 and 2 take image rows 2, 1 and 0.
            pixels.AsSpan((height - 1 - y) * stride, stride).CopyTo(dib.AsSpan(headerSize + (y * stride)));
        }

        return dib;
    }

    private static bool TrySetClipboard(params (uint Format, byte[] Data)[] items)
    {
        // SetClipboardData needs an owner window; a throwaway message-only window serves.
        var owner = CreateWindowEx(0, "STATIC", null, 0, 0, 0, 0, 0, HWND_MESSAGE, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        // If the window cannot be created, owner is zero and the clipboard is opened without an
        // owner.
        try
        {
            if (!TryOpenClipboard(owner))
            {
                return false;
            }

            try
            {
                // Clears the old formats and makes owner the clipboard owner.
                if (!EmptyClipboard())
                {
                    return false;
                }

                // A failure stops the loop and returns false, but any formats already set stay on
                // the clipboard.
                foreach (var (format, data) in items)
                {
                    if (!TrySetData(format, data))
                    {
                        return false;
                    }
                }

                return true;
            }
            finally
            {
                CloseClipboard();
            }
        }
        finally
        {
            if (owner != IntPtr.Zero)
            {
                DestroyWindow(owner);
            }
        }
    }

    private static bool TryOpenClipboard(IntPtr owner)
    {
        // Another process may hold the clipboard for a moment.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (OpenClipboard(owner))
            {
                return true;
            }

            // Ten attempts with 20 ms sleeps give up after roughly 200 ms of waiting.
            Thread.Sleep(20);
        }

        return false;
    }

    private static bool TrySetData(uint format, byte[] data)
    {
        // Clipboard data must be a movable global block. It is locked only long enough to copy the
        // bytes in and is unlocked before SetClipboardData takes it.
        var handle = GlobalAlloc(GMEM_MOVEABLE, (nuint)data.Length);
        if (handle == IntPtr.Zero)
        {
            return false;
        }

        var target = GlobalLock(handle);
        if (target == IntPtr.Zero)
        {
            GlobalFree(handle);
            return false;
        }

        Marshal.Copy(data, 0, target, data.Length);
        GlobalUnlock(handle);

        // On success the clipboard owns the memory.
        if (SetClipboardData(format, handle) == IntPtr.Zero)
        {
            GlobalFree(handle);
            return false;
        }

        return true;
    }
}
