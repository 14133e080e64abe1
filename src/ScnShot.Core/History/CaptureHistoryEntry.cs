/*
 * Immutable record linking one capture's id, time, size and stored file paths.
 */
namespace ScnShot.Core.History;

public sealed record CaptureHistoryEntry(
    string Id,
    DateTimeOffset CapturedAt,
    int Width,
    int Height,
    string ImagePath,
    string ThumbnailPath,
    string MetadataPath);
