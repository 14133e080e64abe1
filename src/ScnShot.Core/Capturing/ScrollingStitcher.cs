/*
 * Measures how far content scrolled between two equally sized screenshots and stitches a series of
 * them into one tall bitmap. Each frame is reduced to a per-row grayscale signature of up to 64
 * columns, sampled inside the left and right margins, plus a per-row edge-energy sum. Unchanged
 * rows at the top and bottom and unchanged textured columns are set aside. Each shift that still
 * leaves a minimum overlap is then scored on the signatures. The twelve lowest-scoring shifts are
 * re-checked on sampled RGB pixels to pick the delta. StitchVertical chains these deltas frame to
 * frame and appends only the newly revealed rows of each frame.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace ScnShot.Core.Capturing;

public static class ScrollingStitcher
{
    /// <summary>
    /// Mean per-row gray difference at or below which two frames, or their scrolling band, count as
    /// unchanged, so no scroll is reported.
    /// </summary>
    private const double IdenticalFrameThreshold = 1.2;
    /// <summary>
    /// Per-row gray difference above which a row ends a static top or bottom band.
    /// </summary>
    private const double StaticRowThreshold = 2.0;
    /// <summary>
    /// A column is masked out as static when its mean difference is at most this value and its mean
    /// gray change between sampled rows is at least ColumnVerticalEnergyThreshold, so it is
    /// unchanged yet textured.
    /// </summary>
    private const double StaticColumnThreshold = 2.5;
    private const double ColumnVerticalEnergyThreshold = 1.5;
    /// <summary>
    /// Limits on the trimmed RGB error per channel byte that a candidate shift must pass during
    /// verification, overall and over textured rows.
    /// </summary>
    private const double MaxOverallErrorThreshold = 12.0;
    private const double MaxTexturedErrorThreshold = 16.0;
    /// <summary>
    /// Cap on one row's error, so that a few badly mismatched rows cannot dominate an average.
    /// </summary>
    private const double RowOutlierCap = 36.0;
    /// <summary>
    /// Share of the sorted row errors, lowest first, that the trimmed mean keeps; for example 8 of
    /// 10.
    /// </summary>
    private const double TrimmedKeepFraction = 0.8;
    private const int SignatureColumns = 64;
    /// <summary>
    /// Sum of gray steps across a row's signature at or above which the row counts as textured.
    /// </summary>
    private const int RowEdgeThreshold = 28;
    /// <summary>
    /// Number of best signature matches kept for RGB verification.
    /// </summary>
    private const int TopCandidateCount = 12;

    /// <summary>
    /// Frames of different sizes are never identical, while frames smaller than 16x24 always count
    /// as identical. Otherwise the answer is true when the row-for-row signature difference is at
    /// most IdenticalFrameThreshold.
    /// </summary>
    public static bool AreFramesIdentical(SKBitmap previous, SKBitmap current)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);

        if (previous.Width != current.Width || previous.Height != current.Height)
        {
            return false;
        }

        var width = previous.Width;
        var height = previous.Height;
        if (width < 16 || height < 24)
        {
            return true;
        }

        // For width 1000: padLeft is 80, padRight is 120 and sampling spans x 80..880. cols is
        // min(64, 800), which is 64.
        var padLeft = Math.Clamp((int)(width * 0.08), 2, Math.Max(2, width / 5));
        var padRight = Math.Clamp((int)(width * 0.12), 2, Math.Max(2, width / 4));
        var startX = padLeft;
        var endX = Math.Max(startX + 4, width - padRight);
        var cols = Math.Min(SignatureColumns, endX - startX);

        var prevSig = new byte[height * cols];
        var currSig = new byte[height * cols];
        var prevEdge = new int[height];
        var currEdge = new int[height];

        BuildRowSignatures(previous, startX, endX, cols, prevSig, prevEdge);
        BuildRowSignatures(current, startX, endX, cols, currSig, currEdge);

        var mad = ComputeSignatureRangeMad(prevSig, currSig, cols, 0, 0, height);
        return mad <= IdenticalFrameThreshold;
    }

    /// <summary>
    /// A positive result means row y+delta of previous matches row y of current, so content moved
    /// up by delta rows. The result is 0 when no scroll is found.
    /// </summary>
    public static int FindVerticalScrollDelta(SKBitmap previous, SKBitmap current)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);
        return FindScrollMatch(previous, current).DeltaY;
    }

    public static SKBitmap StitchVertical(IReadOnlyList<SKBitmap> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);

        if (frames.Count == 0)
        {
            throw new ArgumentException("At least one frame is required.", nameof(frames));
        }

        var firstFrame = frames[0];
        if (frames.Count == 1)
        {
            return firstFrame.Copy();
        }

        var contributions = new List<(SKBitmap Frame, int DeltaFull)>(frames.Count);
        var maxBottomStatic = 0;
        SKBitmap previousFrame = firstFrame;

        for (var index = 1; index < frames.Count; index++)
        {
            var currentFrame = frames[index];
            if (currentFrame.Width != firstFrame.Width || currentFrame.Height != firstFrame.Height)
            {
                // Frames that are skipped do not become previousFrame, so the next frame is
                // matched against the last accepted frame.
                continue;
            }

            var match = FindScrollMatch(previousFrame, currentFrame);
            if (match.DeltaY <= 0)
            {
                continue;
            }

            contributions.Add((currentFrame, match.DeltaY));
            // One bottom band height, the largest seen, is applied to every frame so that the
            // slices line up.
            if (match.BottomStatic > maxBottomStatic)
            {
                maxBottomStatic = match.BottomStatic;
            }

            previousFrame = currentFrame;
        }

        if (contributions.Count == 0)
        {
            return firstFrame.Copy();
        }

        // The band is capped at a quarter of the frame height; for example, a height of 800 allows
        // at most 200 rows.
        var bottomStatic = Math.Clamp(maxBottomStatic, 0, firstFrame.Height / 4);
        var outputHeight = firstFrame.Height;
        // Each accepted frame adds exactly its delta rows; for example, 800 + 300 + 250 gives
        // 1350.
        foreach (var contribution in contributions)
        {
            outputHeight += contribution.DeltaFull;
        }

        var output = new SKBitmap(new SKImageInfo(firstFrame.Width, outputHeight, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var outputCanvas = new SKCanvas(output);
        outputCanvas.Clear(SKColors.Transparent);

        var destinationY = 0;
        var sampling = new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None);

        // Draw the first frame without its static bottom band, then append each delta slice.
        var firstCopyHeight = firstFrame.Height - bottomStatic;
        outputCanvas.DrawBitmap(
            firstFrame,
            new SKRect(0, 0, firstFrame.Width, firstCopyHeight),
            new SKRect(0, 0, firstFrame.Width, firstCopyHeight),
            sampling);
        destinationY += firstCopyHeight;

        // Each slice comes from just above the static bottom band. With height 800, band 40 and
        // delta 300, source rows 460..760 are appended. Because slices come only from the bottom
        // of the content, the unchanged top rows appear once, from the first frame.
        foreach (var (frame, delta) in contributions)
        {
            var contentHeightFull = frame.Height - bottomStatic;
            // When delta exceeds the content height, fewer than delta rows are drawn, and the rows
            // left over keep the transparent Clear color.
            var sourceStart = Math.Max(0, contentHeightFull - delta);
            var drawHeight = contentHeightFull - sourceStart;

            if (drawHeight > 0)
            {
                var source = new SKRect(0, sourceStart, frame.Width, contentHeightFull);
                var destination = new SKRect(0, destinationY, frame.Width, destinationY + drawHeight);
                outputCanvas.DrawBitmap(frame, source, destination, sampling);
                destinationY += drawHeight;
            }
        }

        // The bottom band is taken from the last contributing frame and fills the final rows of
        // the output.
        if (bottomStatic > 0)
        {
            var lastFrame = contributions[^1].Frame;
            var source = new SKRect(0, lastFrame.Height - bottomStatic, lastFrame.Width, lastFrame.Height);
            var destination = new SKRect(0, destinationY, lastFrame.Width, destinationY + bottomStatic);
            outputCanvas.DrawBitmap(lastFrame, source, destination, sampling);
        }

        return output;
    }

    /// <summary>
    /// default, with DeltaY 0, means no scroll. TopStatic is reported but the stitcher reads only
    /// DeltaY and BottomStatic.
    /// </summary>
    private readonly record struct ScrollMatch(int DeltaY, int TopStatic, int BottomStatic);

    private static ScrollMatch FindScrollMatch(SKBitmap previous, SKBitmap current)
    {
        if (previous.Width != current.Width || previous.Height != current.Height)
        {
            return default;
        }

        var width = previous.Width;
        var height = previous.Height;
        if (width < 16 || height < 24)
        {
            return default;
        }

        var padLeft = Math.Clamp((int)(width * 0.08), 2, Math.Max(2, width / 5));
        var padRight = Math.Clamp((int)(width * 0.12), 2, Math.Max(2, width / 4));
        var startX = padLeft;
        var endX = Math.Max(startX + 4, width - padRight);
        var cols = Math.Min(SignatureColumns, endX - startX);

        var prevSig = new byte[height * cols];
        var currSig = new byte[height * cols];
        var prevEdge = new int[height];
        var currEdge = new int[height];

        BuildRowSignatures(previous, startX, endX, cols, prevSig, prevEdge);
        BuildRowSignatures(current, startX, endX, cols, currSig, currEdge);

        // A near-identical whole frame means nothing scrolled, so no shift search is done.
        var fullMad = ComputeSignatureRangeMad(prevSig, currSig, cols, 0, 0, height);
        if (fullMad <= IdenticalFrameThreshold)
        {
            return default;
        }

        var topStatic = DetectStaticTopBand(prevSig, currSig, prevEdge, cols, height);
        var bottomStatic = DetectStaticBottomBand(prevSig, currSig, prevEdge, cols, height, topStatic);
        var scrollTop = topStatic;
        var scrollHeight = height - bottomStatic - scrollTop;
        // If the bands leave fewer than 24 rows to compare, they are ignored and the whole height
        // is searched.
        if (scrollHeight < 24)
        {
            topStatic = 0;
            bottomStatic = 0;
            scrollTop = 0;
            scrollHeight = height;
        }

        // When only rows outside the scrolling band changed, no scroll is reported.
        if (ComputeSignatureRangeMad(prevSig, currSig, cols, scrollTop, scrollTop, scrollHeight) <= IdenticalFrameThreshold)
        {
            return default;
        }

        // Unchanged textured columns would match only at a shift of zero, so they are excluded and
        // the edge energies are rebuilt from the remaining columns.
        var activeCols = BuildActiveColumnMask(prevSig, currSig, cols, scrollTop, scrollHeight, out var hasMaskedColumns);
        if (hasMaskedColumns)
        {
            RecomputeActiveRowEdges(prevSig, cols, activeCols, prevEdge);
            RecomputeActiveRowEdges(currSig, cols, activeCols, currEdge);
        }

        // The overlap is kept between 16 and 64 rows; for example, a scrollHeight of 720 gives
        // 120, clamped to 64, so deltas 1..656 are tried.
        var minOverlap = Math.Clamp(scrollHeight / 6, 16, SignatureColumns);

        var candidatePool = scrollHeight - minOverlap;
        if (candidatePool < 1)
        {
            return default;
        }

        Span<int> topCands = stackalloc int[TopCandidateCount];
        Span<double> topMads = stackalloc double[TopCandidateCount];
        for (var k = 0; k < TopCandidateCount; k++)
        {
            topMads[k] = double.MaxValue;
            topCands[k] = 0;
        }

        for (var delta = 1; delta <= candidatePool; delta++)
        {
            // Previous rows from scrollTop+delta are aligned with current rows from scrollTop, so
            // the two bands overlap by scrollHeight-delta rows.
            var overlap = scrollHeight - delta;
            var mad = ComputeSignatureRangeMad(
                prevSig,
                currSig,
                cols,
                scrollTop + delta,
                scrollTop,
                overlap,
                clampRowOutliers: true,
                activeCols: hasMaskedColumns ? activeCols : null);

            // topMads stays sorted in ascending order: a better mad is inserted by shifting worse
            // entries down, and the worst entry falls off the end.
            if (mad >= topMads[TopCandidateCount - 1])
            {
                continue;
            }

            var j = TopCandidateCount - 1;
            while (j > 0 && mad < topMads[j - 1])
            {
                topMads[j] = topMads[j - 1];
                topCands[j] = topCands[j - 1];
                j--;
            }

            topMads[j] = mad;
            topCands[j] = delta;
        }

        // About 100 pixel columns per row are checked; a range of 800 gives a step of 8.
        var step = Math.Max(1, (endX - startX) / 100);
        var bestDelta = 0;
        var bestScore = double.MaxValue;

        for (var k = 0; k < TopCandidateCount; k++)
        {
            var delta = topCands[k];
            // Unfilled slots still hold delta 0. Candidates whose signature error is above 18 are
            // not verified.
            if (delta <= 0 || topMads[k] > 18.0)
            {
                continue;
            }

            var overlap = scrollHeight - delta;
            var rgbError = VerifyFullOverlapRgb(
                previous,
                current,
                prevEdge,
                currEdge,
                scrollTop + delta,
                scrollTop,
                overlap,
                startX,
                endX,
                step,
                cols,
                hasMaskedColumns ? activeCols : null);

            if (rgbError.TrimmedOverallMae > MaxOverallErrorThreshold)
            {
                continue;
            }

            if (rgbError.HasEdgeErrors && rgbError.TrimmedEdgeMae > MaxTexturedErrorThreshold)
            {
                continue;
            }

            // Candidates that have no textured rows to confirm the alignment carry a flat penalty
            // of 2.0.
            var score = rgbError.HasEdgeErrors
                ? rgbError.TrimmedOverallMae + 0.4 * rgbError.TrimmedEdgeMae + 0.25 * rgbError.RobustMean
                : rgbError.TrimmedOverallMae + 0.25 * rgbError.RobustMean + 2.0;

            // Scores within 0.05 of the best count as a tie, and the smaller delta wins.
            if (score < bestScore - 0.05 || (Math.Abs(score - bestScore) <= 0.05 && (bestDelta == 0 || delta < bestDelta)))
            {
                bestScore = score;
                bestDelta = delta;
            }
        }

        if (bestDelta <= 0)
        {
            return default;
        }

        return new ScrollMatch(bestDelta, topStatic, bottomStatic);
    }

    /// <summary>
    /// Fills sig with cols gray samples per row and edgeEnergy with the sum of absolute steps
    /// between neighboring samples. It reads four bytes per pixel, taking the first three as blue,
    /// green and red.
    /// </summary>
    private static void BuildRowSignatures(
        SKBitmap bitmap,
        int startX,
        int endX,
        int cols,
        byte[] sig,
        int[] edgeEnergy)
    {
        var pixels = bitmap.GetPixelSpan();
        var rowBytes = bitmap.RowBytes;
        var height = bitmap.Height;
        var range = endX - startX;

        for (var y = 0; y < height; y++)
        {
            var rowBase = y * rowBytes;
            var sigBase = y * cols;
            var prev = -1;
            var energy = 0;

            for (var c = 0; c < cols; c++)
            {
                // The cols sample points are spread evenly over startX..endX; with range 800 and
                // 64 cols, c=10 maps to startX+125.
                var x = startX + (c * range) / cols;
                var offset = rowBase + (x * 4);
                var b = pixels[offset];
                var g = pixels[offset + 1];
                var r = pixels[offset + 2];
                // The weights sum to 256, so the shift by 8 gives a weighted average within
                // 0..255.
                var gray = (byte)(((r * 77) + (g * 150) + (b * 29)) >> 8);
                sig[sigBase + c] = gray;

                if (prev >= 0)
                {
                    energy += Math.Abs(gray - prev);
                }

                prev = gray;
            }

            edgeEnergy[y] = energy;
        }
    }

    /// <summary>
    /// The band runs from row 0 while rows stay within StaticRowThreshold, up to a third of the
    /// height. It ends at most 8 rows past the last textured row, and it is 0 when the run holds no
    /// textured row. For example, unchanged rows 0..99 with the last textured row at 60 give
    /// min(100, 69), which is 69.
    /// </summary>
    private static int DetectStaticTopBand(byte[] prevSig, byte[] currSig, int[] prevEdge, int cols, int height)
    {
        var maxBand = height / 3;
        var contiguous = -1;
        var lastEdgeRow = -1;

        for (var y = 0; y < maxBand; y++)
        {
            var rowMad = ComputeRowSignatureMad(prevSig, currSig, cols, y, y);
            if (rowMad > StaticRowThreshold)
            {
                break;
            }

            contiguous = y;
            if (prevEdge[y] >= RowEdgeThreshold)
            {
                lastEdgeRow = y;
            }
        }

        if (lastEdgeRow < 0)
        {
            return 0;
        }

        return Math.Min(contiguous + 1, lastEdgeRow + 9);
    }

    private static int DetectStaticBottomBand(byte[] prevSig, byte[] currSig, int[] prevEdge, int cols, int height, int topStatic)
    {
        // At most a quarter of the height is scanned, and at least 32 rows below the top band are
        // left; height 100 with topStatic 50 allows 18.
        var maxBand = Math.Min(height / 4, Math.Max(0, height - topStatic - 32));
        var contiguous = 0;
        var lastEdgeFromBottom = 0;

        for (var yFromBottom = 0; yFromBottom < maxBand; yFromBottom++)
        {
            var y = height - 1 - yFromBottom;
            var rowMad = ComputeRowSignatureMad(prevSig, currSig, cols, y, y);
            if (rowMad > StaticRowThreshold)
            {
                break;
            }

            contiguous = yFromBottom + 1;
            if (prevEdge[y] >= RowEdgeThreshold)
            {
                lastEdgeFromBottom = yFromBottom + 1;
            }
        }

        if (lastEdgeFromBottom <= 0)
        {
            return 0;
        }

        // Same rule as the top band, counted from the bottom: 30 unchanged rows with the last
        // textured row at count 10 give min(30, 18), which is 18.
        return Math.Min(contiguous, lastEdgeFromBottom + 8);
    }

    private static double ComputeRowSignatureMad(byte[] prevSig, byte[] currSig, int cols, int prevY, int currY)
    {
        var pBase = prevY * cols;
        var cBase = currY * cols;
        var sum = 0;
        for (var c = 0; c < cols; c++)
        {
            sum += Math.Abs(prevSig[pBase + c] - currSig[cBase + c]);
        }

        return (double)sum / cols;
    }

    private static bool[] BuildActiveColumnMask(byte[] prevSig, byte[] currSig, int cols, int scrollTop, int scrollHeight, out bool hasMaskedColumns)
    {
        var activeCols = new bool[cols];
        // About 48 rows per column are sampled.
        var step = Math.Max(1, scrollHeight / 48);
        var activeCount = 0;
        var staticCount = 0;

        for (var c = 0; c < cols; c++)
        {
            long sumError = 0;
            long sumVertical = 0;
            var samples = 0;
            var prev = -1;

            for (var y = 0; y < scrollHeight; y += step)
            {
                var idx = (scrollTop + y) * cols + c;
                var pGray = prevSig[idx];
                var cGray = currSig[idx];
                sumError += Math.Abs(pGray - cGray);
                if (prev >= 0)
                {
                    sumVertical += Math.Abs(pGray - prev);
                }

                prev = pGray;
                samples++;
            }

            var meanError = samples > 0 ? (double)sumError / samples : double.MaxValue;
            var meanVertical = samples > 1 ? (double)sumVertical / (samples - 1) : 0.0;

            if (meanError <= StaticColumnThreshold && meanVertical >= ColumnVerticalEnergyThreshold)
            {
                activeCols[c] = false;
                staticCount++;
                continue;
            }

            activeCols[c] = true;
            activeCount++;
        }

        // Masking is dropped when it would leave too few columns; with 64 cols at least 12 must
        // stay active.
        var minActive = Math.Max(6, cols / 5);
        if (staticCount == 0 || activeCount < minActive)
        {
            Array.Fill(activeCols, true);
            hasMaskedColumns = false;
            return activeCols;
        }

        hasMaskedColumns = true;
        return activeCols;
    }

    private static void RecomputeActiveRowEdges(byte[] sig, int cols, bool[] activeCols, int[] edgeEnergy)
    {
        var height = edgeEnergy.Length;
        for (var y = 0; y < height; y++)
        {
            var rowBase = y * cols;
            var prev = -1;
            var energy = 0;

            for (var c = 0; c < cols; c++)
            {
                if (!activeCols[c])
                {
                    // Resetting prev keeps differences from bridging across masked columns.
                    prev = -1;
                    continue;
                }

                var value = sig[rowBase + c];
                if (prev >= 0)
                {
                    energy += Math.Abs(value - prev);
                }

                prev = value;
            }

            edgeEnergy[y] = energy;
        }
    }

    /// <summary>
    /// Mean over sampled rows of each row's mean absolute signature difference, optionally over
    /// active columns only and with each row capped at RowOutlierCap. An empty band or no usable
    /// rows yields double.MaxValue, which loses every comparison.
    /// </summary>
    private static double ComputeSignatureRangeMad(
        byte[] prevSig,
        byte[] currSig,
        int cols,
        int prevStartY,
        int currStartY,
        int bandHeight,
        bool clampRowOutliers = false,
        bool[]? activeCols = null)
    {
        if (bandHeight <= 0)
        {
            return double.MaxValue;
        }

        // About 40 rows are sampled; a band of 656 uses a step of 16, so 42 rows.
        var step = Math.Max(1, bandHeight / 40);
        var total = 0.0;
        var rows = 0;

        for (var offset = 0; offset < bandHeight; offset += step)
        {
            var pBase = (prevStartY + offset) * cols;
            var cBase = (currStartY + offset) * cols;

            var sum = 0;
            var usedCols = 0;
            if (activeCols is null)
            {
                for (var c = 0; c < cols; c++)
                {
                    sum += Math.Abs(prevSig[pBase + c] - currSig[cBase + c]);
                }

                usedCols = cols;
            }
            else
            {
                for (var c = 0; c < cols; c++)
                {
                    if (!activeCols[c])
                    {
                        continue;
                    }

                    sum += Math.Abs(prevSig[pBase + c] - currSig[cBase + c]);
                    usedCols++;
                }
            }

            if (usedCols == 0)
            {
                continue;
            }

            var rowMad = (double)sum / usedCols;
            if (clampRowOutliers && rowMad > RowOutlierCap)
            {
                rowMad = RowOutlierCap;
            }

            total += rowMad;
            rows++;
        }

        if (rows <= 0)
        {
            return double.MaxValue;
        }

        return total / rows;
    }

    /// <summary>
    /// Per-channel mean absolute RGB error for each sampled overlap row, at most about 200 rows. It
    /// returns the trimmed mean over all rows and over textured rows, plus a mean with rows capped
    /// at RowOutlierCap.
    /// </summary>
    private static (double TrimmedOverallMae, double TrimmedEdgeMae, double RobustMean, bool HasEdgeErrors) VerifyFullOverlapRgb(
        SKBitmap previous,
        SKBitmap current,
        int[] prevEdge,
        int[] currEdge,
        int prevStartY,
        int currStartY,
        int overlapHeight,
        int startX,
        int endX,
        int stepX,
        int sigCols,
        bool[]? activeCols)
    {
        var pixPrev = previous.GetPixelSpan();
        var pixCurr = current.GetPixelSpan();
        var rowStridePrev = previous.RowBytes;
        var rowStrideCurr = current.RowBytes;
        var rowStep = Math.Max(1, overlapHeight / 200);
        var rangeWidth = Math.Max(1, endX - startX);

        var overallRowMaes = new List<double>((overlapHeight / rowStep) + 1);
        var edgeRowMaes = new List<double>((overlapHeight / rowStep) + 1);
        var robustTotal = 0.0;

        for (var yOffset = 0; yOffset < overlapHeight; yOffset += rowStep)
        {
            var prevY = prevStartY + yOffset;
            var currY = currStartY + yOffset;
            var prevRowBase = prevY * rowStridePrev;
            var currRowBase = currY * rowStrideCurr;
            var prevEdgeRow = prevEdge[prevY];
            var currEdgeRow = currEdge[currY];
            var isEdgeRow = prevEdgeRow >= RowEdgeThreshold || currEdgeRow >= RowEdgeThreshold;

            long sum = 0;
            long samples = 0;
            for (var x = startX; x < endX; x += stepX)
            {
                if (activeCols is not null)
                {
                    // Maps a pixel x to its signature column; with startX 80, range 800 and 64
                    // columns, x=480 maps to 32.
                    var colIndex = Math.Clamp(((x - startX) * sigCols) / rangeWidth, 0, sigCols - 1);
                    if (!activeCols[colIndex])
                    {
                        continue;
                    }
                }

                var xOffset = x << 2;
                var pi = prevRowBase + xOffset;
                var ci = currRowBase + xOffset;

                // Only the first three bytes of each pixel are compared; the fourth is ignored.
                sum += Math.Abs(pixPrev[pi] - pixCurr[ci]);
                sum += Math.Abs(pixPrev[pi + 1] - pixCurr[ci + 1]);
                sum += Math.Abs(pixPrev[pi + 2] - pixCurr[ci + 2]);
                samples += 3;
            }

            if (samples <= 0)
            {
                continue;
            }

            var rowMae = (double)sum / samples;
            overallRowMaes.Add(rowMae);
            robustTotal += Math.Min(rowMae, RowOutlierCap);
            if (isEdgeRow)
            {
                edgeRowMaes.Add(rowMae);
            }
        }

        var trimmedOverall = ComputeTrimmedMean(overallRowMaes, TrimmedKeepFraction);
        var robustMean = overallRowMaes.Count > 0 ? robustTotal / overallRowMaes.Count : double.MaxValue;
        var hasEdgeErrors = edgeRowMaes.Count > 0;
        // Without textured rows, the overall trimmed mean stands in for the textured one.
        var trimmedEdge = hasEdgeErrors
            ? ComputeTrimmedMean(edgeRowMaes, TrimmedKeepFraction)
            : trimmedOverall;

        return (trimmedOverall, trimmedEdge, robustMean, hasEdgeErrors);
    }

    /// <summary>
    /// Sorts values in place and averages the lowest keepFraction of them, rounding up; 10 values
    /// keep 8. Lists with fewer than 5 values are averaged whole, and an empty list yields
    /// double.MaxValue.
    /// </summary>
    private static double ComputeTrimmedMean(List<double> values, double keepFraction)
    {
        if (values.Count == 0)
        {
            return double.MaxValue;
        }

        values.Sort();
        var keepCount = values.Count >= 5
            ? Math.Max(1, (int)Math.Ceiling(values.Count * keepFraction))
            : values.Count;

        var partial = 0.0;
        for (var i = 0; i < keepCount; i++)
        {
            partial += values[i];
        }

        return partial / keepCount;
    }
}
