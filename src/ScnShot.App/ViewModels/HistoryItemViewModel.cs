using System;
using System.IO;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using ScnShot.Core.History;

namespace ScnShot.App.ViewModels;

/// <summary>
/// Single captures library card: thumbnail + metadata for the Recent captures tray at the bottom of the editor.
/// The thumbnail <see cref="Bitmap"/> is owned by this ViewModel and must be disposed when the
/// card is removed (cleared/deleted) or the library is replaced.
/// </summary>
public sealed partial class HistoryItemViewModel : ObservableObject, IDisposable
{
    private bool _disposed;

    public HistoryItemViewModel(CaptureHistoryEntry entry, bool isActive)
    {
        ArgumentNullException.ThrowIfNull(entry);

        Id = entry.Id;
        CapturedAt = entry.CapturedAt;
        Width = entry.Width;
        Height = entry.Height;
        ThumbnailPath = entry.ThumbnailPath;
        _isActive = isActive;
        // The thumbnail is decoded here, so each card holds its own bitmap from the moment it is
        // created. A missing or unreadable file gives null rather than an exception.
        _thumbnail = LoadBitmapUnlocked(entry.ThumbnailPath);
    }

    public string Id { get; }

    public DateTimeOffset CapturedAt { get; }

    public int Width { get; private set; }

    public int Height { get; private set; }

    /// <summary>Absolute path to the on-disk thumbnail PNG.</summary>
    public string ThumbnailPath { get; private set; }

    /// <summary>Owned thumbnail bitmap; null if the file is missing or unreadable.</summary>
    [ObservableProperty]
    private Bitmap _thumbnail;

    /// <summary>True for the card whose capture is currently shown on the active tab.</summary>
    [ObservableProperty]
    private bool _isActive;

    /// <summary>Small caption under the thumbnail, e.g. "1920 × 1080".</summary>
    public string DimensionsLabel => $"{Width} × {Height}";

    /// <summary>Small caption under the thumbnail, e.g. "2:34 PM" (falls back to date for older items).</summary>
    public string TimestampLabel
    {
        get
        {
            var local = CapturedAt.ToLocalTime();
            // Today is compared in local time, so a capture from before local midnight shows the
            // date, e.g. "Mar 3, 11:58 PM".
            return local.Date == DateTime.Today
                ? local.ToString("h:mm tt")
                : local.ToString("MMM d, h:mm tt");
        }
    }

    /// <summary>Tooltip with dimensions + timestamp.</summary>
    public string TooltipLabel => $"{DimensionsLabel} px • {CapturedAt.ToLocalTime():g}";

    /// <summary>
    /// Re-reads metadata from a refreshed <see cref="CaptureHistoryEntry"/> (same capture id) and
    /// reloads the thumbnail bitmap (e.g. after a non-destructive edit updates the on-disk thumb).
    /// </summary>
    public void RefreshFromEntry(CaptureHistoryEntry entry)
    {
        Width = entry.Width;
        Height = entry.Height;
        ThumbnailPath = entry.ThumbnailPath;

        // Load the new bitmap before touching the property. The old one is disposed only after the
        // binding points at the replacement, so the view never renders a disposed bitmap.
        var newThumb = LoadBitmapUnlocked(entry.ThumbnailPath);
        var old = Thumbnail;
        Thumbnail = newThumb;
        old?.Dispose();

        // Both labels are computed from Width/Height, so they need explicit notifications.
        // TimestampLabel is left alone because CapturedAt never changes.
        OnPropertyChanged(nameof(DimensionsLabel));
        OnPropertyChanged(nameof(TooltipLabel));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag makes repeated Dispose calls no-ops.
        _disposed = true;
        Thumbnail?.Dispose();
        Thumbnail = null;
    }

    /// <summary>
    /// Loads a PNG thumbnail without keeping a file lock and without making an extra decoded copy.
    /// Returns null if the file is missing or cannot be decoded (caller renders a placeholder).
    /// </summary>
    private static Bitmap LoadBitmapUnlocked(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            // The whole file is read and closed before decoding, so no file handle stays open
            // while the bitmap lives.
            using var memory = new MemoryStream(File.ReadAllBytes(path));
            return new Bitmap(memory);
        }
        catch
        {
            // Corrupt/locked file: missing thumbnail placeholder is acceptable for the library UI.
            return null;
        }
    }
}
