using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using ScnShot.App.Views;
using ScnShot.Core.Capturing;
using ScnShot.Core.Platform;
using SkiaSharp;

namespace ScnShot.App.Services;

/// <summary>
/// Coordinates transparent region capture: native full-virtual "freeze", cropping to the
/// selection rectangle, and handing the cropped bitmap and the chosen action to the onRegionCaptured callback.
/// </summary>
public sealed class CaptureOrchestrator
{
    private readonly IScreenCaptureService _screenCaptureService;
    private readonly Action<SKBitmap, RegionCaptureAction> _onRegionCaptured;
    private readonly Action _onCaptureCancelled;
    private readonly IWindowEnumerationService _windowEnumerationService;
    private readonly IScrollInputService _scrollInputService;

    /// <summary>
    /// Caps loop iterations, and the first frame counts as one, so the stitcher never gets more
    /// than 80 frames.
    /// </summary>
    private const int MaxScrollFrames = 80;
    /// <summary>
    /// Checked before each scroll, so the final height can pass this cap by up to one scroll delta.
    /// </summary>
    private const int MaxStitchedHeightPx = 30000;
    /// <summary>
    /// Wait after each wheel input before grabbing, so the page has time to move and repaint.
    /// </summary>
    private const int ScrollDelayMs = 420;
    /// <summary>
    /// Extra wait before the single re-grab when a frame changed but no scroll offset was found.
    /// </summary>
    private const int RetrySettleDelayMs = 280;

    // Interlocked int instead of volatile bool so the start gate is atomic.
    private int _isCaptureActive;

    /// <summary>
    /// Only the capture service and the success callback are required. Without a window service the
    /// selector gets null window bounds. Without a scroll input service a Scroll selection goes
    /// through the plain crop path.
    /// </summary>
    public CaptureOrchestrator(
        IScreenCaptureService screenCaptureService,
        Action<SKBitmap, RegionCaptureAction> onRegionCaptured,
        Action onCaptureCancelled = null,
        IWindowEnumerationService windowEnumerationService = null,
        IScrollInputService scrollInputService = null)
    {
        ArgumentNullException.ThrowIfNull(screenCaptureService);
        ArgumentNullException.ThrowIfNull(onRegionCaptured);

        _screenCaptureService = screenCaptureService;
        _onRegionCaptured = onRegionCaptured;
        _onCaptureCancelled = onCaptureCancelled;
        _windowEnumerationService = windowEnumerationService;
        _scrollInputService = scrollInputService;
    }

    /// <summary>True while the freeze overlay and crop workflow are still running.</summary>
    public bool IsCaptureActive => Volatile.Read(ref _isCaptureActive) != 0;

    /// <summary>
    /// Captures the full virtual screen, shows transparent region selection, crops to bounds.
    /// Invokes <see cref="_onRegionCaptured"/> only when the user confirms a non-empty region.
    /// </summary>
    public async Task StartRegionCaptureAsync()
    {
        // Atomic start gate: prevents overlapping freeze/selection sessions when toolbar,
        // keyboard, or tray invoke concurrently.
        if (Interlocked.CompareExchange(ref _isCaptureActive, 1, 0) != 0)
        {
            AppLogger.Info("CaptureOrchestrator: capture ignored because a capture is already active.");
            return;
        }

        // Declared outside the try so the finally can dispose it on any exit path.
        CapturedScreen capturedScreen = null;
        try
        {
            // Enumerate the real OS windows BEFORE the overlay covers them — "Click window" mode
            // snaps to these.
            var platformWindows = _windowEnumerationService?.GetVisibleWindowBounds();

            // Grab an opaque snapshot of the entire virtual desktop *before* the overlay appears.
            capturedScreen = _screenCaptureService.CaptureVirtualScreen();

            AppLogger.Info(
                $"Captured virtual screen: {capturedScreen.Bitmap.Width}x{capturedScreen.Bitmap.Height} "
                + $"at ({capturedScreen.VirtualBounds.Left},{capturedScreen.VirtualBounds.Top}) "
                + $"across {capturedScreen.Monitors.Count} monitor(s).");

            // Selection coordinates are relative to the frozen bitmap (top-left = virtual origin).
            var virtualOriginX = capturedScreen.VirtualBounds.Left;
            var virtualOriginY = capturedScreen.VirtualBounds.Top;

            var selector = new RegionSelectorWindow(capturedScreen, platformWindows);
            var selection = await selector.SelectRegionAsync();

            // Null means the selector was closed without a region.
            if (selection is null)
            {
                AppLogger.Info("Region capture cancelled by user.");
                _onCaptureCancelled?.Invoke();
                return;
            }

            if (selection.Value.Action == RegionCaptureAction.Scroll
                && _scrollInputService is not null)
            {
                // Selection bounds are relative to the bitmap. Adding the virtual origin gives
                // desktop coordinates for capture and wheel input. Example: origin Left = -1920
                // turns a selection at x = 100 into x = -1820.
                var virtualRegion = new SKRectI(
                    selection.Value.Bounds.Left + virtualOriginX,
                    selection.Value.Bounds.Top + virtualOriginY,
                    selection.Value.Bounds.Right + virtualOriginX,
                    selection.Value.Bounds.Bottom + virtualOriginY);

                // The auto-scroll controller works from its own captures of the region —
                // releasing the frozen virtual-desktop bitmap first keeps peak memory low
                // during a long scrolling capture.
                capturedScreen.Dispose();
                capturedScreen = null;

                var stitched = await RunScrollingCaptureAsync(virtualRegion);
                // A stitched result always goes on with the Edit action, whatever action the
                // selector reported. A null result is reported as a cancellation.
                if (stitched is not null)
                {
                    _onRegionCaptured(stitched, RegionCaptureAction.Edit);
                }
                else
                {
                    _onCaptureCancelled?.Invoke();
                }

                return;
            }

            var cropped = SelectionGeometry.Crop(capturedScreen.Bitmap, selection.Value.Bounds);
            AppLogger.Info(
                $"Cropped region: {cropped.Width}x{cropped.Height} from "
                + $"({selection.Value.Bounds.Left},{selection.Value.Bounds.Top}), "
                + $"action={selection.Value.Action}.");

            // Region bitmap is a copy — release the full virtual-screen snapshot immediately.
            capturedScreen.Dispose();
            capturedScreen = null;

            _onRegionCaptured(cropped, selection.Value.Action);
        }
        catch (Exception exception)
        {
            AppLogger.Error("Region capture workflow failed.", exception);
            _onCaptureCancelled?.Invoke();
        }
        finally
        {
            // capturedScreen can still be non-null here when an exception interrupts the
            // selection step itself (the normal paths above already dispose it and set it to null).
            capturedScreen?.Dispose();
            // Reset last, after disposal, so a new capture can only start once this one has fully
            // released the snapshot, including after an exception.
            Interlocked.Exchange(ref _isCaptureActive, 0);
        }
    }

    /// <summary>
    /// Captures the selected virtual region, drives OS wheel input under it, and stitches
    /// repeated frames into one tall opaque bitmap. Returns null if the region is too small.
    /// </summary>
    private async Task<SKBitmap> RunScrollingCaptureAsync(SKRectI virtualRegion)
    {
        // Regions narrower than 16 px or shorter than 24 px are rejected. The caller reports the
        // null as a cancellation.
        if (_scrollInputService is null || virtualRegion.Width < 16 || virtualRegion.Height < 24)
        {
            return null;
        }

        // Give the user a moment to see the selection rectangle before programmatic scrolling.
        await Task.Delay(140);

        // Set by the HUD's stop event and checked around every wait, so the loop ends at the next
        // step.
        var stopRequested = false;
        var progressWindow = new ScrollingProgressWindow();
        progressWindow.StopRequested += () => stopRequested = true;
        // Keep the HUD clear of the capture region.
        progressWindow.PositionOutsideRegion(virtualRegion.Left, virtualRegion.Top, virtualRegion.Bottom);
        progressWindow.Show();
        // Lets the HUD appear before the first grab.
        await Task.Delay(60);

        // Every frame kept for stitching lives here. The finally disposes all of them after
        // StitchVertical returns, whatever the outcome.
        var frames = new List<SKBitmap>();
        try
        {
            var firstFrame = _screenCaptureService.CaptureRegion(virtualRegion);
            frames.Add(firstFrame);
            // Running height estimate: the first frame's height plus each accepted scroll delta.
            var estimatedHeight = firstFrame.Height;
            progressWindow.UpdateProgress(frames.Count, estimatedHeight);

            var scrollY = virtualRegion.Top + (virtualRegion.Height / 2);
            // Side targets sit a fraction in from each edge. Math.Max keeps the clamp's upper
            // bound at least its lower bound. Example: width 600 gives leftX 60 and rightX 100.
            // Width 90 gives leftX 16 and rightX 36.
            var leftX = Math.Clamp(virtualRegion.Width / 10, 16, Math.Max(16, virtualRegion.Width / 3));
            var rightX = Math.Clamp(virtualRegion.Width / 6, 36, Math.Max(36, virtualRegion.Width / 3));
            // All three targets share the vertical midline. They are tried in turn when a wheel
            // step changes nothing.
            var scrollTargets = new[]
            {
                new SKPointI(
                    virtualRegion.Left + (virtualRegion.Width / 2),
                    scrollY), // center (no vertical scrollbar here) — best chance to actually scroll an unscrolled page
                new SKPointI(virtualRegion.Left + leftX, scrollY),
                new SKPointI(Math.Max(virtualRegion.Left + 8, virtualRegion.Right - rightX), scrollY),
            };

            // A tiny region (e.g. a small inner scrollbox) can turn one wheel notch into
            // more movement than the whole region height, which the stitcher then reports as a gap.
            // Start gentler the smaller the region is, then only shrink further if we keep getting
            // "can't find enough overlap" results at the gentler speed.
            var wheelNotches = virtualRegion.Height switch
            {
                < 400 => 1,
                < 700 => 2,
                _ => 3,
            };

            // Wheel strength from the switch above: a region 350 px tall uses 1 notch, 500 px uses
            // 2, and 800 px uses 3.
            var scrollTargetIndex = 0;
            // Counts unchanged grabs across the rotation. Reaching scrollTargets.Length (3) means
            // every target was tried without movement.
            var consecutiveIdentical = 0;
            // Counts changed frames with no usable overlap. Two in a row end the capture.
            var consecutiveUnmatched = 0;
            for (var frameIndex = 1; frameIndex < MaxScrollFrames; frameIndex++)
            {
                // Checked before scrolling, so no wheel input is sent once the cap is reached or
                // stop is pressed.
                if (estimatedHeight >= MaxStitchedHeightPx || stopRequested)
                {
                    break;
                }

                _scrollInputService.ScrollDownAt(scrollTargets[scrollTargetIndex], wheelNotches);
                await Task.Delay(ScrollDelayMs);
                if (stopRequested)
                {
                    break;
                }

                var nextFrame = _screenCaptureService.CaptureRegion(virtualRegion);

                if (ScrollingStitcher.AreFramesIdentical(frames[^1], nextFrame))
                {
                    // This scroll target probably isn't inside this page's actual scroll container
                    // (a no-op wheel delta) — dispose the freshly captured frame and retry from the
                    // next target in rotation before concluding the page really is exhausted.
                    nextFrame.Dispose();
                    consecutiveIdentical++;
                    scrollTargetIndex = (scrollTargetIndex + 1) % scrollTargets.Length;
                    if (consecutiveIdentical >= scrollTargets.Length)
                    {
                        break; // reached the end of the scrollable content
                    }

                    continue;
                }

                // Any real change resets the rotation counter, so the end of the content is only
                // detected after a full unchanged cycle.
                consecutiveIdentical = 0;

                var scrollDelta = ScrollingStitcher.FindVerticalScrollDelta(
                    frames[^1], nextFrame);

                // An animated/smooth-scrolling target may still be mid-animation when the
                // grab happens, even after the settle delay above. One quick re-grab catches it once
                // the animation completes.
                if (scrollDelta <= 0 && !stopRequested)
                {
                    nextFrame.Dispose();
                    await Task.Delay(RetrySettleDelayMs);
                    if (stopRequested)
                    {
                        break;
                    }

                    nextFrame = _screenCaptureService.CaptureRegion(virtualRegion);
                    // The re-grab goes through the same unchanged-frame handling, so it also
                    // advances the target rotation.
                    if (ScrollingStitcher.AreFramesIdentical(frames[^1], nextFrame))
                    {
                        nextFrame.Dispose();
                        consecutiveIdentical++;
                        scrollTargetIndex = (scrollTargetIndex + 1) % scrollTargets.Length;
                        if (consecutiveIdentical >= scrollTargets.Length)
                        {
                            break;
                        }

                        continue;
                    }

                    scrollDelta = ScrollingStitcher.FindVerticalScrollDelta(
                        frames[^1], nextFrame);
                }

                // Only a positive delta is accepted. Zero or negative counts as no match.
                if (scrollDelta > 0)
                {
                    consecutiveUnmatched = 0;
                    frames.Add(nextFrame);
                    // Example: a 600 px first frame followed by deltas of 180 and 175 gives an
                    // estimate of 955.
                    estimatedHeight += scrollDelta;
                    progressWindow.UpdateProgress(frames.Count, estimatedHeight);
                }
                else
                {
                    nextFrame.Dispose();
                    consecutiveUnmatched++;
                    // Each unmatched frame lowers the wheel step by one notch, never below 1, so a
                    // jump that was too large is retried smaller.
                    if (wheelNotches > 1)
                    {
                        wheelNotches--;
                    }

                    if (consecutiveUnmatched >= 2)
                    {
                        break;
                    }
                }
            }

            AppLogger.Info($"Scrolling capture finished with {frames.Count} frame(s), stitching...");
            // Stitching runs inside the try, so the HUD closes and the frames are released even if
            // it throws.
            return ScrollingStitcher.StitchVertical(frames);
        }
        finally
        {
            progressWindow.Close();
            foreach (var frame in frames)
            {
                frame.Dispose();
            }
        }
    }
}
