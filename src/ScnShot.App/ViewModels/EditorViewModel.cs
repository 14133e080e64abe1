/*
 * Holds the screenshot editor's state behind the view: the current CaptureDocument, an undo stack,
 * one instance of each tool, and the toolbar style settings (color, stroke width, font size, fill,
 * dash). Toolbar commands either switch the active tool through SwitchTool or apply undoable style
 * changes to the selected annotation. Tools get a ToolContext whose callbacks point back into this
 * class, so placed, moved, resized and reshaped annotations all come back here to be recorded on
 * the undo stack. Document.Changed syncs the toolbar from a new selection and refreshes bindings.
 * UndoStack.StateChanged saves the document back to its history entry. The _isSyncingFromSelection
 * flag stops slider write-backs while controls are updated in code.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ScnShot.Core.History;
using ScnShot.Core.Model;
using ScnShot.Core.Rendering;
using ScnShot.Core.Tools;
using ScnShot.Core.Undo;
using SkiaSharp;

namespace ScnShot.App.ViewModels;

public sealed partial class EditorViewModel : ObservableObject, IDisposable
{
    // Single shapes
    private readonly RectangleTool _rectangleTool = new();
    private readonly EllipseTool _ellipseTool = new();

    // Named Arrows
    private readonly ArrowTool _arrowTool = new(ArrowKind.Single, ToolType.Arrow);

    // Other annotation / basic tools
    private readonly SelectTool _selectTool = new();
    private readonly LineTool _lineTool = new();
    private readonly FreehandTool _freehandTool = new(isMarker: false, toolType: ToolType.Freehand);
    private readonly HighlightTool _highlightTool = new();
    private readonly BlurTool _blurTool = new();
    private readonly StepTool _stepTool = new();
    private readonly TextTool _textTool = new();
    private readonly CropTool _cropTool = new();

    // Grouped tool state — remembers last active tool for each group
    private ToolType _lastDrawTool = ToolType.Arrow;
    /// <summary>
    /// Together with _lastDrawTool, this lets the split toolbar buttons reopen the last-picked draw
    /// or shape tool; GetActiveDrawOption and GetActiveShapeOption read these two fields to build
    /// the button icon and tooltip.
    /// </summary>
    private ToolType _lastShapeTool = ToolType.Rectangle;

    // Draw group tool instances (arrows, lines, pen, marker)
    private readonly Dictionary<ToolType, ITool> _drawTools;

    // Basic and callout shape tool map
    private readonly Dictionary<ToolType, ITool> _shapeTools;

    /// <summary>
    /// The generated SelectedToolType property also notifies every Is*Selected flag, both group
    /// flags and all size-slider members, because choosing the Text tool switches the slider
    /// between font size and stroke width.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSelectToolSelected), nameof(IsArrowToolSelected), nameof(IsLineToolSelected),
        nameof(IsRectangleToolSelected), nameof(IsEllipseToolSelected), nameof(IsFreehandToolSelected),
        nameof(IsHighlightToolSelected), nameof(IsBlurToolSelected), nameof(IsStepToolSelected), nameof(IsTextToolSelected), nameof(IsCropToolSelected),
        nameof(IsDrawGroupSelected), nameof(IsShapesGroupSelected), nameof(IsTextSizeMode),
        nameof(SizeSliderMinimum), nameof(SizeSliderMaximum), nameof(SizeSliderValue), nameof(SizeDisplayText))]
    private ToolType _selectedToolType = ToolType.Arrow;

    /// <summary>
    /// Fill mode is the default for new shapes, and it also drives the outline flag and the filled
    /// icon on the Shapes button.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShapeOutlineMode), nameof(IsActiveShapeFilledIcon))]
    private bool _isShapeFilled;

    /// <summary>
    /// Dash style is the default for new lines, arrows and pens; it is exposed to the view as three
    /// mutually exclusive flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSolidLineStyle), nameof(IsDashedLineStyle), nameof(IsDottedLineStyle))]
    private StrokeDashStyle _selectedDashStyle = StrokeDashStyle.Solid;

    /// <summary>
    /// The initial value equals the Red swatch, and SelectDrawTool and SelectHighlightTool compare
    /// against this exact value to decide whether to swap to Yellow.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedColorBrush))]
    private SKColor _selectedColor = new SKColor(239, 68, 68); // Default: Red

    /// <summary>
    /// Each read builds a new Avalonia brush from the SKColor's ARGB channels; there is no caching.
    /// </summary>
    public IBrush SelectedColorBrush => new SolidColorBrush(Color.FromArgb(SelectedColor.Alpha, SelectedColor.Red, SelectedColor.Green, SelectedColor.Blue));

    /// <summary>
    /// The slider shows stroke width outside text-size mode, so changing it must refresh the slider
    /// value and its label.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SizeSliderValue), nameof(SizeDisplayText))]
    private float _selectedStrokeWidth = 4f;

    /// <summary>
    /// Used as the slider value in text-size mode, as the font of new text, and as the new size
    /// when committing text or shape-text edits.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SizeSliderValue), nameof(SizeDisplayText))]
    private float _selectedFontSize = 24f;

    /// <summary>
    /// Opening the editor puts the slider into text-size mode, which changes its range and value.
    /// It is set only through SetIsTextEditorOpen, which suppresses slider write-backs during that
    /// change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTextSizeMode), nameof(SizeSliderMinimum), nameof(SizeSliderMaximum), nameof(SizeSliderValue), nameof(SizeDisplayText))]
    private bool _isTextEditorOpen;

    [ObservableProperty]
    private string _zoomText = "100%";

    [ObservableProperty]
    private string _statusText = "Arrow tool active — drag on canvas to draw (hold Shift to snap 45°)";

    [ObservableProperty]
    private string _editingText = string.Empty;

    [ObservableProperty]
    private double _textEditorLeft;

    [ObservableProperty]
    private double _textEditorTop;

    /// <summary>
    /// NaN leaves the overlay size to Avalonia layout, which sizes it to its content; shape-text
    /// editing replaces it with the bubble body size in UpdateTextEditorOverlayMetrics.
    /// </summary>
    [ObservableProperty]
    private double _textEditorWidth = double.NaN;

    [ObservableProperty]
    private double _textEditorHeight = double.NaN;

    /// <summary>
    /// Size in view pixels, so it follows zoom; UpdateTextEditorOverlayMetrics recomputes it from
    /// SelectedFontSize.
    /// </summary>
    [ObservableProperty]
    private double _textEditorFontSize = 24.0;

    /// <summary>
    /// The initial foreground and background are replaced whenever UpdateTextEditorOverlayMetrics
    /// runs.
    /// </summary>
    [ObservableProperty]
    private IBrush _textEditorForeground = new SolidColorBrush(Color.FromRgb(239, 68, 68));

    [ObservableProperty]
    private IBrush _textEditorBackground = new SolidColorBrush(Color.FromArgb(204, 15, 23, 42));

    [ObservableProperty]
    private bool _isHistoryTrayOpen;

    /// <summary>
    /// RefreshHistoryItems rebuilds this collection wholesale, disposing the old items first.
    /// </summary>
    public ObservableCollection<HistoryItemViewModel> HistoryItems { get; } = [];

    /// <summary>
    /// When null, the history commands and PersistCurrentToHistory return without doing anything.
    /// </summary>
    private readonly CaptureHistoryStore? _historyStore;
    /// <summary>
    /// The history entry the current document is saved back to; null or blank means edits are not
    /// persisted.
    /// </summary>
    private string? _currentHistoryId;
    /// <summary>
    /// Image-space anchor of the text overlay; a newly committed TextAnnotation is placed here.
    /// </summary>
    private SKPoint _editingImagePoint;
    /// <summary>
    /// Non-null only while an existing TextAnnotation is being edited; null for new text and for
    /// shape text.
    /// </summary>
    private TextAnnotation? _editingExistingAnnotation;
    /// <summary>
    /// Non-null while the editor is open over a shape's text. CommitTextEdit, CancelTextEdit and
    /// the overlay layout check it first and take the shape path.
    /// </summary>
    private ShapeAnnotation? _editingShapeAnnotation;
    /// <summary>
    /// Text color picked during shape-text editing. The flag below separates a user pick from the
    /// value copied in when editing starts.
    /// </summary>
    private SKColor? _editingShapeTextColor;
    private bool _editingShapeTextColorChanged;
    /// <summary>
    /// The annotation being changed live by the size slider. The two fields below hold its style
    /// and font size before the first change, so a whole drag becomes one undo entry in
    /// CommitSizeSliderUndo.
    /// </summary>
    private Annotation? _sliderUndoTarget;
    private StrokeStyle _sliderInitialStyle;
    private float _sliderInitialFontSize;

    /// <summary>Tracks the last selection so document-change sync can pick up style from any source.</summary>
    private Annotation? _lastSyncedSelection;
    /// <summary>
    /// While true, the SizeSliderValue setter returns at once, so values written back by the slider
    /// during programmatic updates cannot restyle the selection.
    /// </summary>
    private bool _isSyncingFromSelection;
    /// <summary>
    /// Checked by PersistCurrentToHistory and set by Dispose only after the final save.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// historyStore and currentHistoryId may be null, giving an editor with no history. With them,
    /// edits to the document are written back to that entry.
    /// </summary>
    public EditorViewModel(CaptureDocument document, CaptureHistoryStore? historyStore = null, string? currentHistoryId = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        Document = document;
        _historyStore = historyStore;
        _currentHistoryId = currentHistoryId;
        Viewport = new ViewportTransform();
        UndoStack = new UndoStack();

        // LoadDocument moves the Changed subscription to each new document; Dispose removes both
        // subscriptions.
        Document.Changed += OnDocumentChanged;
        UndoStack.StateChanged += OnUndoStackStateChanged;

        // The first swatch starts selected and matches the default SelectedColor.
        ColorSwatches =
        [
            new ColorSwatchViewModel("Red", new SKColor(239, 68, 68)) { IsSelected = true },
            new ColorSwatchViewModel("Orange", new SKColor(249, 115, 22)),
            new ColorSwatchViewModel("Yellow", new SKColor(234, 179, 8)),
            new ColorSwatchViewModel("Green", new SKColor(34, 197, 94)),
            new ColorSwatchViewModel("Sky Blue", new SKColor(14, 165, 233)),
            new ColorSwatchViewModel("Purple", new SKColor(168, 85, 247)),
            new ColorSwatchViewModel("White", new SKColor(255, 255, 255)),
            new ColorSwatchViewModel("Dark", new SKColor(15, 23, 42))
        ];

        // Medium starts selected to match the 4f default stroke width.
        StrokeWidths =
        [
            new StrokeWidthViewModel("Thin (2px)", 2f),
            new StrokeWidthViewModel("Medium (4px)", 4f) { IsSelected = true },
            new StrokeWidthViewModel("Thick (8px)", 8f)
        ];

        // This is only the initial tile highlight; LoadDocument re-marks the tiles from the loaded
        // document's Beautify preset.
        BeautifyPresets =
        [
            new BeautifyPresetViewModel(BeautifyBackgroundPreset.Slate),
            new BeautifyPresetViewModel(BeautifyBackgroundPreset.Transparent),
            new BeautifyPresetViewModel(BeautifyBackgroundPreset.CleanWhite),
            new BeautifyPresetViewModel(BeautifyBackgroundPreset.Midnight),
            new BeautifyPresetViewModel(BeautifyBackgroundPreset.Peach),
            new BeautifyPresetViewModel(BeautifyBackgroundPreset.Ocean) { IsSelected = true },
            new BeautifyPresetViewModel(BeautifyBackgroundPreset.Sunset),
            new BeautifyPresetViewModel(BeautifyBackgroundPreset.Aurora)
        ];

        // ── Draw group: Arrow, Double Arrow, Elbow Arrow, Line/Curve, Pen, Marker ──
        _drawTools = new Dictionary<ToolType, ITool>
        {
            [ToolType.Arrow] = _arrowTool,
            [ToolType.DoubleArrow] = new ArrowTool(ArrowKind.Double, ToolType.DoubleArrow),
            [ToolType.ElbowArrow] = new ArrowTool(ArrowKind.Elbow, ToolType.ElbowArrow),
            [ToolType.Line] = _lineTool,
            [ToolType.Freehand] = _freehandTool,
            [ToolType.Marker] = new FreehandTool(isMarker: true, toolType: ToolType.Marker)
        };

        // The ToolTypes here are the keys of _drawTools, and SelectDrawTool flags the matching
        // entry. Arrow starts selected to match _lastDrawTool.
        DrawTools =
        [
            new ShapeOptionViewModel(ToolType.Arrow, "Arrow", "Arrow (A)", ArrowIconGeometry, false, false) { IsSelected = true },
            new ShapeOptionViewModel(ToolType.DoubleArrow, "Double Arrow", "Double-Headed Arrow", DoubleArrowIconGeometry, false, false),
            new ShapeOptionViewModel(ToolType.ElbowArrow, "Elbow Arrow", "Elbow / 90° Arrow", ElbowArrowIconGeometry, false, false),
            new ShapeOptionViewModel(ToolType.Line, "Line / Curve", "Line / Curve (L)", LineIconGeometry, false, false),
            new ShapeOptionViewModel(ToolType.Freehand, "Freehand Pen", "Freehand Pen (P)", PenIconGeometry, false, false),
            new ShapeOptionViewModel(ToolType.Marker, "Marker", "Freehand Marker / Highlighter", MarkerIconGeometry, false, false)
        ];

        // ── Shape group mapping ──
        _shapeTools = new Dictionary<ToolType, ITool>
        {
            [ToolType.Rectangle] = _rectangleTool,
            [ToolType.RoundedRectangle] = new ShapeTool(ShapeKind.RoundedRectangle, ToolType.RoundedRectangle),
            [ToolType.Ellipse] = _ellipseTool,
            [ToolType.Triangle] = new ShapeTool(ShapeKind.Triangle, ToolType.Triangle),
            [ToolType.Diamond] = new ShapeTool(ShapeKind.Diamond, ToolType.Diamond),
            [ToolType.Pentagon] = new ShapeTool(ShapeKind.Pentagon, ToolType.Pentagon),
            [ToolType.Hexagon] = new ShapeTool(ShapeKind.Hexagon, ToolType.Hexagon),
            [ToolType.Star] = new ShapeTool(ShapeKind.Star, ToolType.Star),
            [ToolType.SpeechBubble] = new ShapeTool(ShapeKind.SpeechBubble, ToolType.SpeechBubble),
            [ToolType.Checkmark] = new ShapeTool(ShapeKind.Checkmark, ToolType.Checkmark),
            [ToolType.Cross] = new ShapeTool(ShapeKind.Cross, ToolType.Cross),
            [ToolType.CurlyBrace] = new ShapeTool(ShapeKind.CurlyBrace, ToolType.CurlyBrace)
        };

        // Together with CalloutShapes, these cover the keys of _shapeTools. Rectangle starts
        // selected to match _lastShapeTool.
        BasicShapes =
        [
            new ShapeOptionViewModel(ToolType.Rectangle, "Rectangle", "Rectangle (R)", RectIconGeometry, true, false) { IsSelected = true },
            new ShapeOptionViewModel(ToolType.RoundedRectangle, "Rounded Rectangle", "Rounded Rectangle", RoundedRectIconGeometry, true, false),
            new ShapeOptionViewModel(ToolType.Ellipse, "Ellipse / Circle", "Ellipse / Circle (E)", EllipseIconGeometry, true, false),
            new ShapeOptionViewModel(ToolType.Triangle, "Triangle", "Triangle", TriangleIconGeometry, true, false),
            new ShapeOptionViewModel(ToolType.Diamond, "Diamond", "Diamond", DiamondIconGeometry, true, false),
            new ShapeOptionViewModel(ToolType.Pentagon, "Pentagon", "Pentagon", PentagonIconGeometry, true, false),
            new ShapeOptionViewModel(ToolType.Hexagon, "Hexagon", "Hexagon", HexagonIconGeometry, true, false),
            new ShapeOptionViewModel(ToolType.Star, "5-Point Star", "5-Point Star", StarIconGeometry, true, false)
        ];

        CalloutShapes =
        [
            new ShapeOptionViewModel(ToolType.SpeechBubble, "Speech Bubble", "Speech Bubble / Callout", SpeechBubbleIconGeometry, true, true),
            new ShapeOptionViewModel(ToolType.Checkmark, "Checkmark", "Checkmark (✓)", CheckmarkIconGeometry, false, true),
            new ShapeOptionViewModel(ToolType.Cross, "Cross", "Cross (✕)", CrossIconGeometry, false, true),
            new ShapeOptionViewModel(ToolType.CurlyBrace, "Curly Brace", "Curly Brace (})", CurlyBraceIconGeometry, false, true)
        ];

        // Arrow matches the initial SelectedToolType and the initial status text.
        ActiveTool = _arrowTool;

        // The context captures this instance's callbacks and the current document; LoadDocument
        // builds a new one for each swapped-in document.
        ToolContext = CreateToolContext(Document);
        RefreshHistoryItems();
        // The tray starts open only if the store already holds captures.
        IsHistoryTrayOpen = HistoryItems.Count > 0;
    }

    /// <summary>Raised when canvas needs to repaint.</summary>
    public event Action? CanvasInvalidated;

    /// <summary>Raised when the user triggers a new capture.</summary>
    public event Action? NewCaptureRequested;

    /// <summary>Raised with the delay (seconds) when a delayed capture is requested.</summary>
    public event Action<int>? DelayedCaptureRequested;

    /// <summary>Raised when the user wants to pin the current capture to the desktop.</summary>
    public event Action? PinToScreenRequested;

    /// <summary>Raised when Extract Text (OCR) is requested for the current capture.</summary>
    public event Action? ExtractTextOcrRequested;

    /// <summary>Raised when the user opens the Settings window.</summary>
    public event Action? OpenSettingsRequested;

    /// <summary>Raised when Copy to Clipboard is requested.</summary>
    public event Action? CopyToClipboardRequested;

    /// <summary>Raised when Save as PNG is requested.</summary>
    public event Action? SavePngRequested;

    /// <summary>Raised when the inline text editor should grab focus.</summary>
    public event Action? FocusTextEditorRequested;

    /// <summary>Raised to step zoom by the given factor around the viewport center (1.25 = zoom in).</summary>
    public event Action<float>? ZoomStepped;

    /// <summary>Raised when the user wants to fit the canvas to the window.</summary>
    public event Action? FitToWindowRequested;

    /// <summary>Raised when zoom must reset to exactly 100% and center the canvas.</summary>
    public event Action? ResetZoom100Requested;

    /// <summary>Raised when the underlying CaptureDocument has been replaced (e.g. history load).</summary>
    public event Action? DocumentSwapped;

    /// <summary>
    /// Replaced only by LoadDocument, which also rebuilds ToolContext and clears the undo stack.
    /// </summary>
    public CaptureDocument Document { get; private set; }
    public ViewportTransform Viewport { get; }
    public UndoStack UndoStack { get; }
    public ToolContext ToolContext { get; private set; }
    /// <summary>
    /// Changed by SwitchTool and ActivateSelectAfterPlacement; the outgoing tool is always
    /// cancelled first.
    /// </summary>
    public ITool ActiveTool { get; private set; }

    /// <summary>
    /// These are computed from HistoryItems, so RefreshHistoryItems raises their change
    /// notifications by hand.
    /// </summary>
    public bool HasHistoryItems => HistoryItems.Count > 0;
    public string HistoryToggleLabel => $"🗂 Recent ({HistoryItems.Count})";

    public IReadOnlyList<ColorSwatchViewModel> ColorSwatches { get; }
    public IReadOnlyList<StrokeWidthViewModel> StrokeWidths { get; }
    public IReadOnlyList<BeautifyPresetViewModel> BeautifyPresets { get; }

    /// <summary>Draw group tool options.</summary>
    public IReadOnlyList<ShapeOptionViewModel> DrawTools { get; }
    /// <summary>Shapes group basic shape options.</summary>
    public IReadOnlyList<ShapeOptionViewModel> BasicShapes { get; }
    /// <summary>Shapes group speech-bubble and callout options.</summary>
    public IReadOnlyList<ShapeOptionViewModel> CalloutShapes { get; }

    public bool IsShapeOutlineMode => !IsShapeFilled;

    public bool IsSolidLineStyle => SelectedDashStyle == StrokeDashStyle.Solid;
    public bool IsDashedLineStyle => SelectedDashStyle == StrokeDashStyle.Dashed;
    public bool IsDottedLineStyle => SelectedDashStyle == StrokeDashStyle.Dotted;

    /// <summary>
    /// Beautify settings are swapped for a with-expression copy rather than changed in place. No
    /// undo command is recorded for them, though any later undo-stack change saves them to history.
    /// </summary>
    public bool IsBeautifyEnabled
    {
        get => Document.Beautify.IsEnabled;
        set
        {
            if (Document.Beautify.IsEnabled != value)
            {
                Document.Beautify = Document.Beautify with { IsEnabled = value };
                OnPropertyChanged(nameof(IsBeautifyEnabled));
                StatusText = value ? "✨ Beautify enabled (padding, shadow & background)" : "Beautify disabled";
                RequestCanvasInvalidation();
            }
        }
    }

    public double BeautifyPadding
    {
        get => Document.Beautify.Padding;
        set
        {
            // The value is rounded and clamped to 0–120, e.g. 37.6 → 38, −5 → 0, 200 → 120.
            // Setting padding also turns beautify on, which is why IsBeautifyEnabled is notified
            // as well.
            int snapped = (int)Math.Clamp(Math.Round(value), 0, 120);
            if (Document.Beautify.Padding != snapped)
            {
                Document.Beautify = Document.Beautify with { IsEnabled = true, Padding = snapped };
                OnPropertyChanged(nameof(BeautifyPadding));
                OnPropertyChanged(nameof(IsBeautifyEnabled));
                RequestCanvasInvalidation();
            }
        }
    }

    public double BeautifyCornerRadius
    {
        get => Document.Beautify.CornerRadius;
        set
        {
            // Radius snaps to whole numbers in 0–32; since it is a float, the change check uses a
            // 0.01 tolerance instead of equality.
            float snapped = (float)Math.Clamp(Math.Round(value), 0, 32);
            if (Math.Abs(Document.Beautify.CornerRadius - snapped) > 0.01f)
            {
                Document.Beautify = Document.Beautify with { IsEnabled = true, CornerRadius = snapped };
                OnPropertyChanged(nameof(BeautifyCornerRadius));
                OnPropertyChanged(nameof(IsBeautifyEnabled));
                RequestCanvasInvalidation();
            }
        }
    }

    public double BeautifyShadowBlur
    {
        get => Document.Beautify.ShadowBlur;
        set
        {
            // Blur snaps to whole numbers in 0–40, e.g. 12.4 → 12, with the same tolerance check
            // as the corner radius.
            float snapped = (float)Math.Clamp(Math.Round(value), 0, 40);
            if (Math.Abs(Document.Beautify.ShadowBlur - snapped) > 0.01f)
            {
                Document.Beautify = Document.Beautify with { IsEnabled = true, ShadowBlur = snapped };
                OnPropertyChanged(nameof(BeautifyShadowBlur));
                OnPropertyChanged(nameof(IsBeautifyEnabled));
                RequestCanvasInvalidation();
            }
        }
    }

    /// <summary>
    /// Exactly the given tile is flagged, by reference; a view model not in BeautifyPresets leaves
    /// every tile unflagged. Picking a preset also turns beautify on.
    /// </summary>
    [RelayCommand]
    public void SelectBeautifyPreset(BeautifyPresetViewModel? presetVm)
    {
        if (presetVm == null) return;
        foreach (var preset in BeautifyPresets)
        {
            preset.IsSelected = ReferenceEquals(preset, presetVm);
        }
        Document.Beautify = Document.Beautify with { IsEnabled = true, Preset = presetVm.Preset };
        OnPropertyChanged(nameof(IsBeautifyEnabled));
        StatusText = $"Beautify background set to {presetVm.Name}";
        RequestCanvasInvalidation();
    }

    /// <summary>
    /// The open text edit is committed first so pending text is not lost when the settings window
    /// takes over.
    /// </summary>
    [RelayCommand]
    public void OpenSettings()
    {
        CommitTextEdit();
        OpenSettingsRequested?.Invoke();
    }

    /// <summary>
    /// OnDocumentChanged and LoadDocument notify this, since a crop or a document swap changes the
    /// size.
    /// </summary>
    public string DimensionsText => $"{Document.Width} × {Document.Height} px";

    public bool IsSelectToolSelected => SelectedToolType == ToolType.Select;
    public bool IsArrowToolSelected => SelectedToolType == ToolType.Arrow;
    public bool IsLineToolSelected => SelectedToolType == ToolType.Line;
    public bool IsRectangleToolSelected => SelectedToolType == ToolType.Rectangle;
    public bool IsEllipseToolSelected => SelectedToolType == ToolType.Ellipse;
    public bool IsFreehandToolSelected => SelectedToolType == ToolType.Freehand;
    public bool IsHighlightToolSelected => SelectedToolType == ToolType.Highlight;
    public bool IsBlurToolSelected => SelectedToolType == ToolType.Blur;
    public bool IsStepToolSelected => SelectedToolType == ToolType.Step;
    public bool IsTextToolSelected => SelectedToolType == ToolType.Text;
    public bool IsCropToolSelected => SelectedToolType == ToolType.Crop;

    /// <summary>
    /// Group membership comes from the IsDrawGroupTool and IsShapeGroupTool extensions on ToolType.
    /// </summary>
    public bool IsDrawGroupSelected => SelectedToolType.IsDrawGroupTool();
    public bool IsShapesGroupSelected => SelectedToolType.IsShapeGroupTool();

    public string DrawToolButtonLabel => "Draw";
    public string ShapesToolButtonLabel => "Shapes";

    public Geometry DrawToolIconGeometry => GetActiveDrawOption().IconGeometry;
    public string DrawToolTooltip => "Draw — " + GetActiveDrawOption().Tooltip;

    public Geometry ShapesToolIconGeometry => GetActiveShapeOption().IconGeometry;
    public string ShapesToolTooltip => "Shapes & Callouts — " + GetActiveShapeOption().Tooltip;

    /// <summary>
    /// The filled look appears on the button only when fill mode is on and the active shape can
    /// actually be filled.
    /// </summary>
    public bool IsActiveShapeFilledIcon => IsShapeFilled && GetActiveShapeOption().IsClosedFillable;

    /// <summary>
    /// Text-size mode holds when the Text tool is active, when any text editor is open (including
    /// shape text), or when a TextAnnotation is selected.
    /// </summary>
    public bool IsTextSizeMode =>
        SelectedToolType == ToolType.Text ||
        IsTextEditorOpen ||
        Document.SelectedAnnotation is TextAnnotation;

    /// <summary>
    /// The range is 10–96 pt for text and 1–24 px for strokes; the setter clamps to the same
    /// bounds.
    /// </summary>
    public double SizeSliderMinimum => IsTextSizeMode ? 10.0 : 1.0;
    public double SizeSliderMaximum => IsTextSizeMode ? 96.0 : 24.0;

    public double SizeSliderValue
    {
        get => IsTextSizeMode ? SelectedFontSize : SelectedStrokeWidth;
        set
        {
            // Bindings write values back when the range or mode changes; the flag discards those
            // so only user drags take effect.
            if (_isSyncingFromSelection) return;
            if (IsTextSizeMode)
            {
                // Rounded then clamped, e.g. 33.4 → 33. An unchanged value returns before any
                // status or undo bookkeeping.
                float snapped = (float)Math.Clamp(Math.Round(value), 10, 96);
                if (Math.Abs(SelectedFontSize - snapped) < 0.01f) return;

                SelectedFontSize = snapped;
                UpdateTextEditorOverlayMetrics();

                // A selected TextAnnotation is resized live only while no editor is open; during
                // editing the new size is applied by CommitTextEdit.
                if (!IsTextEditorOpen && Document.SelectedAnnotation is TextAnnotation selectedText)
                {
                    // The original values are captured only on the first change to this
                    // annotation. Later ticks of the same drag keep that snapshot, so
                    // CommitSizeSliderUndo records one command from the first to the last value.
                    if (_sliderUndoTarget != selectedText)
                    {
                        _sliderUndoTarget = selectedText;
                        _sliderInitialStyle = selectedText.Style;
                        _sliderInitialFontSize = selectedText.FontSize;
                    }
                    // The annotation is changed in place and NotifyChanged repaints; the undo
                    // entry is pushed later as already executed.
                    selectedText.FontSize = snapped;
                    Document.NotifyChanged();
                }

                StatusText = $"Font size set to {Math.Round(snapped)} pt";
            }
            else
            {
                // Stroke values are rounded and clamped to 1–24, e.g. 30 → 24 and 0.3 → 1.
                float snapped = (float)Math.Clamp(Math.Round(value), 1, 24);
                if (Math.Abs(SelectedStrokeWidth - snapped) < 0.01f) return;

                SelectedStrokeWidth = snapped;

                // Text annotations are excluded here, so in stroke mode the slider never changes
                // text styles.
                if (!IsTextEditorOpen && Document.SelectedAnnotation is { } selected && selected is not TextAnnotation)
                {
                    if (_sliderUndoTarget != selected)
                    {
                        _sliderUndoTarget = selected;
                        _sliderInitialStyle = selected.Style;
                        // The font size snapshot is unused for non-text targets;
                        // CommitSizeSliderUndo uses the style branch for them.
                        _sliderInitialFontSize = 0f;
                    }
                    selected.Style = selected.Style with { StrokeWidth = snapped };
                    Document.NotifyChanged();
                }

                StatusText = $"Size set to {Math.Round(snapped)} px";
            }
            RequestCanvasInvalidation();
        }
    }

    public string SizeDisplayText => IsTextSizeMode
        ? $"{Math.Round(SelectedFontSize)} pt"
        : $"{Math.Round(SelectedStrokeWidth)} px";

    /// <summary>
    /// Turns the accumulated live slider edits into a single undo entry. The target is cleared
    /// first, so repeated calls do nothing. PushExecuted is used because the change is already
    /// applied.
    /// </summary>
    public void CommitSizeSliderUndo()
    {
        Annotation? target = _sliderUndoTarget;
        if (target == null) return;

        _sliderUndoTarget = null;

        if (target is TextAnnotation targetText)
        {
            // Changes under 0.1 pt record nothing, e.g. 24 → 24.05.
            if (Math.Abs(targetText.FontSize - _sliderInitialFontSize) >= 0.1f)
            {
                UndoStack.PushExecuted(new ResizeTextAnnotationCommand(
                    Document, targetText,
                    targetText.Position, _sliderInitialFontSize,
                    targetText.Position, targetText.FontSize));
            }
        }
        else
        {
            // Any style difference, not just stroke width, counts here, since the whole initial
            // style was captured.
            if (target.Style != _sliderInitialStyle)
            {
                UndoStack.PushExecuted(new ChangeStyleCommand(Document, target, _sliderInitialStyle, target.Style));
            }
        }
    }

    /// <summary>
    /// These serve as CanExecute for the Undo and Redo commands and are refreshed from
    /// OnUndoStackStateChanged.
    /// </summary>
    public bool CanUndo => UndoStack.CanUndo;
    public bool CanRedo => UndoStack.CanRedo;
    public bool HasSelectedAnnotation => Document.SelectedAnnotation != null;

    /// <summary>
    /// Like the other outward actions below, this commits any open text first so the text is part
    /// of the document before the host acts.
    /// </summary>
    [RelayCommand]
    public void RequestNewCapture()
    {
        CommitTextEdit();
        NewCaptureRequested?.Invoke();
    }

    /// <summary>
    /// The delay in seconds is passed to DelayedCaptureRequested; the 5s variant below differs only
    /// in that number.
    /// </summary>
    [RelayCommand]
    public void RequestDelayedCapture3s()
    {
        CommitTextEdit();
        DelayedCaptureRequested?.Invoke(3);
    }

    [RelayCommand]
    public void RequestDelayedCapture5s()
    {
        CommitTextEdit();
        DelayedCaptureRequested?.Invoke(5);
    }

    [RelayCommand]
    public void PinToScreen()
    {
        CommitTextEdit();
        PinToScreenRequested?.Invoke();
    }

    [RelayCommand]
    public void ExtractTextOcr()
    {
        CommitTextEdit();
        ExtractTextOcrRequested?.Invoke();
    }

    [RelayCommand]
    public void CopyToClipboard()
    {
        CommitTextEdit();
        CopyToClipboardRequested?.Invoke();
    }

    [RelayCommand]
    public void SavePng()
    {
        CommitTextEdit();
        SavePngRequested?.Invoke();
    }

    [RelayCommand]
    public void SelectSelectTool()
    {
        SwitchTool(ToolType.Select, _selectTool, "Select tool (V) — click to select, drag handles to resize, drag body to move, Del to delete");
    }

    /// <summary>
    /// Reopens whichever draw tool was used last, so the group button acts as a shortcut.
    /// </summary>
    [RelayCommand]
    public void SelectActiveDrawTool()
    {
        SelectDrawTool(_lastDrawTool);
    }

    /// <summary>
    /// Options from the flyout carry their ToolType, which SelectDrawTool checks against
    /// _drawTools.
    /// </summary>
    [RelayCommand]
    public void SelectDrawOption(ShapeOptionViewModel option)
    {
        if (option == null) return;
        SelectDrawTool(option.ToolType);
    }

    [RelayCommand]
    public void SetSolidLineStyle()
    {
        ApplyDashStyle(StrokeDashStyle.Solid);
    }

    [RelayCommand]
    public void SetDashedLineStyle()
    {
        ApplyDashStyle(StrokeDashStyle.Dashed);
    }

    [RelayCommand]
    public void SetDottedLineStyle()
    {
        ApplyDashStyle(StrokeDashStyle.Dotted);
    }

    /// <summary>
    /// Reopens the last shape or callout used, mirroring SelectActiveDrawTool.
    /// </summary>
    [RelayCommand]
    public void SelectActiveShapesTool()
    {
        SelectShapeTool(_lastShapeTool);
    }

    [RelayCommand]
    public void SelectShapeOption(ShapeOptionViewModel option)
    {
        if (option == null) return;
        SelectShapeTool(option.ToolType);
    }

    [RelayCommand]
    public void SetShapeOutlineMode()
    {
        ApplyShapeFillMode(false);
    }

    [RelayCommand]
    public void SetShapeFilledMode()
    {
        ApplyShapeFillMode(true);
    }

    [RelayCommand]
    public void SelectArrowTool()
    {
        SelectDrawTool(ToolType.Arrow);
    }

    [RelayCommand]
    public void SelectLineTool()
    {
        SelectDrawTool(ToolType.Line);
    }

    /// <summary>
    /// Types not in _drawTools fall back to Arrow; for example, passing ToolType.Rectangle
    /// activates the Arrow tool.
    /// </summary>
    public void SelectDrawTool(ToolType toolType)
    {
        if (!_drawTools.TryGetValue(toolType, out var tool))
        {
            toolType = ToolType.Arrow;
            tool = _arrowTool;
        }

        // The field is stored before the option lookup and the notifications, because the button
        // icon and tooltip read it.
        _lastDrawTool = toolType;

        foreach (var opt in DrawTools)
        {
            opt.IsSelected = opt.ToolType == toolType;
        }

        var activeOption = GetActiveDrawOption();

        // The Draw button's icon and tooltip are computed from _lastDrawTool, so they are notified
        // by hand.
        OnPropertyChanged(nameof(DrawToolButtonLabel));
        OnPropertyChanged(nameof(DrawToolIconGeometry));
        OnPropertyChanged(nameof(DrawToolTooltip));

        // Each of the six draw tools has its own message; the fallback builds one from the option
        // tooltip.
        string statusMsg = toolType switch
        {
            ToolType.Arrow => "Arrow tool (A) — drag to draw, then drag blue midpoint handle to curve (hold Shift for 45°)",
            ToolType.DoubleArrow => "Double Arrow — drag to draw two-way arrow, drag blue handle to curve (hold Shift for 45°)",
            ToolType.ElbowArrow => "Elbow Arrow — drag to draw 90° pointer, drag blue corner handle to adjust bend",
            ToolType.Line => "Line tool (L) — drag to draw, then drag blue midpoint handle to curve (hold Shift for 45°)",
            ToolType.Freehand => "Pen tool (P) — drag on canvas to draw freehand",
            ToolType.Marker => "Freehand Marker — drag to highlight or circle areas freely",
            _ => activeOption.Tooltip + " — drag on canvas to draw"
        };
        // SwitchTool commits any open text edit and cancels the outgoing tool before activating
        // this one.
        SwitchTool(toolType, tool, statusMsg);

        // Auto-switch to Yellow marker color when Marker tool is selected for visibility
        if (toolType == ToolType.Marker)
        {
            // Yellow is swapped in only when the color is exactly the default red; any other pick
            // is kept. SelectedToolType is already Marker at this point, so SelectColorSwatch
            // skips restyling the selection. Its status message is overwritten, so the tool
            // message is restored.
            if (SelectedColor == new SKColor(239, 68, 68)) // Default Red selected
            {
                var yellowSwatch = ColorSwatches.FirstOrDefault(s => s.Name == "Yellow");
                if (yellowSwatch != null)
                {
                    SelectColorSwatch(yellowSwatch);
                    StatusText = statusMsg;
                }
            }
        }
    }

    /// <summary>
    /// Sets the dash for future annotations and, when no editor is open, applies it as an undoable
    /// change to a selected annotation that supports dashes, whatever tool is active.
    /// </summary>
    private void ApplyDashStyle(StrokeDashStyle dashStyle)
    {
        SelectedDashStyle = dashStyle;

        if (!IsTextEditorOpen && Document.SelectedAnnotation is Annotation selected)
        {
            if (AnnotationSupportsDash(selected))
            {
                var newStyle = selected.Style with { DashStyle = dashStyle };
                if (selected.Style != newStyle)
                {
                    UndoStack.Execute(new ChangeStyleCommand(Document, selected, selected.Style, newStyle));
                }
            }
        }

        StatusText = $"Line style set to {dashStyle}";
        RequestCanvasInvalidation();
    }

    /// <summary>
    /// Falls back to the first option if _lastDrawTool matches none.
    /// </summary>
    private ShapeOptionViewModel GetActiveDrawOption()
    {
        foreach (var opt in DrawTools)
        {
            if (opt.ToolType == _lastDrawTool) return opt;
        }
        return DrawTools[0];
    }

    /// <summary>
    /// Dashes apply to arrows, lines and non-marker freehand strokes only.
    /// </summary>
    private static bool AnnotationSupportsDash(Annotation? annotation)
    {
        return annotation is ArrowAnnotation ||
               annotation is LineAnnotation ||
               (annotation is FreehandAnnotation f && !f.IsMarker);
    }

    [RelayCommand]
    public void SelectRectangleTool()
    {
        SelectShapeTool(ToolType.Rectangle);
    }

    [RelayCommand]
    public void SelectEllipseTool()
    {
        SelectShapeTool(ToolType.Ellipse);
    }

    /// <summary>
    /// Types not in _shapeTools fall back to Rectangle.
    /// </summary>
    public void SelectShapeTool(ToolType toolType)
    {
        if (!_shapeTools.TryGetValue(toolType, out var tool))
        {
            toolType = ToolType.Rectangle;
            tool = _rectangleTool;
        }

        _lastShapeTool = toolType;

        // Both lists are updated so only one tile across basic and callout shapes is selected.
        foreach (var opt in BasicShapes)
        {
            opt.IsSelected = opt.ToolType == toolType;
        }
        foreach (var opt in CalloutShapes)
        {
            opt.IsSelected = opt.ToolType == toolType;
        }

        var activeOption = GetActiveShapeOption();

        OnPropertyChanged(nameof(ShapesToolButtonLabel));
        OnPropertyChanged(nameof(ShapesToolIconGeometry));
        OnPropertyChanged(nameof(ShapesToolTooltip));
        OnPropertyChanged(nameof(IsActiveShapeFilledIcon));

        // The curly brace gets no fill suffix; for example, a filled star gives "5-Point Star
        // [Filled] — drag …".
        string fillSuffix = activeOption.ToolType == ToolType.CurlyBrace
            ? string.Empty
            : (IsShapeFilled ? " [Filled]" : " [Outline]");

        SwitchTool(toolType, tool, $"{activeOption.Tooltip}{fillSuffix} — drag on canvas to draw (hold Shift to constrain 1:1)");
    }

    /// <summary>
    /// Sets the fill for future shapes, refreshes the tile previews and, when no editor is open,
    /// changes a selected fillable annotation's fill as an undoable step.
    /// </summary>
    private void ApplyShapeFillMode(bool isFilled)
    {
        IsShapeFilled = isFilled;
        UpdateShapeTileFillPreviews();

        if (!IsTextEditorOpen && Document.SelectedAnnotation is Annotation selected)
        {
            if (AnnotationSupportsFill(selected))
            {
                var newStyle = selected.Style with { IsFilled = isFilled };
                if (selected.Style != newStyle)
                {
                    UndoStack.Execute(new ChangeStyleCommand(Document, selected, selected.Style, newStyle));
                }
            }
        }

        StatusText = isFilled ? "Shape style set to Filled" : "Shape style set to Outline";
        RequestCanvasInvalidation();
    }

    /// <summary>
    /// Only tiles whose shape can be filled show the filled preview, and only in fill mode.
    /// </summary>
    private void UpdateShapeTileFillPreviews()
    {
        foreach (var opt in BasicShapes)
        {
            opt.ShowFilledPreview = IsShapeFilled && opt.IsClosedFillable;
        }
        foreach (var opt in CalloutShapes)
        {
            opt.ShowFilledPreview = IsShapeFilled && opt.IsClosedFillable;
        }
    }

    /// <summary>
    /// Searches basic shapes, then callouts; falls back to the first basic shape if none matches.
    /// </summary>
    private ShapeOptionViewModel GetActiveShapeOption()
    {
        foreach (var opt in BasicShapes)
        {
            if (opt.ToolType == _lastShapeTool) return opt;
        }
        foreach (var opt in CalloutShapes)
        {
            if (opt.ToolType == _lastShapeTool) return opt;
        }
        return BasicShapes[0];
    }

    /// <summary>
    /// Rectangles and ellipses always count as fillable; a ShapeAnnotation counts only if its own
    /// SupportsFill is true.
    /// </summary>
    private static bool AnnotationSupportsFill(Annotation? annotation)
    {
        return annotation is RectangleAnnotation ||
               annotation is EllipseAnnotation ||
               (annotation is ShapeAnnotation s && s.SupportsFill);
    }

    [RelayCommand]
    public void SelectFreehandTool()
    {
        SelectDrawTool(ToolType.Freehand);
    }

    /// <summary>
    /// Like the Marker tool, this replaces the exact default red with Yellow after switching, then
    /// restores the tool's status message.
    /// </summary>
    [RelayCommand]
    public void SelectHighlightTool()
    {
        const string statusMsg = "Highlight tool (H) — drag on canvas to highlight an area, or drag handles to resize";
        SwitchTool(ToolType.Highlight, _highlightTool, statusMsg);

        // Auto-switch to Yellow marker color when Highlighter tool is selected for visibility
        if (SelectedColor == new SKColor(239, 68, 68)) // Default Red selected
        {
            var yellowSwatch = ColorSwatches.FirstOrDefault(s => s.Name == "Yellow");
            if (yellowSwatch != null)
            {
                SelectColorSwatch(yellowSwatch);
                StatusText = statusMsg;
            }
        }
    }

    [RelayCommand]
    public void SelectBlurTool()
    {
        SwitchTool(ToolType.Blur, _blurTool, "Blur tool (B) — drag over sensitive areas to blur (Thin/Med/Thick controls intensity)");
    }

    [RelayCommand]
    public void SelectStepTool()
    {
        // The next number is read once here for the status text; CommitNewAnnotation reports later
        // numbers after each stamp.
        int nextNum = StepTool.GetNextStepNumber(Document);
        SwitchTool(ToolType.Step, _stepTool, $"Step tool (S) — click on canvas to stamp #{nextNum} (drag to position)");
    }

    [RelayCommand]
    public void SelectTextTool()
    {
        SwitchTool(ToolType.Text, _textTool, "Text tool (T) — click on canvas to type (Ctrl+Enter to commit, Esc to cancel)");
    }

    [RelayCommand]
    public void SelectCropTool()
    {
        SwitchTool(ToolType.Crop, _cropTool, "Crop tool — drag a region (drag handles outward to enlarge the canvas), Enter to apply, Esc to cancel");
    }

    /// <summary>
    /// The rectangle is read before Cancel, which clears the crop tool's pending state and overlay,
    /// then goes through CommitImageCrop.
    /// </summary>
    [RelayCommand]
    public void ApplyCrop()
    {
        if (!_cropTool.HasPendingCrop) return;
        var cropRect = _cropTool.PendingCropRect;
        _cropTool.Cancel();
        CommitImageCrop(cropRect);
    }

    /// <summary>
    /// Empty rectangles are ignored, and so is the full-image rectangle, since it would change
    /// nothing. Rectangles reaching past the image enlarge the canvas instead of cropping it.
    /// </summary>
    public void CommitImageCrop(SKRectI cropRect)
    {
        if (cropRect.Width <= 0 || cropRect.Height <= 0) return;

        if (cropRect.Left == 0 && cropRect.Top == 0 && cropRect.Width == Document.Width && cropRect.Height == Document.Height)
        {
            return;
        }

        CommitTextEdit();

        // For example, on an 800 × 600 image a rect from (−20, 0) to (820, 600) counts as an
        // expansion; the status then reports Document.Width and Height as read after the command
        // runs.
        bool isExpansion = cropRect.Left < 0 || cropRect.Top < 0 || cropRect.Right > Document.Width || cropRect.Bottom > Document.Height;

        // Execute applies the crop and records it, so Ctrl+Z restores the previous size.
        UndoStack.Execute(new CropDocumentCommand(Document, cropRect));

        // Auto-fit the larger/smaller canvas to the window to prevent broken 0x0 viewport and recover scrolling
        FitToWindowRequested?.Invoke();

        string actionName = isExpansion ? "Resized canvas" : "Cropped image";
        StatusText = $"{actionName} to {Document.Width} × {Document.Height} px (Ctrl+Z to undo)";
        RequestCanvasInvalidation();
    }

    /// <summary>
    /// The description is read before TryUndo, because once it moves the stack reports the next
    /// entry's description instead.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUndo))]
    public void Undo()
    {
        CommitTextEdit();
        var undoneDesc = UndoStack.NextUndoDescription;
        if (UndoStack.TryUndo())
        {
            StatusText = $"Undid: {undoneDesc}";
            RequestCanvasInvalidation();
        }
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    public void Redo()
    {
        CommitTextEdit();
        var redoneDesc = UndoStack.NextRedoDescription;
        if (UndoStack.TryRedo())
        {
            StatusText = $"Redid: {redoneDesc}";
            RequestCanvasInvalidation();
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedAnnotation))]
    public void DeleteSelected()
    {
        // While the text editor is open, nothing is deleted.
        if (IsTextEditorOpen) return;

        var selected = Document.SelectedAnnotation;
        if (selected != null)
        {
            var command = new RemoveAnnotationCommand(Document, selected);
            UndoStack.Execute(command);
            // Description may be null, in which case the status line is cleared.
            StatusText = command.Description ?? string.Empty;
            RequestCanvasInvalidation();
        }
    }

    /// <summary>
    /// Sets the color for new annotations and updates the editor overlay. During shape-text editing
    /// it changes only the pending text color. In the Select tool it recolors the selected
    /// annotation as an undoable step.
    /// </summary>
    [RelayCommand]
    public void SelectColorSwatch(ColorSwatchViewModel? swatch)
    {
        if (swatch == null) return;

        foreach (var s in ColorSwatches)
        {
            s.IsSelected = ReferenceEquals(s, swatch);
        }
        SelectedColor = swatch.SkColor;
        // This brush may be replaced right away by UpdateTextEditorOverlayMetrics, which picks the
        // shape's text color when editing a shape.
        TextEditorForeground = swatch.Brush;

        // For shape text, the color is kept pending and applied by CommitTextEdit through
        // EditShapeTextCommand. The early return leaves the shape's stroke style untouched.
        if (IsTextEditorOpen && _editingShapeAnnotation != null)
        {
            _editingShapeTextColor = swatch.SkColor;
            _editingShapeTextColorChanged = true;
            UpdateTextEditorOverlayMetrics();
            StatusText = $"Callout text color set to {swatch.Name}";
            RequestCanvasInvalidation();
            return;
        }

        if (IsTextEditorOpen)
        {
            UpdateTextEditorOverlayMetrics();
        }

        // With a drawing tool active, the color applies only to new annotations; the selection is
        // recolored only in the Select tool.
        if (!IsTextEditorOpen && SelectedToolType == ToolType.Select)
        {
            var selected = Document.SelectedAnnotation;
            if (selected != null)
            {
                var newStyle = selected.Style with { Color = SelectedColor };
                if (selected.Style != newStyle)
                {
                    UndoStack.Execute(new ChangeStyleCommand(Document, selected, selected.Style, newStyle));
                }
            }
        }

        StatusText = $"Color set to {swatch.Name}";
        RequestCanvasInvalidation();
    }

    /// <summary>
    /// Sets the stroke width for new annotations and, in the Select tool with no editor open,
    /// applies it to the selected annotation as one undoable change.
    /// </summary>
    [RelayCommand]
    public void SelectStrokeWidth(StrokeWidthViewModel? preset)
    {
        if (preset == null) return;

        foreach (var s in StrokeWidths)
        {
            s.IsSelected = ReferenceEquals(s, preset);
        }
        SelectedStrokeWidth = preset.Width;
        UpdateTextEditorOverlayMetrics();

        if (!IsTextEditorOpen && SelectedToolType == ToolType.Select)
        {
            var selected = Document.SelectedAnnotation;
            if (selected != null)
            {
                var newStyle = selected.Style with { StrokeWidth = SelectedStrokeWidth };
                if (selected.Style != newStyle)
                {
                    UndoStack.Execute(new ChangeStyleCommand(Document, selected, selected.Style, newStyle));
                }
            }
        }

        StatusText = $"Stroke width set to {preset.Label}";
        RequestCanvasInvalidation();
    }

    /// <summary>
    /// The in and out factors are reciprocal (1.25 × 0.8 = 1), so one step each way returns to the
    /// same zoom.
    /// </summary>
    [RelayCommand]
    public void ZoomIn() => ZoomStepped?.Invoke(1.25f);

    [RelayCommand]
    public void ZoomOut() => ZoomStepped?.Invoke(0.8f);

    [RelayCommand]
    public void Zoom100() => ResetZoom100Requested?.Invoke();

    [RelayCommand]
    public void FitToWindow() => FitToWindowRequested?.Invoke();

    [RelayCommand]
    public void ToggleHistoryTray()
    {
        IsHistoryTrayOpen = !IsHistoryTrayOpen;
    }

    /// <summary>
    /// Selecting the entry already loaded does nothing. If the entry cannot be loaded, the list is
    /// reloaded from the store.
    /// </summary>
    [RelayCommand]
    public void SelectHistoryItem(HistoryItemViewModel? item)
    {
        if (item == null || _historyStore == null) return;

        if (string.Equals(item.Id, _currentHistoryId, StringComparison.Ordinal))
        {
            return;
        }

        var doc = _historyStore.LoadDocument(item.Id);
        if (doc == null)
        {
            StatusText = "⚠ Could not load capture from history";
            RefreshHistoryItems();
            return;
        }

        LoadDocument(doc, item.Id);
        StatusText = $"Loaded capture ({doc.Width} × {doc.Height} px • {item.TimestampLabel})";
    }

    [RelayCommand]
    public void DeleteHistoryItem(HistoryItemViewModel? item)
    {
        if (item == null || _historyStore == null) return;

        // This must be checked before the delete, because the id is compared against the entry
        // being removed.
        var isCurrentlyLoaded = string.Equals(item.Id, _currentHistoryId, StringComparison.Ordinal);

        _historyStore.DeleteEntry(item.Id);
        RefreshHistoryItems();

        if (isCurrentlyLoaded)
        {
            // The id is cleared before loading the next capture, so PersistCurrentToHistory inside
            // LoadDocument does not write to the deleted entry. With no next capture the current
            // image stays shown but is no longer tied to any entry.
            _currentHistoryId = null;
            var nextItem = HistoryItems.FirstOrDefault();
            if (nextItem != null)
            {
                var nextDoc = _historyStore.LoadDocument(nextItem.Id);
                if (nextDoc != null)
                {
                    LoadDocument(nextDoc, nextItem.Id);
                    StatusText = "Deleted capture and switched to next recent capture";
                    return;
                }
            }
            StatusText = "Deleted capture from history";
        }
        else
        {
            StatusText = "Removed capture from history";
        }
    }

    /// <summary>
    /// The order matters. Pending edits are finished and saved to the old entry before the swap.
    /// The old document is unsubscribed before being disposed, and the undo stack is cleared
    /// because its commands refer to the old document.
    /// </summary>
    public void LoadDocument(CaptureDocument nextDocument, string? historyEntryId)
    {
        ArgumentNullException.ThrowIfNull(nextDocument);

        CommitTextEdit();
        CommitSizeSliderUndo();
        ActiveTool.Cancel();

        // This runs while Document and _currentHistoryId still refer to the outgoing capture.
        PersistCurrentToHistory();

        var oldDoc = Document;
        oldDoc.Changed -= OnDocumentChanged;

        Document = nextDocument;
        _currentHistoryId = historyEntryId;

        // Reset selection tracking so the new document's selection (or lack thereof) is synced cleanly
        _lastSyncedSelection = null;
        // A pending slider snapshot would refer to an annotation of the old document, so it is
        // dropped.
        _sliderUndoTarget = null;

        UndoStack.Clear();
        // The tools' context is bound to one document, so a new one is built for the swapped-in
        // document.
        ToolContext = CreateToolContext(Document);

        Document.Changed += OnDocumentChanged;
        // Disposed only after the handler is removed and the new document is installed.
        oldDoc.Dispose();

        RefreshHistoryItems();
        if (HistoryItems.Count > 0 && !IsHistoryTrayOpen)
        {
            IsHistoryTrayOpen = true;
        }

        OnPropertyChanged(nameof(DimensionsText));
        OnPropertyChanged(nameof(HasSelectedAnnotation));
        OnPropertyChanged(nameof(IsTextSizeMode));
        NotifySizeSliderChanged();
        OnPropertyChanged(nameof(IsBeautifyEnabled));
        OnPropertyChanged(nameof(BeautifyPadding));
        OnPropertyChanged(nameof(BeautifyCornerRadius));
        OnPropertyChanged(nameof(BeautifyShadowBlur));
        // The beautify tiles are re-marked from the loaded document's preset.
        foreach (var preset in BeautifyPresets)
        {
            preset.IsSelected = preset.Preset == Document.Beautify.Preset;
        }
        DeleteSelectedCommand.NotifyCanExecuteChanged();

        DocumentSwapped?.Invoke();
        FitToWindowRequested?.Invoke();
        RequestCanvasInvalidation();
    }

    /// <summary>
    /// Writes the current document to its history entry, then refreshes the matching tray item from
    /// the entry the store returns. It does nothing without a store or entry id, or after disposal.
    /// Any exception is swallowed, so a failed save never interrupts editing.
    /// </summary>
    public void PersistCurrentToHistory()
    {
        if (_historyStore == null || string.IsNullOrWhiteSpace(_currentHistoryId) || _disposed) return;
        try
        {
            var updatedEntry = _historyStore.UpdateCapture(_currentHistoryId, Document);
            if (updatedEntry != null)
            {
                var vm = HistoryItems.FirstOrDefault(i => string.Equals(i.Id, updatedEntry.Id, StringComparison.Ordinal));
                vm?.RefreshFromEntry(updatedEntry);
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Opens the inline editor for new text at imagePoint or for an existing TextAnnotation,
    /// anchored at that annotation's position. Any editor already open is committed first.
    /// </summary>
    public void BeginTextEdit(SKPoint imagePoint, TextAnnotation? existingAnnotation = null)
    {
        if (IsTextEditorOpen) CommitTextEdit();

        _editingImagePoint = existingAnnotation?.Position ?? imagePoint;
        _editingExistingAnnotation = existingAnnotation;
        _editingShapeAnnotation = null;
        _editingShapeTextColor = null;
        _editingShapeTextColorChanged = false;

        if (existingAnnotation != null)
        {
            // The annotation's IsEditing flag is set for the duration of the edit and cleared on
            // commit or cancel.
            existingAnnotation.IsEditing = true;
            EditingText = existingAnnotation.Text;
            // Loads the annotation's color, width and font size into the toolbar, so
            // CommitTextEdit's style comparison starts from the annotation's own values.
            SyncStyleControlsFromAnnotation(existingAnnotation);
        }
        else
        {
            EditingText = string.Empty;
        }

        // Metrics are computed before opening, so the overlay appears at the right place and size.
        UpdateTextEditorOverlayMetrics();
        SetIsTextEditorOpen(true);

        StatusText = "Editing text — press Ctrl+Enter (or click canvas) to commit, Esc to cancel";
        RequestCanvasInvalidation();
        FocusTextEditorRequested?.Invoke();
    }

    /// <summary>
    /// Opens the editor over a shape's text area. Shapes without text support are ignored. The
    /// anchor is the top-left of SpeechBubbleBodyRect, and the color controls show the shape's
    /// effective text color.
    /// </summary>
    public void BeginShapeTextEdit(ShapeAnnotation shapeAnnotation)
    {
        ArgumentNullException.ThrowIfNull(shapeAnnotation);
        if (!shapeAnnotation.SupportsText) return;

        if (IsTextEditorOpen) CommitTextEdit();

        _editingExistingAnnotation = null;
        _editingShapeAnnotation = shapeAnnotation;
        _editingShapeTextColor = shapeAnnotation.TextColor;
        _editingShapeTextColorChanged = false;
        _editingImagePoint = new SKPoint(shapeAnnotation.SpeechBubbleBodyRect.Left, shapeAnnotation.SpeechBubbleBodyRect.Top);

        shapeAnnotation.IsEditing = true;
        EditingText = shapeAnnotation.Text;

        // The guard keeps the changed font size from reaching SizeSliderValue's setter as a style
        // edit.
        _isSyncingFromSelection = true;
        try
        {
            SelectedFontSize = shapeAnnotation.FontSize;
            SKColor textColor = shapeAnnotation.EffectiveTextColor;
            SelectedColor = textColor;
            // A swatch is highlighted only on an exact color match; custom text colors leave none
            // selected.
            foreach (var swatch in ColorSwatches)
            {
                swatch.IsSelected = swatch.SkColor == textColor;
            }
        }
        finally
        {
            _isSyncingFromSelection = false;
        }

        UpdateTextEditorOverlayMetrics();
        SetIsTextEditorOpen(true);

        StatusText = "Type inside Speech Bubble — Color & Size edit text (Ctrl+Enter to commit, Esc to cancel)";
        RequestCanvasInvalidation();
        FocusTextEditorRequested?.Invoke();
    }

    /// <summary>
    /// Closes the editor and records the result. Trailing CR/LF are trimmed, e.g. "Hi\r\n" → "Hi".
    /// Whitespace-only text removes an existing TextAnnotation and adds nothing when the text is
    /// new. It returns immediately when no editor is open.
    /// </summary>
    public void CommitTextEdit()
    {
        if (!IsTextEditorOpen) return;

        string cleaned = EditingText.TrimEnd('\r', '\n');

        if (_editingShapeAnnotation != null)
        {
            var target = _editingShapeAnnotation;
            // The local names hold the values to apply. The command gets the target's current
            // text, size and color first, then these new values.
            float startFontSize = SelectedFontSize;
            // Without a user pick, the target's own TextColor is used, so the color shows as
            // unchanged.
            SKColor? startTextColor = _editingShapeTextColorChanged ? _editingShapeTextColor : target.TextColor;

            // Editing state is cleared before the editor closes, so later calls cannot take the
            // shape path again.
            _editingShapeAnnotation = null;
            _editingShapeTextColor = null;
            _editingShapeTextColorChanged = false;

            target.IsEditing = false;
            SetIsTextEditorOpen(false);

            bool hasTextChanged = !string.Equals(target.Text, cleaned, StringComparison.Ordinal);
            // Font differences of 0.1 pt or less are ignored, e.g. 24 → 24.05.
            bool hasFontChanged = Math.Abs(target.FontSize - startFontSize) > 0.1f;
            bool hasColorChanged = target.TextColor != startTextColor;

            if (hasTextChanged || hasFontChanged || hasColorChanged)
            {
                UndoStack.Execute(new EditShapeTextCommand(
                    Document,
                    target,
                    target.Text,
                    cleaned,
                    target.FontSize,
                    startFontSize,
                    target.TextColor,
                    startTextColor));

                StatusText = string.IsNullOrWhiteSpace(cleaned) ? "Cleared Speech Bubble text" : "Updated Speech Bubble text";
            }

            // The toolbar goes back to the shape's stroke style, replacing the text color and size
            // shown while editing.
            SyncStyleControlsFromAnnotation(target);
            RequestCanvasInvalidation();
            return;
        }

        SetIsTextEditorOpen(false);

        var existing = _editingExistingAnnotation;
        _editingExistingAnnotation = null;

        if (existing != null)
        {
            existing.IsEditing = false;
            if (string.IsNullOrWhiteSpace(cleaned))
            {
                UndoStack.Execute(new RemoveAnnotationCommand(Document, existing));
                StatusText = "Removed empty text annotation";
            }
            else
            {
                // The toolbar's current style and font size are applied on commit, so changes made
                // while editing take effect.
                var currentStyle = GetCurrentStrokeStyle();
                float activeFontSize = SelectedFontSize;
                if (!string.Equals(existing.Text, cleaned, StringComparison.Ordinal) || existing.Style != currentStyle || Math.Abs(existing.FontSize - activeFontSize) > 0.1f)
                {
                    UndoStack.Execute(new EditTextCommand(Document, existing, existing.Text, cleaned, existing.Style, currentStyle, existing.FontSize, activeFontSize));
                    StatusText = "Updated text annotation";
                }
            }
        }
        else if (!string.IsNullOrWhiteSpace(cleaned))
        {
            // New text gets a TextAnnotation only when it is non-blank, placed at the stored
            // anchor with the current style.
            var currentStyle = GetCurrentStrokeStyle();
            var textAnn = new TextAnnotation(_editingImagePoint, cleaned, currentStyle, SelectedFontSize, TextAnnotation.DefaultFontFamily);
            UndoStack.Execute(new AddAnnotationCommand(Document, textAnn));
            // After placing text, the editor switches to the Select tool so the new annotation can
            // be moved or resized at once.
            ActivateSelectAfterPlacement($"Added Text ({Document.Annotations.Count} total) — drag corners to resize or move");
        }

        RequestCanvasInvalidation();
    }

    /// <summary>
    /// Closes the editor without recording anything: new text is dropped, and an annotation's text
    /// is left as it was. For shapes the toolbar is restored to the shape's style.
    /// </summary>
    public void CancelTextEdit()
    {
        if (!IsTextEditorOpen) return;

        var editingShape = _editingShapeAnnotation;
        if (editingShape != null)
        {
            editingShape.IsEditing = false;
            _editingShapeAnnotation = null;
            _editingShapeTextColor = null;
            _editingShapeTextColorChanged = false;
        }

        if (_editingExistingAnnotation != null)
        {
            _editingExistingAnnotation.IsEditing = false;
            _editingExistingAnnotation = null;
        }

        SetIsTextEditorOpen(false);
        if (editingShape != null) SyncStyleControlsFromAnnotation(editingShape);

        StatusText = "Cancelled text edit";
        RequestCanvasInvalidation();
    }

    /// <summary>
    /// A text annotation under the point opens text editing, and so does a text-capable shape.
    /// Otherwise annotations are scanned from last to first for a text-capable shape whose body
    /// contains the point. The first match opens, so overlapping bubbles favor the later one.
    /// </summary>
    public void HandleCanvasDoubleClick(SKPoint imagePoint)
    {
        // The 6-unit tolerance is in image coordinates, since imagePoint is an image-space point.
        var hit = Document.HitTest(imagePoint, tolerance: 6f);

        if (hit is TextAnnotation text)
        {
            Document.SelectedAnnotation = text;
            BeginTextEdit(text.Position, text);
        }
        else if (hit is ShapeAnnotation shape && shape.SupportsText)
        {
            Document.SelectedAnnotation = shape;
            BeginShapeTextEdit(shape);
        }
        else
        {
            for (int i = Document.Annotations.Count - 1; i >= 0; i--)
            {
                if (Document.Annotations[i] is ShapeAnnotation sa && sa.SupportsText)
                {
                    if (sa.SpeechBubbleBodyRect.Contains(imagePoint.X, imagePoint.Y))
                    {
                        Document.SelectedAnnotation = sa;
                        BeginShapeTextEdit(sa);
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The zoom label is rounded to a whole percent, e.g. 1.5 → "150%"; the overlay is repositioned
    /// because its location is in view coordinates.
    /// </summary>
    public void NotifyViewportChanged()
    {
        ZoomText = $"{Math.Round(Viewport.Zoom * 100)}%";
        UpdateTextEditorOverlayMetrics();
        RequestCanvasInvalidation();
    }

    public void RequestCanvasInvalidation() => CanvasInvalidated?.Invoke();

    /// <summary>
    /// Pending text and slider edits are committed and the document is saved before _disposed is
    /// set, since PersistCurrentToHistory returns early once it is true. Unsubscribing before
    /// disposal keeps no handler pointing at the disposed document.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        CommitTextEdit();
        CommitSizeSliderUndo();
        PersistCurrentToHistory();
        _disposed = true;
        Document.Changed -= OnDocumentChanged;
        UndoStack.StateChanged -= OnUndoStackStateChanged;
        Document.Dispose();

        foreach (var item in HistoryItems)
        {
            item.Dispose();
        }
        HistoryItems.Clear();
    }

    /// <summary>
    /// Tools call back through these delegates, so style lookups, new annotations and finished
    /// drags all return to this instance for undo recording.
    /// </summary>
    private ToolContext CreateToolContext(CaptureDocument document)
    {
        return new ToolContext(
            document: document,
            styleProvider: GetCurrentStrokeStyle,
            commitNewAnnotation: CommitNewAnnotation,
            invalidateCanvas: RequestCanvasInvalidation,
            commitMoveAnnotation: CommitMoveAnnotation,
            beginTextEdit: BeginTextEdit,
            commitResizeAnnotation: CommitResizeAnnotation,
            commitReshapeEndpoint: CommitReshapeEndpoint,
            commitResizeText: CommitResizeText);
    }

    /// <summary>
    /// Old items are disposed before clearing, and each new item is flagged if its id is the one
    /// currently loaded.
    /// </summary>
    private void RefreshHistoryItems()
    {
        foreach (var existing in HistoryItems)
        {
            existing.Dispose();
        }
        HistoryItems.Clear();

        if (_historyStore != null)
        {
            foreach (var entry in _historyStore.GetEntries())
            {
                bool isCurrent = string.Equals(entry.Id, _currentHistoryId, StringComparison.Ordinal);
                HistoryItems.Add(new HistoryItemViewModel(entry, isCurrent));
            }
        }

        OnPropertyChanged(nameof(HasHistoryItems));
        OnPropertyChanged(nameof(HistoryToggleLabel));
    }

    /// <summary>
    /// Builds a fresh style snapshot from the toolbar; both tools and text commits read it.
    /// </summary>
    private StrokeStyle GetCurrentStrokeStyle()
    {
        return new StrokeStyle(SelectedColor, SelectedStrokeWidth, SelectedFontSize, IsShapeFilled, SelectedDashStyle);
    }

    /// <summary>
    /// Shape, arrow and freehand annotations supply their own names; other types use the class name
    /// without "Annotation", e.g. RectangleAnnotation → "Rectangle".
    /// </summary>
    private static string GetAnnotationDisplayName(Annotation annotation)
    {
        return annotation switch
        {
            ShapeAnnotation sa => sa.DisplayName,
            ArrowAnnotation aa => aa.DisplayName,
            FreehandAnnotation fa => fa.DisplayName,
            _ => annotation.GetType().Name.Replace("Annotation", string.Empty, StringComparison.Ordinal)
        };
    }

    /// <summary>
    /// Records a tool-created annotation via Execute. Step and freehand annotations keep their tool
    /// active for repeated use. Text-capable shapes switch to Select and open their text editor at
    /// once. Everything else switches to Select.
    /// </summary>
    private void CommitNewAnnotation(Annotation annotation)
    {
        UndoStack.Execute(new AddAnnotationCommand(Document, annotation));
        string typeName = GetAnnotationDisplayName(annotation);

        bool isStepOrFreehand = annotation is StepAnnotation || annotation is FreehandAnnotation;
        if (isStepOrFreehand)
        {
            // The next number is computed after the add, so it already counts the stamp just
            // placed.
            StatusText = annotation is StepAnnotation step
                ? $"Stamped #{step.Number} — click to stamp #{StepTool.GetNextStepNumber(Document)}"
                : $"Added {typeName} ({Document.Annotations.Count} total)";
        }
        else if (annotation is ShapeAnnotation sa && sa.SupportsText)
        {
            // Select is activated before the editor opens, and the editor then replaces this
            // status with its own prompt.
            ActivateSelectAfterPlacement($"Added {typeName} — type text inside or press Esc");
            BeginShapeTextEdit(sa);
        }
        else
        {
            ActivateSelectAfterPlacement($"Added {typeName} — Select active to move or resize");
        }
    }

    /// <summary>
    /// Sets the tool fields directly instead of going through SwitchTool, so no text edit is
    /// committed here.
    /// </summary>
    private void ActivateSelectAfterPlacement(string statusMessage)
    {
        ActiveTool.Cancel();
        ActiveTool = _selectTool;
        SelectedToolType = ToolType.Select;
        StatusText = statusMessage;
        RequestCanvasInvalidation();
    }

    /// <summary>
    /// Uses PushExecuted because the tool has already moved the annotation during the drag; pushing
    /// records it without applying the move twice.
    /// </summary>
    private void CommitMoveAnnotation(Annotation annotation, SKPoint totalDelta)
    {
        UndoStack.PushExecuted(new MoveAnnotationCommand(Document, annotation, totalDelta));
        StatusText = $"Moved {GetAnnotationDisplayName(annotation)}";
    }

    private void CommitResizeAnnotation(Annotation annotation, SKRect oldRect, SKRect newRect)
    {
        UndoStack.PushExecuted(new ResizeRectAnnotationCommand(Document, annotation, oldRect, newRect));
        StatusText = $"Resized {GetAnnotationDisplayName(annotation)} ({Math.Round(newRect.Width)} × {Math.Round(newRect.Height)} px)";
    }

    private void CommitReshapeEndpoint(
        Annotation annotation,
        SKPoint oldStart,
        SKPoint oldEnd,
        SKPoint newStart,
        SKPoint newEnd,
        SKPoint? oldControl,
        SKPoint? newControl)
    {
        UndoStack.PushExecuted(new ReshapeEndpointAnnotationCommand(Document, annotation, oldStart, oldEnd, newStart, newEnd, oldControl, newControl));
        // The label is the runtime type name without "Annotation". A changed control point reads
        // as "Curved", otherwise "Reshaped".
        string label = annotation.GetType().Name.Replace("Annotation", string.Empty, StringComparison.Ordinal);
        if (newControl != oldControl)
            StatusText = $"Curved {label}";
        else
            StatusText = $"Reshaped {label}";
    }

    private void CommitResizeText(TextAnnotation annotation, SKPoint oldPosition, float oldFontSize, SKPoint newPosition, float newFontSize)
    {
        // The tool has already applied the new position and size; this only records them for undo.
        UndoStack.PushExecuted(new ResizeTextAnnotationCommand(Document, annotation, oldPosition, oldFontSize, newPosition, newFontSize));
        StatusText = $"Resized Text ({Math.Round(newFontSize)} pt)";
    }

    /// <summary>
    /// Raises the slider notifications inside the guard, so the range change that comes with the
    /// mode switch does not restyle the selection.
    /// </summary>
    private void SetIsTextEditorOpen(bool value)
    {
        _isSyncingFromSelection = true;
        try
        {
            IsTextEditorOpen = value;
            OnPropertyChanged(nameof(SizeSliderValue));
            OnPropertyChanged(nameof(SizeDisplayText));
        }
        finally
        {
            _isSyncingFromSelection = false;
        }
    }

    /// <summary>
    /// Any open text edit is committed and the old tool cancelled before the switch. The mode
    /// change is guarded like SetIsTextEditorOpen, since it can flip text-size mode.
    /// </summary>
    private void SwitchTool(ToolType toolType, ITool tool, string statusMessage)
    {
        CommitTextEdit();
        ActiveTool.Cancel();
        ActiveTool = tool;

        _isSyncingFromSelection = true;
        try
        {
            SelectedToolType = toolType;
            OnPropertyChanged(nameof(SizeSliderValue));
            OnPropertyChanged(nameof(SizeDisplayText));
        }
        finally
        {
            _isSyncingFromSelection = false;
        }

        StatusText = statusMessage;
        RequestCanvasInvalidation();
    }

    /// <summary>
    /// Places the editor overlay in view coordinates. For shape text it covers the bubble body, at
    /// least 90 × 34. For free text it sits at the anchor and sizes to content.
    /// </summary>
    private void UpdateTextEditorOverlayMetrics()
    {
        SKColor activeColor;

        if (_editingShapeAnnotation != null)
        {
            var targetShape = _editingShapeAnnotation;
            SKRect body = targetShape.SpeechBubbleBodyRect;
            var topLeftView = Viewport.ImageToView(new SKPoint(body.Left, body.Top));
            var bottomRightView = Viewport.ImageToView(new SKPoint(body.Right, body.Bottom));

            TextEditorLeft = topLeftView.X;
            TextEditorTop = topLeftView.Y;
            TextEditorWidth = Math.Max(90.0, bottomRightView.X - topLeftView.X);
            TextEditorHeight = Math.Max(34.0, bottomRightView.Y - topLeftView.Y);

            activeColor = (_editingShapeTextColorChanged && _editingShapeTextColor.HasValue)
                ? _editingShapeTextColor.Value
                : targetShape.EffectiveTextColor;
        }
        else
        {
            var viewPoint = Viewport.ImageToView(_editingImagePoint);
            TextEditorLeft = viewPoint.X;
            TextEditorTop = viewPoint.Y;
            TextEditorWidth = double.NaN;
            TextEditorHeight = double.NaN;
            activeColor = SelectedColor;
        }

        // Overlay font follows zoom, limited to 10–120: 24 pt at 0.25× gives 6 → 10, at 2× it
        // gives 48.
        TextEditorFontSize = Math.Clamp(SelectedFontSize * Viewport.Zoom, 10.0, 120.0);

        TextEditorForeground = new SolidColorBrush(Color.FromArgb(activeColor.Alpha, activeColor.Red, activeColor.Green, activeColor.Blue));

        // Weighted luminance selects a contrasting backdrop. Dark slate (15, 23, 42) gives about
        // 0.09 and a light backdrop. Red (239, 68, 68) gives about 0.47 and a dark one.
        float lum = (0.299f * activeColor.Red + 0.587f * activeColor.Green + 0.114f * activeColor.Blue) / 255f;
        TextEditorBackground = lum < 0.35f
            ? new SolidColorBrush(Color.FromArgb(224, 248, 250, 252))
            : new SolidColorBrush(Color.FromArgb(204, 15, 23, 42));
    }

    /// <summary>
    /// Loads an annotation's style into the toolbar under the guard. Font size comes only from text
    /// annotations, fill only from fillable ones, and dash only from dashable ones. Swatches match
    /// exactly, while width presets allow 0.1, so a 6 px stroke selects none.
    /// </summary>
    private void SyncStyleControlsFromAnnotation(Annotation annotation)
    {
        _isSyncingFromSelection = true;
        try
        {
            var style = annotation.Style;
            SelectedColor = style.Color;
            SelectedStrokeWidth = style.StrokeWidth;
            if (annotation is TextAnnotation textAnn)
            {
                SelectedFontSize = textAnn.FontSize;
            }

            if (AnnotationSupportsFill(annotation))
            {
                IsShapeFilled = style.IsFilled;
                UpdateShapeTileFillPreviews();
            }

            if (AnnotationSupportsDash(annotation))
            {
                SelectedDashStyle = style.DashStyle;
            }

            foreach (var swatch in ColorSwatches)
            {
                swatch.IsSelected = swatch.SkColor == style.Color;
            }
            foreach (var preset in StrokeWidths)
            {
                preset.IsSelected = Math.Abs(preset.Width - style.StrokeWidth) < 0.1f;
            }
        }
        finally
        {
            _isSyncingFromSelection = false;
        }
    }

    /// <summary>
    /// Toolbar sync runs only when the selection changes, not on every edit, and is skipped while
    /// the editor is open, so text-editing choices are not overwritten.
    /// </summary>
    private void OnDocumentChanged(object? sender, EventArgs e)
    {
        var currentSelection = Document.SelectedAnnotation;
        if (currentSelection != _lastSyncedSelection)
        {
            _lastSyncedSelection = currentSelection;

            if (currentSelection != null && !IsTextEditorOpen)
            {
                SyncStyleControlsFromAnnotation(currentSelection);
            }

            OnPropertyChanged(nameof(IsTextSizeMode));
            NotifySizeSliderChanged();
        }

        OnPropertyChanged(nameof(DimensionsText));
        OnPropertyChanged(nameof(HasSelectedAnnotation));
        DeleteSelectedCommand.NotifyCanExecuteChanged();
        RequestCanvasInvalidation();
    }

    private void NotifySizeSliderChanged()
    {
        // A new range coerces the slider; its write-back must not restyle the selection.
        _isSyncingFromSelection = true;
        try
        {
            OnPropertyChanged(nameof(SizeSliderMinimum));
            OnPropertyChanged(nameof(SizeSliderMaximum));
            OnPropertyChanged(nameof(SizeSliderValue));
            OnPropertyChanged(nameof(SizeDisplayText));
        }
        finally
        {
            _isSyncingFromSelection = false;
        }
    }

    /// <summary>
    /// Every undo-stack change, whether a new command, an undo or a redo, saves the document back
    /// to its history entry.
    /// </summary>
    private void OnUndoStackStateChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();

        PersistCurrentToHistory();
    }

    // Normalized 16x16 viewbox geometry definitions for tool icons
    private static readonly Geometry ArrowIconGeometry = StreamGeometry.Parse("M 3,13 L 13,3 M 7,3 L 13,3 L 13,9");
    private static readonly Geometry DoubleArrowIconGeometry = StreamGeometry.Parse("M 3,13 L 13,3 M 7,3 L 13,3 L 13,9 M 3,7 L 3,13 L 9,13");
    private static readonly Geometry ElbowArrowIconGeometry = StreamGeometry.Parse("M 3.5,2.5 L 3.5,10.5 L 13,10.5 M 9.5,7 L 13,10.5 L 9.5,14");
    private static readonly Geometry LineIconGeometry = StreamGeometry.Parse("M 3,13 Q 7,4 13,3");
    private static readonly Geometry PenIconGeometry = StreamGeometry.Parse("M 11.5,2.5 L 13.5,4.5 L 5.5,12.5 L 2.5,13.5 L 3.5,10.5 Z");
    private static readonly Geometry MarkerIconGeometry = StreamGeometry.Parse("M 10,2 L 14,6 L 7.5,12.5 L 3.5,8.5 Z M 2,13.5 L 6.5,13.5");

    private static readonly Geometry RectIconGeometry = StreamGeometry.Parse("M 2.5,3.5 L 13.5,3.5 L 13.5,12.5 L 2.5,12.5 Z");
    private static readonly Geometry RoundedRectIconGeometry = StreamGeometry.Parse("M 5,3.5 L 11,3.5 Q 13.5,3.5 13.5,6 L 13.5,10 Q 13.5,12.5 11,12.5 L 5,12.5 Q 2.5,12.5 2.5,10 L 2.5,6 Q 2.5,3.5 5,3.5 Z");
    private static readonly Geometry EllipseIconGeometry = StreamGeometry.Parse("M 8,3 A 5.5,5 0 1 1 7.99,3 Z");
    private static readonly Geometry TriangleIconGeometry = StreamGeometry.Parse("M 8,2.5 L 14,13 L 2,13 Z");
    private static readonly Geometry DiamondIconGeometry = StreamGeometry.Parse("M 8,2 L 14,8 L 8,14 L 2,8 Z");
    private static readonly Geometry PentagonIconGeometry = StreamGeometry.Parse("M 8,2 L 13.7,6.1 L 11.5,13 L 4.5,13 L 2.3,6.1 Z");
    private static readonly Geometry HexagonIconGeometry = StreamGeometry.Parse("M 5,2.8 L 11,2.8 L 14,8 L 11,13.2 L 5,13.2 L 2,8 Z");
    private static readonly Geometry StarIconGeometry = StreamGeometry.Parse("M 8,2.1 L 9.5,6.3 L 13.9,6.4 L 10.4,9.1 L 11.6,13.3 L 8,10.8 L 4.4,13.3 L 5.6,9.1 L 2.1,6.4 L 6.5,6.3 Z");

    private static readonly Geometry SpeechBubbleIconGeometry = StreamGeometry.Parse("M 4.5,2.5 L 11.5,2.5 Q 14,2.5 14,5 L 14,8.5 Q 14,11 11.5,11 L 7,11 L 3.8,14 L 4.3,11 Q 2,11 2,8.5 L 2,5 Q 2,2.5 4.5,2.5 Z");
    private static readonly Geometry CheckmarkIconGeometry = StreamGeometry.Parse("M 2.5,8.5 L 6.2,12.2 L 13.5,3.8");
    private static readonly Geometry CrossIconGeometry = StreamGeometry.Parse("M 3.5,3.5 L 12.5,12.5 M 12.5,3.5 L 3.5,12.5");
    private static readonly Geometry CurlyBraceIconGeometry = StreamGeometry.Parse("M 5,2 Q 8.5,2 8.5,4.8 L 8.5,6.2 Q 8.5,8 11.5,8 Q 8.5,8 8.5,9.8 L 8.5,11.2 Q 8.5,14 5,14");
}
