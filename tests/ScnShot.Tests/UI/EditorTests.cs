/*
 * Headless UI tests of the editor window: each test builds a white document, shows it in an
 * EditorWindow sized 1000×700 and drives it with mouse, wheel and key input given in image
 * coordinates. The nested Editor helper converts those coordinates through the view model's
 * viewport and the canvas position into window points, pumps the dispatcher after each input, and
 * renders frames to Skia bitmaps for pixel checks. Assertions read the document's annotations,
 * size and selection from the view model, or sample the rendered frame. The tests that go through
 * App's private fields (settings and opening the editor) reset AppHarness and restore those fields
 * in finally blocks, so later tests are unaffected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ScnShot.App.Controls;
using ScnShot.App.ViewModels;
using ScnShot.App.Views;
using ScnShot.Core.Export;
using ScnShot.Core.History;
using ScnShot.Core.Model;
using ScnShot.Core.Rendering;
using ScnShot.Core.Settings;
using SkiaSharp;
using Xunit;

namespace ScnShot.Tests.UI;

/// <summary>Drives the real editor window with headless mouse and keyboard input.</summary>
public sealed class EditorTests
{
    /// <summary>
    /// A plain white BGRA image, so any coloured pixel in a frame can only come from annotations or
    /// the beautify backdrop.
    /// </summary>
    private static CaptureDocument WhiteDocument(int width = 400, int height = 300)
    {
        var bitmap = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        bitmap.Erase(SKColors.White);
        return new CaptureDocument(bitmap);
    }

    /// <summary>An editor window shown at 1000×700 plus input helpers in image coordinates.</summary>
    private sealed class Editor : IDisposable
    {
        /// <summary>
        /// A fixed 1000×700 window keeps the canvas layout the same in every test; running queued
        /// jobs after Show lets layout and the first render finish before the view model and canvas
        /// are read.
        /// </summary>
        public Editor(CaptureDocument document, CaptureHistoryStore? store = null, string? id = null)
        {
            Window = new EditorWindow(document, historyStore: store, historyEntryId: id);
            Window.Width = 1000;
            Window.Height = 700;
            Window.Show();
            Dispatcher.UIThread.RunJobs();
            Vm = (EditorViewModel)Window.DataContext!;
            Canvas = Window.FindControl<SkiaCanvasControl>("EditorCanvas")!;
        }

        public EditorWindow Window { get; }
        public EditorViewModel Vm { get; }
        public SkiaCanvasControl Canvas { get; }

        /// <summary>
        /// Maps an image point through the viewport's zoom and pan into canvas coordinates, then
        /// into window coordinates, which is where headless mouse input is delivered.
        /// </summary>
        public Point At(float x, float y)
        {
            var view = Vm.Viewport.ImageToView(new SKPoint(x, y));
            return Canvas.TranslatePoint(new Point(view.X, view.Y), Window)!.Value;
        }

        /// <summary>
        /// A move at the midpoint between press and release makes the tools see a real drag rather
        /// than a jump.
        /// </summary>
        public void Drag(float x1, float y1, float x2, float y2)
        {
            Window.MouseDown(At(x1, y1), MouseButton.Left);
            Window.MouseMove(At((x1 + x2) / 2, (y1 + y2) / 2));
            Window.MouseMove(At(x2, y2));
            Window.MouseUp(At(x2, y2), MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }

        /// <summary>
        /// A zero-length drag, which tools treat as a click.
        /// </summary>
        public void Click(float x, float y) => Drag(x, y, x, y);

        /// <summary>
        /// Sends both press and release, then runs queued jobs so the view model has acted before
        /// the test reads it.
        /// </summary>
        public void Key(Key key, RawInputModifiers modifiers = RawInputModifiers.None)
        {
            Window.KeyPress(key, modifiers, PhysicalKey.None, null);
            Window.KeyRelease(key, modifiers, PhysicalKey.None, null);
            Dispatcher.UIThread.RunJobs();
        }

        /// <summary>Clicks the centre of a control with the mouse.</summary>
        public void ClickControl(Control control)
        {
            var centre = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), Window)!.Value;
            Window.MouseDown(centre, MouseButton.Left);
            Window.MouseUp(centre, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }

        public Button ButtonWith(string content) =>
            Window.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, content));

        /// <summary>Renders a frame and returns it as a Skia bitmap in window pixels.</summary>
        public SKBitmap Frame()
        {
            Dispatcher.UIThread.RunJobs();
            using var frame = Window.CaptureRenderedFrame()!;
            using var stream = new MemoryStream();
            frame.Save(stream, PngBitmapEncoderOptions.Default);
            return SKBitmap.Decode(stream.ToArray());
        }

        public void Dispose() => Window.Close();
    }

    private static SKColor PixelAt(SKBitmap frame, Point p) => frame.GetPixel((int)p.X, (int)p.Y);

    /// <summary>
    /// Loose thresholds accept anti-aliased red edges; the default red used by the tools is
    /// (239,68,68).
    /// </summary>
    private static bool IsRed(SKColor c) => c.Red > 190 && c.Green < 130 && c.Blue < 130;

    [AvaloniaFact]
    public void Dragging_draws_an_arrow_and_a_shape_picked_in_the_shapes_flyout()
    {
        using var editor = new Editor(WhiteDocument());

        // With no tool chosen, a drag draws an arrow, which the assertions below check.
        editor.Drag(100, 100, 300, 200);

        var arrow = Assert.IsType<ArrowAnnotation>(Assert.Single(editor.Vm.Document.Annotations));
        Assert.Equal(100, arrow.Start.X, 1.0);
        Assert.Equal(100, arrow.Start.Y, 1.0);
        Assert.Equal(300, arrow.End.X, 1.0);
        Assert.Equal(200, arrow.End.Y, 1.0);
        using (var frame = editor.Frame())
        {
            // Just before the midpoint, which carries the selected arrow's curve handle.
            var near = editor.At(170, 135);
            Assert.Contains(
                from dx in Enumerable.Range(-3, 7) from dy in Enumerable.Range(-3, 7)
                select frame.GetPixel((int)near.X + dx, (int)near.Y + dy),
                IsRed);
        }

        var split = editor.Window.FindControl<SplitButton>("ShapesSplitButton")!;
        // PART_SecondaryButton is the drop-down half of the split button; clicking it opens the
        // shapes flyout.
        var dropDown = split.GetVisualDescendants().OfType<Button>().First(b => b.Name == "PART_SecondaryButton");
        editor.ClickControl(dropDown);
        Assert.True(split.Flyout!.IsOpen);
        var list = editor.Window.FindControl<ItemsControl>("ShapeOptionsList")!;
        var triangleTile = list.GetVisualDescendants().OfType<Button>()
            .First(b => b.DataContext is ShapeOptionViewModel { ToolType: ScnShot.Core.Tools.ToolType.Triangle });
        editor.ClickControl(triangleTile);
        // Picking a shape tile must close the flyout as well as select the triangle tool.
        Assert.False(split.Flyout.IsOpen);

        editor.Drag(40, 40, 120, 110);

        var shape = Assert.IsType<ShapeAnnotation>(editor.Vm.Document.Annotations[^1]);
        Assert.Equal(ShapeKind.Triangle, shape.Kind);
        // Rounding the float rect allows for sub-pixel error from the viewport mapping.
        Assert.Equal(new SKRectI(40, 40, 120, 110), SKRectI.Round(shape.Rect));
    }

    [AvaloniaFact]
    public void Ctrl_Z_and_Ctrl_Y_undo_and_redo_a_drawing_and_Delete_removes_the_clicked_annotation()
    {
        using var editor = new Editor(WhiteDocument());
        editor.Drag(100, 100, 300, 200);
        var annotations = editor.Vm.Document.Annotations;

        editor.Key(Key.Z, RawInputModifiers.Control);
        Assert.Empty(annotations);
        editor.Key(Key.Y, RawInputModifiers.Control);
        Assert.IsType<ArrowAnnotation>(Assert.Single(annotations));

        // V switches to the select tool; clicking (150,125), on the arrow from (100,100) to
        // (300,200), selects it.
        editor.Key(Key.V);
        editor.Click(150, 125);
        Assert.Same(annotations[0], editor.Vm.Document.SelectedAnnotation);

        // Picking Highlight or Marker turns the red swatch yellow for the new tool, not the selected arrow.
        var lastEdit = editor.Vm.UndoStack.NextUndoDescription;
        // H picks the highlight tool while the arrow is still selected.
        editor.Key(Key.H);
        Assert.Equal(new SKColor(239, 68, 68), annotations[0].Style.Color);
        editor.Key(Key.V);
        editor.Click(150, 125);
        editor.Vm.SelectDrawTool(ScnShot.Core.Tools.ToolType.Marker);
        Assert.Equal(new SKColor(239, 68, 68), annotations[0].Style.Color);
        // An unchanged undo description shows that switching tools recorded no edit.
        Assert.Equal(lastEdit, editor.Vm.UndoStack.NextUndoDescription);

        editor.Key(Key.V);
        editor.Click(150, 125);
        editor.Key(Key.Delete);
        Assert.Empty(annotations);
    }

    [AvaloniaFact]
    public void Crop_tool_crops_to_the_dragged_region_on_Enter_and_dragging_an_edge_outward_enlarges_the_canvas()
    {
        using var editor = new Editor(WhiteDocument());
        editor.ClickControl(editor.ButtonWith("✂ Crop"));
        Assert.True(editor.Vm.IsCropToolSelected);

        // The drag from (50,40) to (250,190) marks a 200×150 area, which Enter applies.
        editor.Drag(50, 40, 250, 190);
        editor.Key(Key.Enter);
        Assert.Equal((200, 150), (editor.Vm.Document.Width, editor.Vm.Document.Height));
        editor.Key(Key.Z, RawInputModifiers.Control);
        Assert.Equal((400, 300), (editor.Vm.Document.Width, editor.Vm.Document.Height));

        // The first drag spans past every edge, so the crop box covers the whole 400×300 image;
        // the second takes its right edge at x 400 out to 460, and Enter widens the canvas to 460.
        editor.Drag(-10, -10, 410, 310);
        editor.Drag(400, 150, 460, 150);
        editor.Key(Key.Enter);
        Assert.Equal((460, 300), (editor.Vm.Document.Width, editor.Vm.Document.Height));
    }

    [AvaloniaFact]
    public void Beautify_draws_the_backdrop_around_the_image_and_pads_the_flattened_export()
    {
        using var editor = new Editor(WhiteDocument());
        // An image point 30 px left of the image lies on the canvas background before beautify is
        // on.
        var outside = editor.At(-30, 20);
        SKColor before;
        using (var frame = editor.Frame()) before = PixelAt(frame, outside);

        editor.Vm.IsBeautifyEnabled = true;
        editor.Vm.SelectBeautifyPreset(editor.Vm.BeautifyPresets.First(p => p.Preset == BeautifyBackgroundPreset.Sunset));
        // Padding 40 on each side turns 400×300 into the 480×380 flattened size asserted below.
        editor.Vm.BeautifyPadding = 40;

        using (var frame = editor.Frame())
        {
            var after = PixelAt(frame, outside);
            Assert.NotEqual(before, after);
            Assert.True(after.Red > 180 && after.Blue < 160, $"expected a sunset backdrop, got {after}");
            // The image centre must stay white, so the backdrop is drawn only around the image.
            Assert.Equal(SKColors.White, PixelAt(frame, editor.At(200, 150)));
        }

        using var flat = DocumentRenderer.Flatten(editor.Vm.Document);
        Assert.Equal((480, 380), (flat.Width, flat.Height));
    }

    [AvaloniaFact]
    public void Zoom_commands_and_Ctrl_wheel_change_the_zoom_and_fit_puts_the_image_inside_the_canvas()
    {
        using var editor = new Editor(WhiteDocument());
        var vm = editor.Vm;
        Assert.Equal((1f, "100%"), (vm.Viewport.Zoom, vm.ZoomText));

        vm.ZoomInCommand.Execute(null);
        // Each zoom-in step multiplies by 1.25 and each zoom-out divides by it, so from 125 % two
        // steps out give 80 %.
        Assert.Equal((1.25f, "125%"), (vm.Viewport.Zoom, vm.ZoomText));
        vm.ZoomOutCommand.Execute(null);
        vm.ZoomOutCommand.Execute(null);
        Assert.Equal((0.8f, "80%"), (vm.Viewport.Zoom, vm.ZoomText));
        vm.Zoom100Command.Execute(null);
        Assert.Equal((1f, "100%"), (vm.Viewport.Zoom, vm.ZoomText));

        // Each Ctrl+wheel notch multiplies the zoom by 1.1, so ten notches give 1.1^10 ≈ 2.594,
        // shown rounded as 259 %.
        for (var i = 0; i < 10; i++) editor.Window.MouseWheel(editor.At(200, 150), new Vector(0, 1), RawInputModifiers.Control);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(MathF.Pow(1.1f, 10), vm.Viewport.Zoom, 0.01f);
        Assert.Equal("259%", vm.ZoomText);

        vm.FitToWindowCommand.Execute(null);
        var topLeft = vm.Viewport.ImageToView(new SKPoint(0, 0));
        var bottomRight = vm.Viewport.ImageToView(new SKPoint(400, 300));
        var bounds = editor.Canvas.Bounds;
        // After fit, both image corners must map inside the canvas bounds.
        Assert.True(topLeft.X >= 0 && topLeft.Y >= 0 && bottomRight.X <= bounds.Width && bottomRight.Y <= bounds.Height);
        Assert.Equal($"{Math.Round(vm.Viewport.Zoom * 100)}%", vm.ZoomText);
    }

    [AvaloniaFact]
    public void Text_tool_opens_the_in_place_editor_and_Ctrl_Enter_commits_the_typed_text()
    {
        using var editor = new Editor(WhiteDocument());
        editor.Key(Key.T);
        // T picks the text tool; clicking at (120,80) opens the in-place text box there with
        // focus.
        editor.Click(120, 80);
        var textBox = editor.Window.FindControl<TextBox>("InPlaceTextEditor")!;
        Assert.True(editor.Vm.IsTextEditorOpen);
        Assert.True(textBox.IsFocused);

        editor.Window.KeyTextInput("Hello ScnShot");
        // Ctrl+Enter commits the typed text as an annotation at the click point and closes the
        // box.
        editor.Key(Key.Enter, RawInputModifiers.Control);

        var text = Assert.IsType<TextAnnotation>(Assert.Single(editor.Vm.Document.Annotations));
        Assert.Equal("Hello ScnShot", text.Text);
        Assert.Equal(120, text.Position.X, 1.0);
        Assert.Equal(80, text.Position.Y, 1.0);
        Assert.False(editor.Vm.IsTextEditorOpen);

        // The size slider holds the text's 61 pt; selecting a 4 px arrow must not restyle it.
        editor.Key(Key.A);
        editor.Drag(100, 200, 300, 260);
        var arrow = editor.Vm.Document.Annotations[^1];
        editor.Key(Key.V);
        editor.Click(125, 90);
        Assert.Same(text, editor.Vm.Document.SelectedAnnotation);
        // With the text selected, moving the size slider to 61 changes that text's font size.
        editor.Window.FindControl<Slider>("SizeSlider")!.Value = 61;
        Assert.Equal(61f, text.FontSize);
        // (200,230) is the midpoint of the arrow drawn from (100,200) to (300,260).
        editor.Click(200, 230);
        Assert.Same(arrow, editor.Vm.Document.SelectedAnnotation);
        // Selecting the arrow must not carry the slider's 61 over to its stroke width.
        Assert.Equal(4f, arrow.Style.StrokeWidth);
    }

    [AvaloniaFact]
    public void History_tray_lists_saved_captures_opens_another_one_and_deletes_it()
    {
        using var temp = new TempDirectory();
        var store = new CaptureHistoryStore(temp.Path);
        // Saving with older and newer timestamps fixes the history order the tray must show.
        var older = store.SaveNewCapture(WhiteDocument(320, 200), DateTimeOffset.Now.AddMinutes(-5))!;
        var newer = store.SaveNewCapture(WhiteDocument(400, 300), DateTimeOffset.Now)!;

        using (var editor = new Editor(store.LoadDocument(newer.Id)!, store, newer.Id))
        {
            var vm = editor.Vm;
            // The tray lists newest first.
            Assert.Equal([newer.Id, older.Id], vm.HistoryItems.Select(i => i.Id));

            vm.SelectBeautifyPresetCommand.Execute(vm.BeautifyPresets.First(p => p.Preset == BeautifyBackgroundPreset.Sunset));
            // Opening another history item must drop the beautify choice made on the current one.
            vm.SelectHistoryItemCommand.Execute(vm.HistoryItems[1]);
            Assert.Equal((320, 200), (vm.Document.Width, vm.Document.Height));
            Dispatcher.UIThread.RunJobs();
            Assert.DoesNotContain("active", editor.ButtonWith("✨ Beautify").Classes);
            // Beautify is off again and the preset selection is back to Ocean for the newly opened
            // capture.
            Assert.Equal([BeautifyBackgroundPreset.Ocean], vm.BeautifyPresets.Where(p => p.IsSelected).Select(p => p.Preset));

            // Deleting must update both the tray list and the store on disk.
            vm.DeleteHistoryItemCommand.Execute(vm.HistoryItems.First(i => i.Id == newer.Id));
            Assert.Equal([older.Id], vm.HistoryItems.Select(i => i.Id));
            Assert.Equal([older.Id], store.GetEntries().Select(e => e.Id));
        }
    }

    [AvaloniaFact]
    public void Settings_window_saves_the_edited_values_and_App_reloads_them()
    {
        AppHarness.Reset();
        using var temp = new TempDirectory();
        var file = Path.Combine(temp.Path, "settings.json");
        AppHarness.Set("_settingsStore", new AppSettingsStore(file));
        try
        {
            AppHarness.Call("OpenSettingsWindow");
            Dispatcher.UIThread.RunJobs();
            var window = AppHarness.Opened<SettingsWindow>();
            // The combo indexes follow the enum order, so casting the enum value gives the
            // matching index.
            window.FindControl<ComboBox>("ExportFormatCombo")!.SelectedIndex = (int)ExportFormat.Jpeg;
            window.FindControl<ComboBox>("PostCaptureCombo")!.SelectedIndex = (int)PostCaptureAction.AutoSaveAndOpenEditor;
            var template = window.FindControl<TextBox>("TemplateTextBox")!;
            template.Focus();
            template.SelectAll();
            // Select-all and then typing replaces the whole template.
            window.KeyTextInput("Shot_{w}x{h}");
            Dispatcher.UIThread.RunJobs();
            // The preview fills the template with a 1280×720 sample size and the chosen JPEG
            // extension.
            Assert.Equal("Preview: Shot_1280x720.jpg", window.FindControl<TextBlock>("TemplatePreviewText")!.Text);

            AppHarness.Click(window.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "Save Settings")));
            Assert.True(AppHarness.WaitFor(() => File.Exists(file)));

            // The saved file and App's live settings must both hold the new values, showing App
            // reloaded what was saved.
            foreach (var settings in new[] { new AppSettingsStore(file).Load(), AppHarness.Get<AppSettings>("_settings")! })
            {
                Assert.Equal(ExportFormat.Jpeg, settings.DefaultExportFormat);
                Assert.Equal(PostCaptureAction.AutoSaveAndOpenEditor, settings.DefaultPostCaptureAction);
                Assert.Equal("Shot_{w}x{h}", settings.FileNameTemplate);
            }
        }
        finally
        {
            // Restores App's settings and store so later tests do not read or write this temp
            // file.
            AppHarness.Set("_settingsStore", null);
            AppHarness.Set("_settings", new AppSettings());
            AppHarness.Reset();
        }
    }

    [AvaloniaFact]
    public void Opening_the_editor_shows_the_newest_history_capture_or_the_starter_canvas()
    {
        AppHarness.Reset();
        using var temp = new TempDirectory();
        using var empty = new TempDirectory();
        var store = new CaptureHistoryStore(temp.Path);
        store.SaveNewCapture(WhiteDocument(500, 300), DateTimeOffset.Now.AddHours(-1));
        // The newer capture, 320×240, is the one the editor must open.
        store.SaveNewCapture(WhiteDocument(320, 240), DateTimeOffset.Now);
        try
        {
            AppHarness.Set("_historyStore", store);
            AppHarness.Call("OpenEditorWithLatestOrStarter");
            var document = ((EditorViewModel)AppHarness.Opened<EditorWindow>().DataContext!).Document;
            Assert.Equal((320, 240), (document.Width, document.Height));

            AppHarness.Reset();
            AppHarness.Set("_historyStore", new CaptureHistoryStore(empty.Path));
            AppHarness.Call("OpenEditorWithLatestOrStarter");
            document = ((EditorViewModel)AppHarness.Opened<EditorWindow>().DataContext!).Document;
            // With no history the editor opens an 880×500 starter canvas.
            Assert.Equal((880, 500), (document.Width, document.Height));
        }
        finally
        {
            AppHarness.Set("_historyStore", null);
            AppHarness.Reset();
        }
    }

    [AvaloniaFact]
    public void Theme_toggle_switches_the_app_theme_and_its_label()
    {
        var original = Application.Current!.RequestedThemeVariant;
        using var editor = new Editor(WhiteDocument());
        var label = editor.Window.FindControl<TextBlock>("ThemeToggleLabel")!;
        var toggle = label.FindAncestorOfType<Button>()!;
        try
        {
            // The expected theme and label depend on the theme in effect when the test starts.
            var wasLight = editor.Window.ActualThemeVariant == ThemeVariant.Light;
            AppHarness.Click(toggle);
            Assert.Equal(wasLight ? ThemeVariant.Dark : ThemeVariant.Light, Application.Current.RequestedThemeVariant);
            Assert.Equal(wasLight ? "☀\uFE0F Light" : "🌙 Dark", label.Text);

            AppHarness.Click(toggle);
            Assert.Equal(wasLight ? ThemeVariant.Light : ThemeVariant.Dark, Application.Current.RequestedThemeVariant);
            Assert.Equal(wasLight ? "🌙 Dark" : "☀\uFE0F Light", label.Text);
        }
        finally
        {
            // Puts back the app-wide theme, which would otherwise carry into later tests.
            Application.Current.RequestedThemeVariant = original;
        }
    }
}
