using ScnShot.Core.Platform;
using ScnShot.Core.Settings;
using SkiaSharp;

namespace ScnShot.Tests.UI;

/// <summary>
/// A desktop the test drew: a tall page seen through a screen-sized window. Wheel input scrolls
/// the page under the screen until its end, as a browser would.
/// </summary>
public sealed class FakeDesktop : IScreenCaptureService, IScrollInputService
{
    private readonly SKBitmap _page;

    public FakeDesktop(int width, int height, int pageHeight = 0, int pixelsPerNotch = 60)
    {
        Width = width;
        Height = height;
        PixelsPerNotch = pixelsPerNotch;
        // The page is never shorter than the screen, so the clamp in ScrollDownAt stays
        // non-negative; the default pageHeight of 0 yields a page exactly one screen tall that
        // cannot scroll.
        _page = new SKBitmap(width, Math.Max(height, pageHeight), SKColorType.Bgra8888, SKAlphaType.Premul);
        // The fixed seed makes the page pixels identical on every run.
        var random = new Random(7);
        for (var y = 0; y < _page.Height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // The byte casts wrap, so green repeats every 256 / 7 rows and blue every 256 / 3
                // columns; the random red channel keeps rows that repeat apart.
                _page.SetPixel(x, y, new SKColor((byte)random.Next(256), (byte)(y * 7), (byte)(x * 3)));
            }
        }
    }

    public int Width { get; }
    public int Height { get; }
    public int PixelsPerNotch { get; }
    public int ScrollOffset { get; private set; }
    public int Captures { get; private set; }
    public int ScrollCalls { get; private set; }
    public SKBitmap Page => _page;

    public CapturedScreen CaptureVirtualScreen()
    {
        Captures++;
        var bounds = new SKRectI(0, 0, Width, Height);
        var monitor = new MonitorInfo("TEST", bounds, bounds, 96, 96, true);
        return new CapturedScreen(CaptureRegion(bounds), bounds, [monitor]);
    }

    public SKBitmap CaptureRegion(SKRectI virtualBounds)
    {
        var shifted = virtualBounds;
        // Moves the screen rectangle down by the scroll so it selects the visible part of the
        // page.
        shifted.Offset(0, ScrollOffset);
        using var subset = new SKBitmap();
        _page.ExtractSubset(subset, shifted);
        // The copy outlives the disposed subset, which shares the page's pixels.
        return subset.Copy();
    }

    public void ScrollDownAt(SKPointI virtualScreenPoint, int wheelNotches = 3)
    {
        ScrollCalls++;
        // With height 600, page 1000 and 60 pixels per notch, three notches add 180; the third
        // call's 540 is clamped to 400.
        ScrollOffset = Math.Min(_page.Height - Height, ScrollOffset + wheelNotches * PixelsPerNotch);
    }
}

/// <summary>A clipboard that keeps what it was given.</summary>
public sealed class RecordingClipboard : IClipboardService
{
    public SKBitmap? Image { get; private set; }
    public string? Text { get; private set; }

    public bool TryCopyImage(SKImage image, byte[] pngBytes)
    {
        // Decodes the PNG bytes and ignores the SKImage, so tests see what the encoded bytes hold.
        Image = SKBitmap.Decode(pngBytes);
        return true;
    }

    public bool TryCopyText(string text)
    {
        Text = text;
        return true;
    }
}

public sealed class FakeOcr(string text) : IOcrService
{
    public Task<string> RecognizeTextAsync(SKBitmap bitmap, CancellationToken cancellationToken = default) =>
        Task.FromResult(text);
}

public sealed class FixedWindows(params SKRectI[] windows) : IWindowEnumerationService
{
    public IReadOnlyList<SKRectI> GetVisibleWindowBounds() => windows;
}

public sealed class FakeHotkeys(HotkeyRegistrationResult registration, bool backupAvailable = true) : IHotkeyService
{
    public event EventHandler? HotkeyPressed;

    public List<BackupHotkeyPreset> BackupRequests { get; } = [];
    public int Registrations { get; private set; }

    public HotkeyRegistrationResult Register()
    {
        Registrations++;
        return registration;
    }

    public bool SetBackupHotkey(BackupHotkeyPreset preset)
    {
        BackupRequests.Add(preset);
        // The constructor flag alone decides whether the backup hotkey is reported as set.
        return backupAvailable;
    }

    /// <summary>
    /// Raises HotkeyPressed as a real key press would.
    /// </summary>
    public void Press() => HotkeyPressed?.Invoke(this, EventArgs.Empty);

    public void Dispose() { }
}

public sealed class FakeStartup : IStartupService
{
    public bool IsEnabled { get; private set; }

    public bool SetEnabled(bool enabled)
    {
        IsEnabled = enabled;
        return true;
    }

    public void RepairIfEnabled() { }
}

public sealed class MemoryTokenStore : ISecureTokenStore
{
    public Dictionary<string, string> Tokens { get; } = [];

    /// <summary>
    /// Unknown names yield null.
    /// </summary>
    public string? ReadToken(string name) => Tokens.GetValueOrDefault(name);
    public void WriteToken(string name, string value) => Tokens[name] = value;
    public void DeleteToken(string name) => Tokens.Remove(name);
}

public sealed class FixedMachineId(string deviceId) : IMachineIdProvider
{
    public string GetDeviceId() => deviceId;
}
