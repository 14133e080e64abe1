/*
 * Holds the region a user selected together with the capture action chosen for it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using ScnShot.App.ViewModels;
using SkiaSharp;

namespace ScnShot.App.Views;

public readonly record struct RegionSelectionResult(SKRectI Bounds, RegionCaptureAction Action);
