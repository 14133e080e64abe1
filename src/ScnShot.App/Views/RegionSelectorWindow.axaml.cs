/*
 * Shows a full-desktop overlay on top of a frozen screenshot and lets the user pick a rectangle,
 * then returns it through a task. The window turns the CapturedScreen into an Avalonia bitmap and
 * converts the detected window rectangles into bitmap coordinates. It then builds the inner
 * overlay control and gives it a confirm callback and a cancel callback. The overlay keeps the
 * selection in bitmap pixels and maps between pixels and DIPs on every pointer event and every
 * render. It records its toolbar button rectangles during Render, and the pointer handlers read
 * them later. When a callback fires, the window completes its TaskCompletionSource and closes;
 * closing by any path completes the task with null if it is still pending.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ScnShot.Core.Capturing;
using ScnShot.Core.Platform;
using ScnShot.Platform.Windows.Display;
using SkiaSharp;

namespace ScnShot.App.Views;

public partial class RegionSelectorWindow : Window
{
    /// <summary>
    /// Stays null when only the parameterless constructor runs, which is why OnOpened checks it
    /// before repositioning natively.
    /// </summary>
    private readonly CapturedScreen? _capturedScreen;
    /// <summary>
    /// Avalonia view over the capture's pixels that the overlay draws as the frozen background;
    /// OnClosed disposes it and clears the field.
    /// </summary>
    private Bitmap? _frozenDesktopBitmap;
    private RegionOverlayControl _surface = null!;
    /// <summary>
    /// Completed once, with the chosen region or null. RunContinuationsAsynchronously keeps the
    /// caller's await from running inline inside TrySetResult, so OnSelectionConfirmed and
    /// CancelSelection reach Close() before the caller resumes.
    /// </summary>
    private readonly TaskCompletionSource<RegionSelectionResult?> _selectionTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public RegionSelectorWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so the XAML loads before Content and the fields are set.
    /// detectedWindowsVirtual is in virtual-desktop coordinates; when it is null, no window hover
    /// hints ever appear.
    /// </summary>
    public RegionSelectorWindow(CapturedScreen capturedScreen,
        IReadOnlyList<SKRectI>? detectedWindowsVirtual = null) : this()
    {
        ArgumentNullException.ThrowIfNull(capturedScreen);
        _capturedScreen = capturedScreen;

        SKBitmap skBitmap = capturedScreen.Bitmap;
        // Interprets the SKBitmap's pixels as 32-bit BGRA premultiplied, using the bitmap's own
        // RowBytes as the stride, so the capture must be in that layout; 96 DPI makes one bitmap
        // pixel equal one DIP at 100% scale.
        _frozenDesktopBitmap = new Bitmap(
            PixelFormat.Bgra8888,
            AlphaFormat.Premul,
            skBitmap.GetPixels(),
            new PixelSize(skBitmap.Width, skBitmap.Height),
            new Vector(96, 96),
            skBitmap.RowBytes);

        // Position this window spanning the full virtual desktop area
        Position = new PixelPoint(capturedScreen.VirtualBounds.Left, capturedScreen.VirtualBounds.Top);
        // Avalonia treats Width and Height as DIPs, so on a scaled display the window's real pixel
        // size can differ from the captured bounds; OnOpened corrects this on Windows.
        Width = capturedScreen.VirtualBounds.Width;
        Height = capturedScreen.VirtualBounds.Height;

        // Normalize detected windows relative to screen's top-left
        List<SKRectI> localWindows = new();
        if (detectedWindowsVirtual is not null)
        {
            // Subtracting the virtual origin turns desktop coordinates into bitmap coordinates.
            // Example: with VirtualBounds.Left = -1920, a window whose left edge is at -1800 lands
            // at local x 120.
            int offsetX = capturedScreen.VirtualBounds.Left;
            int offsetY = capturedScreen.VirtualBounds.Top;
            foreach (SKRectI w in detectedWindowsVirtual)
            {
                SKRectI localWin = SelectionGeometry.NormalizeAndClamp(
                    new SKPointI(w.Left - offsetX, w.Top - offsetY),
                    new SKPointI(w.Right - offsetX, w.Bottom - offsetY),
                    skBitmap.Width, skBitmap.Height);
                // Windows narrower or shorter than 24 pixels after clamping are dropped, which
                // also removes windows that lie mostly outside the captured area.
                if (localWin.Width >= 24 && localWin.Height >= 24)
                {
                    localWindows.Add(localWin);
                }
            }
        }

        // Both sizes passed are the bitmap's pixel dimensions, so the control's selection space is
        // the bitmap. The two callbacks are the only way the control reports an outcome to this
        // window.
        _surface = new RegionOverlayControl(
            _frozenDesktopBitmap,
            skBitmap,
            skBitmap.Width,
            skBitmap.Height,
            localWindows,
            OnSelectionConfirmed,
            CancelSelection);

        Content = _surface;
    }

    /// <summary>
    /// Shows and focuses the overlay and returns the pending task. Every call returns the same
    /// task, which completes with a result on confirm and with null on cancel or close.
    /// </summary>
    public Task<RegionSelectionResult?> SelectRegionAsync()
    {
        Show();
        Activate();
        Focus();
        return _selectionTcs.Task;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // The native repositioning runs only when a capture exists and the process is on Windows;
        // if no platform handle is available, IntPtr.Zero is passed instead.
        if (_capturedScreen is not null && OperatingSystem.IsWindows())
        {
            // Precisely position and size over virtual desktop bounds overriding DPI scaling
            WindowsWindowPositioner.PositionTopmostOverVirtualScreen(TryGetPlatformHandle()?.Handle ?? IntPtr.Zero, _capturedScreen.VirtualBounds);
        }

        // Gives the control keyboard focus so that shortcuts and arrow nudging work as soon as the
        // window opens.
        _surface?.Focus();
    }

    /// <summary>
    /// The overlay sees every key first. Because HandleKeyDown already consumes Escape, the Escape
    /// branch below is reached only when no overlay exists.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (_surface is not null && _surface.HandleKeyDown(e))
        {
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CancelSelection();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Releases an awaiting caller with null when the window closes without a choice. After a
        // confirm or cancel, the task is already complete and this call has no effect.
        _selectionTcs.TrySetResult(null);
        _frozenDesktopBitmap?.Dispose();
        _frozenDesktopBitmap = null;
        base.OnClosed(e);
    }

    /// <summary>
    /// Sets the result before Close(), so the null that OnClosed tries to set afterwards is
    /// ignored.
    /// </summary>
    private void OnSelectionConfirmed(RegionSelectionResult result)
    {
        // result.Bounds are already at 100% physical pixel geometry in full screen bitmap dimensions
        _selectionTcs.TrySetResult(result);
        Close();
    }

    /// <summary>
    /// Reached through the overlay's cancel callback, which fires on Escape, a right press or the
    /// toolbar's ✕ button.
    /// </summary>
    private void CancelSelection()
    {
        _selectionTcs.TrySetResult(null);
        Close();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Draws the frozen desktop, the dimming, the selection, the toolbar and the loupe, and runs
    /// all mouse and keyboard interaction. Every pointer position is mapped to bitmap pixels first,
    /// and every drawn rectangle is mapped back to DIPs, both using the current Bounds.
    /// </summary>
    private sealed class RegionOverlayControl : Control
    {
        /// <summary>
        /// None is idle. CreatingNew is a rubber-band drag from the press point. AdjustingHandle
        /// resizes or moves the selection from a handle grabbed on press.
        /// </summary>
        private enum DragMode { None, CreatingNew, AdjustingHandle }

        /// <summary>
        /// Half-transparent black laid over everything outside the selection or the hovered window.
        /// </summary>
        private static readonly IBrush DimBrush = new SolidColorBrush(Color.FromArgb(128, 0, 0, 0));
        private static readonly IPen SelectionBorderPen = new Pen(new SolidColorBrush(Color.FromRgb(14, 165, 233)), 1.5); // Sky blue/Cyan
        private static readonly IPen CrosshairPen = new Pen(new SolidColorBrush(Color.FromArgb(140, 56, 189, 248)), 1.0);
        private static readonly IBrush HandleFillBrush = Brushes.White;
        private static readonly IPen HandleBorderPen = new Pen(new SolidColorBrush(Color.FromRgb(14, 165, 233)), 1.5);
        private static readonly IBrush BadgeBackgroundBrush = new SolidColorBrush(Color.FromArgb(225, 15, 23, 42));
        private static readonly IPen BadgeBorderPen = new Pen(new SolidColorBrush(Color.FromArgb(180, 56, 189, 248)), 1.0);

        private static readonly IBrush ToolbarBackgroundBrush = new SolidColorBrush(Color.FromArgb(235, 15, 23, 42));
        private static readonly IPen ToolbarBorderPen = new Pen(new SolidColorBrush(Color.FromArgb(160, 51, 65, 85)), 1.0);
        private static readonly IBrush ConfirmButtonBrush = new SolidColorBrush(Color.FromRgb(14, 165, 233));
        private static readonly IBrush ConfirmButtonHoverBrush = new SolidColorBrush(Color.FromRgb(56, 189, 248));
        private static readonly IBrush SecondaryButtonBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85));
        private static readonly IBrush SecondaryButtonHoverBrush = new SolidColorBrush(Color.FromRgb(71, 85, 105));

        private static readonly Cursor CrossCursor = new(StandardCursorType.Cross);
        private static readonly Cursor MoveCursor = new(StandardCursorType.SizeAll);
        private static readonly Cursor HandCursor = new(StandardCursorType.Hand);
        private static readonly Cursor NwSeCursor = new(StandardCursorType.TopLeftCorner);
        private static readonly Cursor NeSwCursor = new(StandardCursorType.TopRightCorner);
        private static readonly Cursor NsCursor = new(StandardCursorType.TopSide);
        private static readonly Cursor WeCursor = new(StandardCursorType.LeftSide);

        private readonly Bitmap _desktopBitmap;
        private readonly SKBitmap _skBitmap;
        private readonly int _physicalWidth;
        private readonly int _physicalHeight;
        private readonly IReadOnlyList<SKRectI> _detectedWindows;
        private readonly Action<RegionSelectionResult> _onConfirmed;
        private readonly Action _onCancelled;

        /// <summary>
        /// Set on the first left press that starts a new drag. Cleared when a release leaves a
        /// rectangle that is too small and no qualifying window lies under the cursor.
        /// </summary>
        private bool _hasSelection;
        /// <summary>
        /// Detected window under the pointer. It is updated only while there is no selection and no
        /// drag. A release adopts it when the dragged rectangle is too small, which turns a plain
        /// click into window selection.
        /// </summary>
        private SKRectI? _hoveredWindow;
        private SKRectI _currentSelection;
        private DragMode _dragMode = DragMode.None;
        private SelectionHandle _activeHandle = SelectionHandle.None;
        /// <summary>
        /// Both are captured at press. Handle drags are recomputed from these values on every move
        /// instead of summing per-move deltas, so rounding errors can't build up.
        /// </summary>
        private SKPointI _dragStartPhysical;
        private SKRectI _dragInitialSelection;
        /// <summary>
        /// Last pointer position in DIPs. It is null until the first move or press, and it drives
        /// the crosshair, the loupe and the coordinate badge.
        /// </summary>
        private Point? _cursorDip;

        /// <summary>
        /// Set by DrawActionToolbar during Render and read by the pointer handlers, so they always
        /// hold the layout of the last frame. Render resets them to default whenever the toolbar is
        /// not drawn.
        /// </summary>
        private Rect _confirmButtonDipRect;
        private Rect _copyButtonDipRect;
        private Rect _pinButtonDipRect;
        private Rect _ocrButtonDipRect;
        private Rect _scrollButtonDipRect;
        private Rect _cancelButtonDipRect;
        private bool _isHoveringConfirm;
        private bool _isHoveringCopy;
        private bool _isHoveringPin;
        private bool _isHoveringOcr;
        private bool _isHoveringScroll;
        private bool _isHoveringCancel;
        /// <summary>
        /// Toggled by the L key; starts on.
        /// </summary>
        private bool _showLoupe = true;

        public RegionOverlayControl(
            Bitmap desktopBitmap,
            SKBitmap skBitmap,
            int physicalWidth,
            int physicalHeight,
            IReadOnlyList<SKRectI> detectedWindows,
            Action<RegionSelectionResult> onConfirmed,
            Action onCancelled)
        {
            _desktopBitmap = desktopBitmap;
            _skBitmap = skBitmap;
            _physicalWidth = physicalWidth;
            _physicalHeight = physicalHeight;
            _detectedWindows = detectedWindows;
            _onConfirmed = onConfirmed;
            _onCancelled = onCancelled;

            Focusable = true;
            IsHitTestVisible = true;
            Cursor = CrossCursor;
        }

        /// <summary>
        /// Returns true when the key was consumed, so the window marks the event handled. Modifier
        /// checks use exact equality, so Shift+P does not pin and Ctrl+Shift+C does not copy.
        /// </summary>
        public bool HandleKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                _onCancelled();
                return true;
            }

            if (e.Key == Key.L && e.KeyModifiers == KeyModifiers.None)
            {
                _showLoupe = !_showLoupe;
                InvalidateVisual();
                return true;
            }

            // Action shortcuts work only when a selection of minimum size exists. Otherwise the
            // keys fall through to arrow handling and then return false.
            if (_hasSelection && SelectionGeometry.MeetsMinimumSize(_currentSelection))
            {
                if (e.Key == Key.Enter)
                {
                    _onConfirmed(new RegionSelectionResult(_currentSelection, RegionCaptureAction.Edit));
                    return true;
                }

                if (e.Key == Key.C && e.KeyModifiers == KeyModifiers.Control)
                {
                    _onConfirmed(new RegionSelectionResult(_currentSelection, RegionCaptureAction.Copy));
                    return true;
                }

                if (e.Key == Key.P && e.KeyModifiers == KeyModifiers.None)
                {
                    _onConfirmed(new RegionSelectionResult(_currentSelection, RegionCaptureAction.Pin));
                    return true;
                }

                if (e.Key == Key.O && e.KeyModifiers == KeyModifiers.None)
                {
                    _onConfirmed(new RegionSelectionResult(_currentSelection, RegionCaptureAction.Ocr));
                    return true;
                }

                if (e.Key == Key.S && e.KeyModifiers == KeyModifiers.None)
                {
                    _onConfirmed(new RegionSelectionResult(_currentSelection, RegionCaptureAction.Scroll));
                    return true;
                }
            }

            // Arrow key bindings
            if (_hasSelection && _dragMode == DragMode.None)
            {
                // Shift changes the step from 1 pixel to 10. Alt or Control turns a move into a
                // resize. Example: Shift+Left moves the selection 10 bitmap pixels left, while
                // Alt+Shift+Left drives the Right handle with dx = -10.
                int step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 10 : 1;
                bool resize = e.KeyModifiers.HasFlag(KeyModifiers.Alt) || e.KeyModifiers.HasFlag(KeyModifiers.Control);

                var (dx, dy) = e.Key switch
                {
                    Key.Left => (-step, 0),
                    Key.Right => (step, 0),
                    Key.Up => (0, -step),
                    Key.Down => (0, step),
                    _ => (0, 0)
                };

                if (dx != 0 || dy != 0)
                {
                    if (resize)
                    {
                        // Horizontal keys drive the Right handle and vertical keys the Bottom
                        // handle; keyboard resizing never chooses the left or top edge.
                        SelectionHandle handle = dx != 0 ? SelectionHandle.Right : SelectionHandle.Bottom;
                        _currentSelection = SelectionGeometry.ApplyHandleDrag(
                            _currentSelection, handle, dx, dy, _physicalWidth, _physicalHeight);
                    }
                    else
                    {
                        _currentSelection = SelectionGeometry.MoveAndClamp(
                            _currentSelection, dx, dy, _physicalWidth, _physicalHeight);
                    }

                    InvalidateVisual();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Draws the background first, then either the selection view or the pre-selection view. It
        /// returns early while Bounds still has no size, before layout.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            Rect bounds = Bounds;
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }

            Rect fullRect = new(0, 0, bounds.Width, bounds.Height);
            // Stretches the bitmap to the control's DIP size; at 200% scale, each DIP covers two
            // bitmap pixels per side.
            context.DrawImage(_desktopBitmap, fullRect);

            if (_hasSelection)
            {
                Rect selDip = MapToDip(_currentSelection);

                DrawDimAroundSelection(context, fullRect, selDip);
                context.DrawRectangle(null, SelectionBorderPen, selDip);
                DrawResizeHandles(context, selDip);

                // The full help text appears only when no drag is running; during a drag, only the
                // size is shown.
                string label = _dragMode == DragMode.None
                    ? $"{_currentSelection.Width} × {_currentSelection.Height} px · Drag handles to adjust · Enter / Double-click to open"
                    : $"{_currentSelection.Width} × {_currentSelection.Height} px";

                DrawDimensionBadge(context, bounds, selDip, label);

                // The toolbar and the loupe are exclusive: when the toolbar is drawn, Render
                // returns before the loupe. In the other case the button rectangles are cleared,
                // so the pointer handlers find no buttons.
                if (_dragMode == DragMode.None && SelectionGeometry.MeetsMinimumSize(_currentSelection))
                {
                    DrawActionToolbar(context, bounds, selDip);
                    return;
                }
                else
                {
                    _confirmButtonDipRect = default;
                    _copyButtonDipRect = default;
                    _pinButtonDipRect = default;
                    _ocrButtonDipRect = default;
                    _scrollButtonDipRect = default;
                    _cancelButtonDipRect = default;
                }

                if (_showLoupe && _cursorDip is Point cursorPos)
                {
                    DrawCaptureLoupe(context, bounds, cursorPos);
                }
            }
            else
            {
                _confirmButtonDipRect = default;
                _copyButtonDipRect = default;
                _pinButtonDipRect = default;
                _ocrButtonDipRect = default;
                _scrollButtonDipRect = default;
                _cancelButtonDipRect = default;

                // Before any selection, a hovered window is highlighted the same way a selection
                // is; otherwise the whole screen is dimmed.
                if (_hoveredWindow is SKRectI hoverWin)
                {
                    Rect hoverDip = MapToDip(hoverWin);
                    DrawDimAroundSelection(context, fullRect, hoverDip);
                    context.DrawRectangle(null, SelectionBorderPen, hoverDip);
                    DrawDimensionBadge(context, bounds, hoverDip, $"{hoverWin.Width} × {hoverWin.Height} px · Click to select window · or drag any region");
                }
                else
                {
                    context.DrawRectangle(DimBrush, null, fullRect);
                }

                if (_cursorDip is Point cursor)
                {
                    // Horizontal/Vertical crosshairs
                    context.DrawLine(CrosshairPen, new Point(cursor.X, 0), new Point(cursor.X, bounds.Height));
                    context.DrawLine(CrosshairPen, new Point(0, cursor.Y), new Point(bounds.Width, cursor.Y));

                    // With the loupe off and no window hovered, a badge shows the cursor's bitmap
                    // coordinates. Its anchor is a zero-size rectangle offset 14 DIPs from the
                    // cursor.
                    if (_showLoupe)
                    {
                        DrawCaptureLoupe(context, bounds, cursor);
                    }
                    else if (_hoveredWindow is null)
                    {
                        SKPointI pos = MapToPhysical(cursor);
                        Rect helpRect = new(cursor.X + 14, cursor.Y + 14, 0, 0);
                        DrawDimensionBadge(context, bounds, helpRect, $"({pos.X}, {pos.Y}) · Drag to select · L Loupe · Esc to cancel");
                    }
                }
            }
        }

        /// <summary>
        /// A right press cancels the whole session in any state. A left press is tried in this
        /// order: toolbar button, double-click confirm, handle grab, then a new selection. Other
        /// buttons are ignored.
        /// </summary>
        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);

            PointerPointProperties props = e.GetCurrentPoint(this).Properties;
            if (props.IsRightButtonPressed)
            {
                e.Handled = true;
                _onCancelled();
                return;
            }

            if (!props.IsLeftButtonPressed) return;

            e.Handled = true;
            Focus();
            Point pos = e.GetPosition(this);
            _cursorDip = pos;

            // Toolbar buttons
            if (_hasSelection && _dragMode == DragMode.None && SelectionGeometry.MeetsMinimumSize(_currentSelection))
            {
                if (_confirmButtonDipRect.Contains(pos))
                {
                    _onConfirmed(new RegionSelectionResult(_currentSelection, RegionCaptureAction.Edit));
                    return;
                }
                if (_copyButtonDipRect.Contains(pos))
                {
                    _onConfirmed(new RegionSelectionResult(_currentSelection, RegionCaptureAction.Copy));
                    return;
                }
                if (_pinButtonDipRect.Contains(pos))
                {
                    _onConfirmed(new RegionSelectionResult(_currentSelection, RegionCaptureAction.Pin));
                    return;
                }
                if (_ocrButtonDipRect.Contains(pos))
                {
                    _onConfirmed(new RegionSelectionResult(_currentSelection, RegionCaptureAction.Ocr));
                    return;
                }
                if (_scrollButtonDipRect.Contains(pos))
                {
                    _onConfirmed(new RegionSelectionResult(_currentSelection, RegionCaptureAction.Scroll));
                    return;
                }
                if (_cancelButtonDipRect.Contains(pos))
                {
                    _onCancelled();
                    return;
                }
            }

            // Checking existing selection for dragging handles or inner-body interaction
            if (_hasSelection)
            {
                Rect selDip = MapToDip(_currentSelection);
                SelectionHandle handle = HitTestHandle(selDip, pos);

                // Double click anywhere on selection bounds confirms (quick open)
                if (e.ClickCount >= 2 &&
                    (handle == SelectionHandle.Move || selDip.Contains(pos)) &&
                    SelectionGeometry.MeetsMinimumSize(_currentSelection))
                {
                    _onConfirmed(new RegionSelectionResult(_currentSelection, RegionCaptureAction.Edit));
                    return;
                }

                // Any handle, including Move, records the press point and the current selection.
                // It also captures the pointer, so moves and the release still arrive when the
                // cursor leaves the control.
                if (handle != SelectionHandle.None)
                {
                    _dragMode = DragMode.AdjustingHandle;
                    _activeHandle = handle;
                    _dragStartPhysical = MapToPhysical(pos);
                    _dragInitialSelection = _currentSelection;
                    UpdateCursorForHandle(handle);
                    e.Pointer.Capture(this);
                    InvalidateVisual();
                    return;
                }
            }

            // Start fresh creation drag
            _dragStartPhysical = MapToPhysical(pos);
            _currentSelection = new SKRectI(_dragStartPhysical.X, _dragStartPhysical.Y, _dragStartPhysical.X, _dragStartPhysical.Y);
            _hasSelection = true;
            _dragMode = DragMode.CreatingNew;
            _activeHandle = SelectionHandle.None;
            Cursor = CrossCursor;
            e.Pointer.Capture(this);
            InvalidateVisual();
        }

        /// <summary>
        /// During a drag, the selection is recomputed and the method returns before the hover
        /// logic, so the hover flags and _hoveredWindow keep the values they had at the press.
        /// </summary>
        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            Point pos = e.GetPosition(this);
            _cursorDip = pos;

            if (_dragMode == DragMode.CreatingNew)
            {
                SKPointI current = MapToPhysical(pos);
                _currentSelection = SelectionGeometry.NormalizeAndClamp(_dragStartPhysical, current, _physicalWidth, _physicalHeight);
                InvalidateVisual();
                return;
            }

            if (_dragMode == DragMode.AdjustingHandle)
            {
                SKPointI current = MapToPhysical(pos);
                // The offset is measured in pixels from the press point and applied to the
                // selection as it was at the press. Example: a press at (500, 300) and a cursor
                // now at (520, 290) give dx 20 and dy -10.
                int dx = current.X - _dragStartPhysical.X;
                int dy = current.Y - _dragStartPhysical.Y;

                _currentSelection = SelectionGeometry.ApplyHandleDrag(
                    _dragInitialSelection, _activeHandle, dx, dy, _physicalWidth, _physicalHeight);
                InvalidateVisual();
                return;
            }

            // Hover states update
            bool oldHoverConfirm = _isHoveringConfirm;
            bool oldHoverCopy = _isHoveringCopy;
            bool oldHoverPin = _isHoveringPin;
            bool oldHoverOcr = _isHoveringOcr;
            bool oldHoverScroll = _isHoveringScroll;
            bool oldHoverCancel = _isHoveringCancel;

            // Without a selection, every button hover flag is false.
            _isHoveringConfirm = _hasSelection && _confirmButtonDipRect.Contains(pos);
            _isHoveringCopy = _hasSelection && _copyButtonDipRect.Contains(pos);
            _isHoveringPin = _hasSelection && _pinButtonDipRect.Contains(pos);
            _isHoveringOcr = _hasSelection && _ocrButtonDipRect.Contains(pos);
            _isHoveringScroll = _hasSelection && _scrollButtonDipRect.Contains(pos);
            _isHoveringCancel = _hasSelection && _cancelButtonDipRect.Contains(pos);

            // If no selection exists yet, check for window bounds under cursor to hint detection
            if (!_hasSelection)
            {
                SKPointI p = MapToPhysical(pos);
                _hoveredWindow = FindWindowAtPoint(p);
            }
            else
            {
                _hoveredWindow = null;
            }

            // Dynamic Cursor update
            if (_isHoveringConfirm || _isHoveringCopy || _isHoveringPin || _isHoveringOcr || _isHoveringScroll || _isHoveringCancel)
            {
                Cursor = HandCursor;
            }
            else if (_hasSelection)
            {
                SelectionHandle handle = HitTestHandle(MapToDip(_currentSelection), pos);
                UpdateCursorForHandle(handle);
            }
            else
            {
                Cursor = CrossCursor;
            }

            // Without a selection, the control redraws on every move because the crosshair and the
            // loupe follow the cursor. With a selection, it redraws only when a button's hover
            // state changes.
            if (!_hasSelection || oldHoverConfirm != _isHoveringConfirm || oldHoverCopy != _isHoveringCopy || oldHoverPin != _isHoveringPin || oldHoverOcr != _isHoveringOcr || oldHoverScroll != _isHoveringScroll || oldHoverCancel != _isHoveringCancel)
            {
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Finishes a left-button drag. A release with no drag in progress, or from another button,
        /// is ignored.
        /// </summary>
        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);

            if (_dragMode == DragMode.None || e.InitialPressMouseButton != MouseButton.Left)
            {
                return;
            }

            e.Handled = true;
            Point pos = e.GetPosition(this);
            SKPointI p = MapToPhysical(pos);

            if (_dragMode == DragMode.CreatingNew)
            {
                // The rectangle is recomputed from the release point, so a release with no move
                // before it still gives the correct rectangle.
                _currentSelection = SelectionGeometry.NormalizeAndClamp(_dragStartPhysical, p, _physicalWidth, _physicalHeight);
            }
            else if (_dragMode == DragMode.AdjustingHandle)
            {
                int dx = p.X - _dragStartPhysical.X;
                int dy = p.Y - _dragStartPhysical.Y;
                _currentSelection = SelectionGeometry.ApplyHandleDrag(
                    _dragInitialSelection, _activeHandle, dx, dy, _physicalWidth, _physicalHeight);
            }

            _dragMode = DragMode.None;
            _activeHandle = SelectionHandle.None;
            // Releases the pointer capture taken at press.
            e.Pointer.Capture(null);

            // A result that is too small adopts the hovered window if that window qualifies;
            // otherwise the selection is dropped. Example: a click without movement gives a
            // zero-size rectangle, so clicking over a detected window selects that window.
            if (!SelectionGeometry.MeetsMinimumSize(_currentSelection))
            {
                if (_hoveredWindow is SKRectI hoverWin && SelectionGeometry.MeetsMinimumSize(hoverWin))
                {
                    _currentSelection = hoverWin;
                    _hasSelection = true;
                    _hoveredWindow = null;
                    var selDip = MapToDip(_currentSelection);
                    SelectionHandle handle = HitTestHandle(selDip, pos);
                    UpdateCursorForHandle(handle);
                }
                else
                {
                    _hasSelection = false;
                    Cursor = CrossCursor;
                }
            }
            else
            {
                // Post-selection cursor handle logic
                var selDip = MapToDip(_currentSelection);
                SelectionHandle handle = HitTestHandle(selDip, pos);
                UpdateCursorForHandle(handle);
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Scales by bitmap size divided by control size. Example: a 3840-pixel bitmap in a
        /// 1920-DIP control gives scale 2, so x 100.4 becomes 200.8 and rounds to 201. The result
        /// is clamped to 0..width inclusive, so it can serve as a right or bottom edge.
        /// Math.Max(1.0, ...) avoids dividing by zero before layout.
        /// </summary>
        private SKPointI MapToPhysical(Point dipPoint)
        {
            Rect bounds = Bounds;
            double scaleX = (double)_physicalWidth / Math.Max(1.0, bounds.Width);
            double scaleY = (double)_physicalHeight / Math.Max(1.0, bounds.Height);

            int px = (int)Math.Round(Math.Clamp(dipPoint.X * scaleX, 0, _physicalWidth));
            int py = (int)Math.Round(Math.Clamp(dipPoint.Y * scaleY, 0, _physicalHeight));
            return new SKPointI(px, py);
        }

        /// <summary>
        /// Inverse of MapToPhysical without rounding, so the drawn rectangles can land on
        /// fractional DIPs.
        /// </summary>
        private Rect MapToDip(SKRectI physicalRect)
        {
            Rect bounds = Bounds;
            double scaleX = (double)_physicalWidth / Math.Max(1.0, bounds.Width);
            double scaleY = (double)_physicalHeight / Math.Max(1.0, bounds.Height);

            return new Rect(
                physicalRect.Left / scaleX,
                physicalRect.Top / scaleY,
                physicalRect.Width / scaleX,
                physicalRect.Height / scaleY);
        }

        /// <summary>
        /// Uses a tolerance of 7 DIPs on both sides of each edge. Corners are tested first, then
        /// edges within the span widened by that tolerance, then the interior as Move. Example: for
        /// a selection with left 100 and top 50, the point (104, 53) returns TopLeft.
        /// </summary>
        private static SelectionHandle HitTestHandle(Rect selDip, Point pt)
        {
            const double tol = 7.0;
            bool nearLeft = Math.Abs(pt.X - selDip.Left) <= tol;
            bool nearRight = Math.Abs(pt.X - selDip.Right) <= tol;
            bool nearTop = Math.Abs(pt.Y - selDip.Top) <= tol;
            bool nearBottom = Math.Abs(pt.Y - selDip.Bottom) <= tol;

            bool inHorizSpan = pt.X >= selDip.Left - tol && pt.X <= selDip.Right + tol;
            bool inVertSpan = pt.Y >= selDip.Top - tol && pt.Y <= selDip.Bottom + tol;

            if (nearLeft && nearTop) return SelectionHandle.TopLeft;
            if (nearRight && nearTop) return SelectionHandle.TopRight;
            if (nearRight && nearBottom) return SelectionHandle.BottomRight;
            if (nearLeft && nearBottom) return SelectionHandle.BottomLeft;

            if (nearTop && inHorizSpan) return SelectionHandle.Top;
            if (nearBottom && inHorizSpan) return SelectionHandle.Bottom;
            if (nearLeft && inVertSpan) return SelectionHandle.Left;
            if (nearRight && inVertSpan) return SelectionHandle.Right;

            if (selDip.Contains(pt)) return SelectionHandle.Move;
            return SelectionHandle.None;
        }

        /// <summary>
        /// Corners get diagonal cursors, edges get vertical or horizontal cursors, and the interior
        /// gets the move cursor; None falls back to the crosshair.
        /// </summary>
        private void UpdateCursorForHandle(SelectionHandle handle)
        {
            Cursor = handle switch
            {
                SelectionHandle.TopLeft or SelectionHandle.BottomRight => NwSeCursor,
                SelectionHandle.TopRight or SelectionHandle.BottomLeft => NeSwCursor,
                SelectionHandle.Top or SelectionHandle.Bottom => NsCursor,
                SelectionHandle.Left or SelectionHandle.Right => WeCursor,
                SelectionHandle.Move => MoveCursor,
                _ => CrossCursor
            };
        }

        /// <summary>
        /// Draws four bands: top and bottom span the full width, while left and right cover only
        /// the selection's height, so no area is dimmed twice. A selection edge at or beyond the
        /// screen border skips its band.
        /// </summary>
        private static void DrawDimAroundSelection(DrawingContext context, Rect full, Rect sel)
        {
            if (sel.Top > 0)
            {
                context.DrawRectangle(DimBrush, null, new Rect(0, 0, full.Width, sel.Top));
            }

            if (sel.Bottom < full.Height)
            {
                context.DrawRectangle(DimBrush, null, new Rect(0, sel.Bottom, full.Width, full.Height - sel.Bottom));
            }

            if (sel.Left > 0 && sel.Height > 0)
            {
                context.DrawRectangle(DimBrush, null, new Rect(0, sel.Top, sel.Left, sel.Height));
            }

            if (sel.Right < full.Width && sel.Height > 0)
            {
                context.DrawRectangle(DimBrush, null, new Rect(sel.Right, sel.Top, full.Width - sel.Right, sel.Height));
            }
        }

        /// <summary>
        /// Eight 7-DIP squares sit on the four corners and the four edge midpoints. They are only
        /// drawn; hit testing uses HitTestHandle's tolerance instead.
        /// </summary>
        private static void DrawResizeHandles(DrawingContext context, Rect sel)
        {
            double handleSize = 7.0;
            double midX = sel.Left + sel.Width / 2.0;
            double midY = sel.Top + sel.Height / 2.0;

            Point[] handleCenters = new[]
            {
                sel.TopLeft,
                new Point(midX, sel.Top),
                sel.TopRight,
                new Point(sel.Right, midY),
                sel.BottomRight,
                new Point(midX, sel.Bottom),
                sel.BottomLeft,
                new Point(sel.Left, midY)
            };

            foreach (Point pt in handleCenters)
            {
                Rect rect = new(pt.X - handleSize / 2.0, pt.Y - handleSize / 2.0, handleSize, handleSize);
                context.DrawRectangle(HandleFillBrush, HandleBorderPen, rect);
            }
        }

        /// <summary>
        /// The badge is the text plus 8 DIPs of padding on each side and 4 above and below. It sits
        /// 8 DIPs above the anchor, with x clamped to a 6-DIP margin. Example: with an anchor top
        /// of 20 and a badge height of 25, 20-25-8 = -13 is under 6, so y becomes min(28,
        /// height-31).
        /// </summary>
        private static void DrawDimensionBadge(
            DrawingContext context,
            Rect windowBounds,
            Rect anchorRect,
            string label)
        {
            FormattedText text = new(
                label,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI", FontStyle.Normal, FontWeight.SemiBold),
                12.5,
                Brushes.White);

            double badgeWidth = text.Width + 16;
            double badgeHeight = text.Height + 8;

            double badgeX = Math.Clamp(anchorRect.Left, 6, Math.Max(6, windowBounds.Width - badgeWidth - 6));
            double badgeY = anchorRect.Top - badgeHeight - 8;
            if (badgeY < 6)
            {
                badgeY = Math.Min(anchorRect.Top + 8, Math.Max(6, windowBounds.Height - badgeHeight - 6));
            }

            Rect badgeRect = new(badgeX, badgeY, badgeWidth, badgeHeight);
            context.DrawRectangle(BadgeBackgroundBrush, BadgeBorderPen, new RoundedRect(badgeRect, 4));
            context.DrawText(text, new Point(badgeX + 8, badgeY + 4));
        }

        /// <summary>
        /// Returns the first rectangle in list order that contains the point, so list order decides
        /// between overlapping windows; returns null when none matches.
        /// </summary>
        private SKRectI? FindWindowAtPoint(SKPointI physicalPoint)
        {
            foreach (SKRectI win in _detectedWindows)
            {
                if (win.Contains(physicalPoint.X, physicalPoint.Y))
                {
                    return win;
                }
            }
            return null;
        }

        /// <summary>
        /// Lays out Edit, Copy, Pin, OCR, Scroll and ✕ from left to right. It also stores each
        /// button's hit rectangle, and the pointer handlers depend on that side effect.
        /// </summary>
        private void DrawActionToolbar(DrawingContext context, Rect windowBounds, Rect selDip)
        {
            Typeface typeface = new Typeface("Segoe UI", FontStyle.Normal, FontWeight.SemiBold);

            FormattedText MakeLabel(string text) => new(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 12.0, Brushes.White);
            FormattedText confirmText = MakeLabel("✏ Edit");
            FormattedText copyText = MakeLabel("📋 Copy");
            FormattedText pinText = MakeLabel("📌 Pin");
            FormattedText ocrText = MakeLabel("🔤 OCR");
            FormattedText scrollText = MakeLabel("📜 Scroll");
            FormattedText cancelText = MakeLabel("✕");

            double confirmW = confirmText.Width + 20;
            double copyW = copyText.Width + 20;
            double pinW = pinText.Width + 20;
            double ocrW = ocrText.Width + 20;
            double scrollW = scrollText.Width + 20;
            double cancelW = cancelText.Width + 20;
            double btnH = confirmText.Height + 12;

            // The 25 is five 5-DIP gaps between the six buttons, and the 10 is a 5-DIP inset at
            // each end; each button's width already includes its 10-DIP padX on both sides.
            double toolbarWidth = confirmW + copyW + pinW + ocrW + scrollW + cancelW + 25 + 10;
            double toolbarHeight = btnH + 10;

            // The toolbar is right-aligned to the selection's right edge and kept at least 8 DIPs
            // from the window edges. It goes 8 DIPs below the selection; if that overflows, it
            // moves up just inside the selection's bottom edge.
            double tbX = Math.Clamp(selDip.Right - toolbarWidth, 8, Math.Max(8, windowBounds.Width - toolbarWidth - 8));
            double tbY = selDip.Bottom + 8;
            if (tbY + toolbarHeight > windowBounds.Height - 8)
            {
                tbY = Math.Max(8, selDip.Bottom - toolbarHeight - 8);
            }

            Rect toolbarRect = new(tbX, tbY, toolbarWidth, toolbarHeight);
            context.DrawRectangle(ToolbarBackgroundBrush, ToolbarBorderPen, new RoundedRect(toolbarRect, 6));

            _confirmButtonDipRect = new(tbX + 5, tbY + 5, confirmW, btnH);
            _copyButtonDipRect = new(_confirmButtonDipRect.Right + 5, tbY + 5, copyW, btnH);
            _pinButtonDipRect = new(_copyButtonDipRect.Right + 5, tbY + 5, pinW, btnH);
            _ocrButtonDipRect = new(_pinButtonDipRect.Right + 5, tbY + 5, ocrW, btnH);
            _scrollButtonDipRect = new(_ocrButtonDipRect.Right + 5, tbY + 5, scrollW, btnH);
            _cancelButtonDipRect = new(_scrollButtonDipRect.Right + 5, tbY + 5, cancelW, btnH);

            DrawToolbarButton(context, _confirmButtonDipRect, confirmText,
                _isHoveringConfirm ? ConfirmButtonHoverBrush : ConfirmButtonBrush, 10, 6);
            DrawToolbarButton(context, _copyButtonDipRect, copyText,
                _isHoveringCopy ? SecondaryButtonHoverBrush : SecondaryButtonBrush, 10, 6);
            DrawToolbarButton(context, _pinButtonDipRect, pinText,
                _isHoveringPin ? SecondaryButtonHoverBrush : SecondaryButtonBrush, 10, 6);
            DrawToolbarButton(context, _ocrButtonDipRect, ocrText,
                _isHoveringOcr ? SecondaryButtonHoverBrush : SecondaryButtonBrush, 10, 6);
            DrawToolbarButton(context, _scrollButtonDipRect, scrollText,
                _isHoveringScroll ? SecondaryButtonHoverBrush : SecondaryButtonBrush, 10, 6);
            DrawToolbarButton(context, _cancelButtonDipRect, cancelText,
                _isHoveringCancel ? SecondaryButtonHoverBrush : SecondaryButtonBrush, 10, 6);
        }

        /// <summary>
        /// The label is offset from the button's top-left by padX and padY. Callers pass 10 and 6,
        /// which are half of the 20 and 12 added to the text size, so the text ends up centred.
        /// </summary>
        private static void DrawToolbarButton(DrawingContext context, Rect rect, FormattedText label, IBrush fill, double padX, double padY)
        {
            context.DrawRectangle(fill, null, new RoundedRect(rect, 4));
            context.DrawText(label, new Point(rect.X + padX, rect.Y + padY));
        }

        /// <summary>
        /// Clamps to width-1 and height-1 because MapToPhysical can return the full width or
        /// height, which is not a valid pixel index.
        /// </summary>
        private void DrawCaptureLoupe(DrawingContext context, Rect windowBounds, Point cursorDip)
        {
            SKPointI physical = MapToPhysical(cursorDip);
            int px = Math.Clamp(physical.X, 0, Math.Max(0, _physicalWidth - 1));
            int py = Math.Clamp(physical.Y, 0, Math.Max(0, _physicalHeight - 1));

            double loupeSizePx = 15 * 9.0; // 135 px grid
            // The loupe is 151 × 191 DIPs: 8 DIPs of padding on each side of the grid, plus extra
            // height below the grid for two text rows.
            double loupeTotalWidth = loupeSizePx + 16;
            double loupeTotalHeight = loupeSizePx + 56;

            // Adjust anchor location so it stays on screen
            double loupeX = cursorDip.X + 20;
            if (loupeX + loupeTotalWidth > windowBounds.Width - 8)
            {
                loupeX = cursorDip.X - 20 - loupeTotalWidth;
            }

            double loupeY = cursorDip.Y + 20;
            if (loupeY + loupeTotalHeight > windowBounds.Height - 8)
            {
                loupeY = cursorDip.Y - 20 - loupeTotalHeight;
            }

            loupeX = Math.Clamp(loupeX, 8, Math.Max(8, windowBounds.Width - loupeTotalWidth - 8));
            loupeY = Math.Clamp(loupeY, 8, Math.Max(8, windowBounds.Height - loupeTotalHeight - 8));

            Rect loupeOuterRect = new(loupeX, loupeY, loupeTotalWidth, loupeTotalHeight);
            context.DrawRectangle(ToolbarBackgroundBrush, BadgeBorderPen, new RoundedRect(loupeOuterRect, 8));

            double innerGridX = loupeX + 8;
            double innerGridY = loupeY + 8;
            Rect gridRect = new(innerGridX, innerGridY, loupeSizePx, loupeSizePx);

            const int gridRadius = 7; // 15x15 grid span
            const double cellSize = 9.0;

            // Samples the pixels from py-7 to py+7 and px-7 to px+7. Example: at pixel (0, 0),
            // every cell with a negative offset lies outside the bitmap and gets the fixed fill.
            for (int dy = -gridRadius; dy <= gridRadius; dy++)
            {
                int sy = py + dy;
                double drawY = innerGridY + (dy + gridRadius) * cellSize;

                for (int dx = -gridRadius; dx <= gridRadius; dx++)
                {
                    int sx = px + dx;
                    double drawX = innerGridX + (dx + gridRadius) * cellSize;

                    SKColor color;
                    if (sx >= 0 && sx < _physicalWidth && sy >= 0 && sy < _physicalHeight)
                    {
                        color = _skBitmap.GetPixel(sx, sy);
                    }
                    else
                    {
                        color = new SKColor(15, 23, 42); // Slate 900
                    }

                    // Alpha is dropped and only RGB is shown; one brush is created for each of the
                    // 225 cells on every render.
                    var cellBrush = new SolidColorBrush(Color.FromRgb(color.Red, color.Green, color.Blue));
                    // Drawing each cell 0.5 DIP larger makes neighbouring cells overlap slightly,
                    // so no gaps show between them.
                    context.DrawRectangle(cellBrush, null, new Rect(drawX, drawY, cellSize + 0.5, cellSize + 0.5));
                }
            }

            // Draw lattice lines
            var gridLinePen = new Pen(new SolidColorBrush(Color.FromArgb(45, 255, 255, 255)), 0.5);
            // g runs from 1 to 14, drawing only the interior lines; the outer border comes from
            // the gridRect outline drawn next.
            for (int g = 1; g < (gridRadius * 2 + 1); g++)
            {
                double gridDist = g * cellSize;
                context.DrawLine(gridLinePen, new Point(innerGridX + gridDist, innerGridY), new Point(innerGridX + gridDist, innerGridY + loupeSizePx));
                context.DrawLine(gridLinePen, new Point(innerGridX, innerGridY + gridDist), new Point(innerGridX + loupeSizePx, innerGridY + gridDist));
            }

            // Draw center pixel outline box (cyan highlight)
            context.DrawRectangle(null, ToolbarBorderPen, gridRect);
            // Cell index 7 in both directions is the sampled pixel itself, which sits at offset 7
            // × 9 = 63 DIPs into the grid.
            Rect centerRect = new(innerGridX + gridRadius * cellSize, innerGridY + gridRadius * cellSize, cellSize, cellSize);
            context.DrawRectangle(null, SelectionBorderPen, centerRect);

            // Draw center pixel hex & RGB
            SKColor centerColor = _skBitmap.GetPixel(px, py);
            // X2 formats each channel as two uppercase hex digits.
            string hex = $"#{centerColor.Red:X2}{centerColor.Green:X2}{centerColor.Blue:X2}";
            string rgb = $"RGB({centerColor.Red}, {centerColor.Green}, {centerColor.Blue})";

            // Color swatch
            Rect swatchRect = new(innerGridX, gridRect.Bottom + 7, 14, 14);
            var swatchBrush = new SolidColorBrush(Color.FromRgb(centerColor.Red, centerColor.Green, centerColor.Blue));
            context.DrawRectangle(swatchBrush, HandleBorderPen, new RoundedRect(swatchRect, 3));

            var typeface = new Typeface("Consolas", FontStyle.Normal, FontWeight.SemiBold);
            var hexText = new FormattedText(
                $"{hex}  ({px}, {py})",
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                11.0,
                Brushes.White);
            context.DrawText(hexText, new Point(swatchRect.Right + 6, gridRect.Bottom + 7));

            var rgbText = new FormattedText(
                $"{rgb} · L Loupe",
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                10.0,
                new SolidColorBrush(Color.FromRgb(148, 163, 184)));
            context.DrawText(rgbText, new Point(innerGridX, gridRect.Bottom + 24));
        }
    }
}
