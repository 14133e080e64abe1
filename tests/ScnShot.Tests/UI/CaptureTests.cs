/*
 * End-to-end tests for the capture flow: each test installs doubles for the screen, window list,
 * clipboard, OCR, hotkeys and startup into App's private fields, then drives App's own handlers
 * and windows with headless mouse and keyboard input. The constructor runs first for every test;
 * it resets the harness and wires a 320×240 fake desktop into a new CaptureOrchestrator. That
 * orchestrator sends finished regions and cancellations back to App's private OnRegionCaptured and
 * OnCaptureCancelled handlers. Results are read back from the recording clipboard, the temp-folder
 * history store and the windows AppHarness has seen open. Dispose resets the harness again so the
 * next test starts with no windows.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using ScnShot.App.Services;
using ScnShot.App.Views;
using ScnShot.Core.History;
using ScnShot.Core.Licensing;
using ScnShot.Core.Platform;
using ScnShot.Core.Settings;
using SkiaSharp;
using Xunit;

namespace ScnShot.Tests.UI;

/// <summary>
/// The jobs that start from a capture, run through App with the Windows services answered by
/// the doubles in <see cref="PlatformDoubles"/>.
/// </summary>
public sealed class CaptureTests : IDisposable
{
    /// <summary>
    /// Holds the history folder and any saved exports; it is deleted in Dispose.
    /// </summary>
    private readonly TempDirectory _temp = new();
    private readonly FakeDesktop _desktop;
    private readonly RecordingClipboard _clipboard = new();
    private readonly CaptureHistoryStore _history;

    /// <summary>
    /// xUnit needs a public parameterless constructor, so this one supplies the default 320×240
    /// desktop to the private constructor.
    /// </summary>
    public CaptureTests() : this(new FakeDesktop(320, 240)) { }

    private CaptureTests(FakeDesktop desktop)
    {
        // Closes any windows a previous test left open and clears App's active editor, so window
        // lookups below only see this test's windows.
        AppHarness.Reset();
        _desktop = desktop;
        _history = new CaptureHistoryStore(Path.Combine(_temp.Path, "history"));
        // With no licence service the capture and editor paths open directly; the licence test
        // installs its own service to bring the activation prompt in.
        AppHarness.Set("_licenseService", null);
        AppHarness.Set("_clipboardService", _clipboard);
        AppHarness.Set("_ocrService", new FakeOcr("Hello OCR"));
        // The export service shares the recording clipboard, so copies made by the editor and by
        // App both land in _clipboard.
        AppHarness.Set("_exportService", new ExportService(_clipboard));
        AppHarness.Set("_historyStore", _history);
        // OpenEditor is the baseline after-capture action, which is why pressing Enter on a
        // selection opens an editor that the tests can find.
        AppHarness.Set("_settings", new AppSettings { DefaultPostCaptureAction = PostCaptureAction.OpenEditor });
        // The single detected window spans 200..300 by 150..230, a 100×80 area that the
        // window-click test lands inside.
        UseDesktop(desktop, new FixedWindows(new SKRectI(200, 150, 300, 230)));
    }

    public void Dispose()
    {
        AppHarness.Reset();
        _temp.Dispose();
    }

    /// <summary>
    /// Replaces App's orchestrator with one whose callbacks are delegates bound to App's private
    /// handlers, so a finished selection reaches App the same way a real one does. The desktop
    /// double is passed twice, filling two constructor parameters.
    /// </summary>
    private void UseDesktop(FakeDesktop desktop, IWindowEnumerationService windows) =>
        AppHarness.Set("_captureOrchestrator", new CaptureOrchestrator(
            desktop,
            AppHarness.Handler<Action<SKBitmap, RegionCaptureAction>>("OnRegionCaptured"),
            AppHarness.Handler<Action>("OnCaptureCancelled"),
            windows,
            desktop));

    /// <summary>
    /// Starts an immediate (zero-delay) capture and pumps the dispatcher until a region selector is
    /// visible, failing the test if none shows within the default five seconds.
    /// </summary>
    private RegionSelectorWindow StartCapture()
    {
        AppHarness.Call("StartCaptureFlow", 0);
        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<RegionSelectorWindow>().Any(w => w.IsVisible)));
        return AppHarness.Opened<RegionSelectorWindow>();
    }

    /// <summary>
    /// Moving to the start point before pressing gives the selector a hover position first,
    /// matching how a real mouse arrives at a drag.
    /// </summary>
    private static void Drag(Window window, Point from, Point to)
    {
        window.MouseMove(from);
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(to);
        window.MouseUp(to, MouseButton.Left);
    }

    /// <summary>
    /// Sends only the key press; the selector and editor act on the press, so no release is sent
    /// here.
    /// </summary>
    private static void Key(Window window, Key key, RawInputModifiers modifiers = RawInputModifiers.None) =>
        window.KeyPress(key, modifiers, PhysicalKey.None, null);

    /// <summary>
    /// Compares three sample pixels rather than the whole image: top-left, bottom-right and one
    /// interior point at half width and one-third height. The offset maps each sample back into the
    /// source page, e.g. a region dragged from (20,30) compares its (0,0) with page pixel (20,30).
    /// </summary>
    private static void AssertSamePixels(SKBitmap expected, SKBitmap actual, int offsetX, int offsetY)
    {
        foreach (var (x, y) in new[] { (0, 0), (actual.Width - 1, actual.Height - 1), (actual.Width / 2, actual.Height / 3) })
        {
            Assert.Equal(expected.GetPixel(x + offsetX, y + offsetY), actual.GetPixel(x, y));
        }
    }

    [AvaloniaFact]
    public void Dragged_region_opens_in_editor_and_history()
    {
        // Dragging from (20,30) to (120,110) should give a 100×80 capture starting at page pixel
        // (20,30).
        var selector = StartCapture();
        Drag(selector, new Point(20, 30), new Point(120, 110));
        Key(selector, Avalonia.Input.Key.Enter);

        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<EditorWindow>().Any()));
        var document = ((ScnShot.App.ViewModels.EditorViewModel)AppHarness.Opened<EditorWindow>().DataContext!).Document;
        Assert.Equal((100, 80), (document.Width, document.Height));
        AssertSamePixels(_desktop.Page, document.Image, 20, 30);
        var entry = Assert.Single(_history.GetEntries());
        Assert.Equal((100, 80), (entry.Width, entry.Height));
        // The selector must be hidden once its region has been handed to App.
        Assert.False(selector.IsVisible);

        // Adding an annotation in the editor must be written back to the history entry the capture
        // created, so the reloaded document carries it.
        Editor().ToolContext.CommitNewAnnotation(new ScnShot.Core.Model.StepAnnotation(new SKPoint(20, 20), 1, ScnShot.Core.Model.StrokeStyle.Default));
        Assert.Single(_history.LoadDocument(entry.Id)!.Annotations);
    }

    private static T Named<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    private static ScnShot.App.ViewModels.EditorViewModel Editor() =>
        (ScnShot.App.ViewModels.EditorViewModel)AppHarness.Opened<EditorWindow>().DataContext!;

    /// <summary>
    /// Reads a private Rect field from the selector's content surface and presses its centre; only
    /// a mouse-down is sent, which is enough for the toolbar button to act.
    /// </summary>
    private static void ClickToolbarButton(RegionSelectorWindow selector, string field)
    {
        var surface = (Control)selector.Content!;
        var rect = (Rect)surface.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(surface)!;
        selector.MouseDown(rect.Center, MouseButton.Left);
    }

    [AvaloniaFact]
    public void Copy_Ocr_and_pin_actions_reach_clipboard_and_pinned_window()
    {
        // Three captures in turn: Ctrl+C copies without opening an editor, O runs OCR into the
        // clipboard, and the pin toolbar button opens a pinned window.
        var selector = StartCapture();
        Drag(selector, new Point(10, 10), new Point(60, 50));
        Key(selector, Avalonia.Input.Key.C, RawInputModifiers.Control);
        Assert.True(AppHarness.WaitFor(() => _clipboard.Image is not null));
        AssertSamePixels(_desktop.Page, _clipboard.Image!, 10, 10);
        // Copying alone must not open an editor.
        Assert.DoesNotContain(AppHarness.OpenedWindows, w => w is EditorWindow);

        selector = StartCapture();
        Drag(selector, new Point(30, 40), new Point(130, 90));
        Key(selector, Avalonia.Input.Key.O);
        // The fake OCR always returns "Hello OCR", so seeing that text on the clipboard shows the
        // O key reached the OCR service and the copy step.
        Assert.True(AppHarness.WaitFor(() => _clipboard.Text == "Hello OCR"));

        selector = StartCapture();
        Drag(selector, new Point(50, 60), new Point(110, 100));
        ClickToolbarButton(selector, "_pinButtonDipRect");
        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<PinnedCaptureWindow>().Any()));
        AppHarness.Click(Named<Button>(AppHarness.Opened<PinnedCaptureWindow>(), "EditButton"));
        // The pinned region spans 50..110 by 60..100, so the editor it opens holds a 60×40
        // document.
        Assert.Equal((60, 40), (Editor().Document.Width, Editor().Document.Height));
        // Every capture is stored in history whatever its action, giving one entry each for copy,
        // OCR and pin.
        Assert.Equal(3, _history.GetEntries().Count);
    }

    [AvaloniaFact]
    public void Clicking_a_detected_window_selects_it_and_Escape_brings_the_editor_back()
    {
        var selector = StartCapture();
        // A click without a drag at (250,190) falls inside the fake detected window, so the
        // selection snaps to that window's 100×80 bounds at (200,150).
        selector.MouseMove(new Point(250, 190));
        selector.MouseDown(new Point(250, 190), MouseButton.Left);
        selector.MouseUp(new Point(250, 190), MouseButton.Left);
        Key(selector, Avalonia.Input.Key.Enter);
        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<EditorWindow>().Any()));
        var editorWindow = AppHarness.Opened<EditorWindow>();
        Assert.Equal((100, 80), (Editor().Document.Width, Editor().Document.Height));
        AssertSamePixels(_desktop.Page, Editor().Document.Image, 200, 150);

        AppHarness.Call("StartCaptureFlow", 0);
        selector = StartCapture();
        // Starting another capture hides the open editor so it cannot appear in the frozen screen.
        Assert.False(editorWindow.IsVisible);
        Key(selector, Avalonia.Input.Key.Escape);
        // Escape cancels the capture, and the hidden editor must come back.
        Assert.True(AppHarness.WaitFor(() => editorWindow.IsVisible));
        // Cancelling adds no history entry, so only the first capture is stored.
        Assert.Single(_history.GetEntries());
    }

    [AvaloniaFact]
    public void Selection_stays_on_the_frozen_screen_and_respects_the_minimum_size()
    {
        var selector = StartCapture();
        // A 1×1 drag is below the minimum size, so Enter is refused and the selector stays open.
        Drag(selector, new Point(100, 100), new Point(101, 101));
        Key(selector, Avalonia.Input.Key.Enter);
        Assert.True(selector.IsVisible);

        // The drag ends off the 320×240 screen, so the selection held is clamped to 250..320 by
        // 200..240 (70×40).
        Drag(selector, new Point(250, 200), new Point(400, 300));
        Key(selector, Avalonia.Input.Key.Left);
        Key(selector, Avalonia.Input.Key.Left, RawInputModifiers.Shift);
        Key(selector, Avalonia.Input.Key.Left, RawInputModifiers.Control);
        // The arrow keys, plain and with Shift or Control, have to bring that clamped selection to
        // the 69×40 area with its left edge at x 239 asserted below.
        Key(selector, Avalonia.Input.Key.Down, RawInputModifiers.Shift);
        Key(selector, Avalonia.Input.Key.Enter);

        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<EditorWindow>().Any()));
        Assert.Equal((69, 40), (Editor().Document.Width, Editor().Document.Height));
        AssertSamePixels(_desktop.Page, Editor().Document.Image, 239, 200);
    }

    [AvaloniaFact]
    public void Delayed_capture_counts_down_and_Escape_cancels_it()
    {
        // A three-second delay shows a countdown overlay before anything is captured.
        AppHarness.Call("StartCaptureFlow", 3);
        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<CountdownOverlayWindow>().Any(w => w.IsVisible)));
        var countdown = AppHarness.Opened<CountdownOverlayWindow>();
        Key(countdown, Avalonia.Input.Key.Escape);
        Assert.True(AppHarness.WaitFor(() => !countdown.IsVisible));
        // The result is ignored; this only pumps the dispatcher for 300 ms, giving a cancelled
        // countdown time to capture if it wrongly went on.
        AppHarness.WaitFor(() => false, 300);
        // Escape on the countdown must stop the capture before the screen is grabbed.
        Assert.Equal(0, _desktop.Captures);

        AppHarness.Call("StartCaptureFlow", 1);
        // The first countdown window stays in OpenedWindows, so a new one-second countdown makes
        // the count two.
        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<CountdownOverlayWindow>().Count() == 2));
        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<RegionSelectorWindow>().Any(w => w.IsVisible)));
        // Exactly one screen grab happens, after the second countdown ends and before the selector
        // opens.
        Assert.Equal(1, _desktop.Captures);
    }

    /// <summary>Selects a 200×160 region of a scrollable page and chooses Scroll.</summary>
    private FakeDesktop StartScrollCapture(int pageHeight)
    {
        // A page taller than the 240-row screen gives the scroll capture something to scroll
        // through; the window double reports no windows, so the drag is not snapped.
        var desktop = new FakeDesktop(320, 240, pageHeight);
        UseDesktop(desktop, new FixedWindows());
        var selector = StartCapture();
        Drag(selector, new Point(10, 20), new Point(210, 180));
        // S picks the scrolling-capture action for the 200×160 selection at (10,20).
        Key(selector, Avalonia.Input.Key.S);
        return desktop;
    }

    [AvaloniaFact]
    public void Scrolling_capture_stitches_until_the_page_ends()
    {
        var desktop = StartScrollCapture(pageHeight: 600);

        // Stitching a long page takes many scroll steps, so this wait allows 20 seconds instead of
        // the default five.
        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<EditorWindow>().Any(), 20000));
        var image = Editor().Document.Image;
        // The page is 600 rows, 360 more than the 240-row screen, so stitching adds exactly those
        // 360 rows below the 160-row selection.
        Assert.Equal((200, 160 + 360), (image.Width, image.Height));
        AssertSamePixels(desktop.Page, image, 10, 20);
        // The progress window is opened once and hidden when the capture finishes.
        Assert.False(AppHarness.OpenedWindows.OfType<ScrollingProgressWindow>().Single().IsVisible);
    }

    [AvaloniaFact]
    public void Escape_on_the_progress_window_stops_scrolling()
    {
        var desktop = StartScrollCapture(pageHeight: 2000);

        // The 2000-row page is long enough that scrolling is still running when Escape arrives
        // after at least two scroll calls.
        Assert.True(AppHarness.WaitFor(() => desktop.ScrollCalls >= 2, 10000));
        Key(AppHarness.Opened<ScrollingProgressWindow>(), Avalonia.Input.Key.Escape);
        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<EditorWindow>().Any(), 5000));
        // Escape must stop further scrolling, allowing at most one more call that was already
        // under way.
        Assert.InRange(desktop.ScrollCalls, 2, 3);
        // The bounds allow between one and three 60-row steps of new content on top of the 160-row
        // selection.
        Assert.InRange(Editor().Document.Height, 160 + 60, 160 + 3 * 60);
    }

    [AvaloniaFact]
    public void After_capture_setting_auto_copies_or_auto_saves()
    {
        // Calls App's capture handler directly, skipping the selector, so only the after-capture
        // setting is under test.
        var onCaptured = AppHarness.Handler<Action<SKBitmap, RegionCaptureAction>>("OnRegionCaptured");
        AppHarness.Set("_settings", new AppSettings { DefaultPostCaptureAction = PostCaptureAction.AutoCopyAndOpenEditor });
        // AutoCopyAndOpenEditor must put the 40×30 capture on the clipboard and still open the
        // editor.
        onCaptured(_desktop.CaptureRegion(new SKRectI(0, 0, 40, 30)), RegionCaptureAction.Edit);
        Assert.Equal((40, 30), (_clipboard.Image!.Width, _clipboard.Image.Height));
        Assert.True(AppHarness.OpenedWindows.OfType<EditorWindow>().Any());

        var folder = Path.Combine(_temp.Path, "saved");
        AppHarness.Set("_settings", new AppSettings
        {
            DefaultPostCaptureAction = PostCaptureAction.AutoSaveAndOpenEditor,
            DefaultSaveFolder = folder,
            FileNameTemplate = "shot_{w}x{h}",
            DefaultExportFormat = ScnShot.Core.Export.ExportFormat.Jpeg,
        });
        // With the template shot_{w}x{h} and the JPEG format, a 50×20 capture must be saved as
        // shot_50x20.jpg in the chosen folder.
        onCaptured(_desktop.CaptureRegion(new SKRectI(0, 0, 50, 20)), RegionCaptureAction.Edit);
        var saved = File.ReadAllBytes(Path.Combine(folder, "shot_50x20.jpg"));
        // 0xFF 0xD8 is the JPEG start-of-image marker, showing the file really was encoded as
        // JPEG.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, saved[..2]);
    }

    [AvaloniaFact]
    public void Pinned_window_changes_opacity_and_size_copies_opens_editor_and_closes()
    {
        // Counts calls to the edit callback instead of opening a real editor.
        var opened = 0;
        using var image = SKImage.FromBitmap(_desktop.CaptureRegion(new SKRectI(0, 0, 200, 100)));
        var pinned = new PinnedCaptureWindow(image, _clipboard, () => opened++);
        pinned.Show();
        var width = pinned.Width;

        // A click with no drag must leave the window open, so the wheel steps below still reach
        // it.
        pinned.MouseDown(new Point(100, 50), MouseButton.Left);
        pinned.MouseUp(new Point(100, 50), MouseButton.Left);
        // One plain wheel notch down is expected to lower the opacity to 0.92.
        pinned.MouseWheel(new Point(100, 50), new Vector(0, -1));
        Assert.Equal(0.92, pinned.Opacity, 3);
        // Ctrl with the wheel resizes instead of changing opacity; one notch up must grow the
        // width by more than 9 %.
        pinned.MouseWheel(new Point(100, 50), new Vector(0, 1), RawInputModifiers.Control);
        Assert.True(pinned.Width > width * 1.09);

        Key(pinned, Avalonia.Input.Key.C, RawInputModifiers.Control);
        // The pinned image was cut from page (0,0), so its copy matches the page with no offset.
        AssertSamePixels(_desktop.Page, _clipboard.Image!, 0, 0);
        AppHarness.Click(Named<Button>(pinned, "EditButton"));
        Assert.Equal(1, opened);
        Key(pinned, Avalonia.Input.Key.Escape);
        Assert.False(pinned.IsVisible);
    }

    [AvaloniaFact]
    public void Tray_start_hides_the_editor_and_every_menu_item_reaches_App()
    {
        // The startup double records whether start-with-Windows is on; a null hotkey service keeps
        // the start-up call from registering hotkeys.
        var startup = new FakeStartup();
        AppHarness.Set("_startupService", startup);
        AppHarness.Set("_hotkeyService", null);
        // The --tray argument makes start-up put only the tray icon in place, without opening an
        // editor.
        AppHarness.Call("OnApplicationStartup", null, new ControlledApplicationLifetimeStartupEventArgs(["--tray"]));
        Assert.DoesNotContain(AppHarness.OpenedWindows, w => w is EditorWindow);

        var items = TrayIcon.GetIcons(AppHarness.App)!.Single().Menu!.Items.OfType<NativeMenuItem>().ToList();
        // Raises a tray menu item's click the way a native menu would, finding the item by its
        // exact header text.
        void Choose(string header) => ((INativeMenuItemExporterEventsImplBridge)items.Single(i => i.Header == header)).RaiseClicked();

        Choose("Capture Region (PrtSc)");
        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<RegionSelectorWindow>().Any(w => w.IsVisible)));
        Key(AppHarness.Opened<RegionSelectorWindow>(), Avalonia.Input.Key.Escape);
        Choose("Capture in 5s");
        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<CountdownOverlayWindow>().Any(w => w.IsVisible)));
        Key(AppHarness.Opened<CountdownOverlayWindow>(), Avalonia.Input.Key.Escape);
        Choose("Open Editor / Recent Captures");
        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<EditorWindow>().Any(w => w.IsVisible)));
        Choose("Settings…");
        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<SettingsWindow>().Any(w => w.IsVisible)));
        AppHarness.Opened<SettingsWindow>().Close();
        // Choosing this item must turn startup on through the startup service.
        Choose("Start with Windows");
        Assert.True(startup.IsEnabled);
        var exitRequested = false;
        AppHarness.Get<TrayIconService>("_trayIconService")!.ExitRequested += (_, _) => exitRequested = true;
        Choose("Exit");
        Assert.True(exitRequested);
    }

    [AvaloniaFact]
    public void Hotkey_starts_a_capture_and_a_refused_hotkey_is_reported()
    {
        // The hotkey double reports that registration failed with a reason, which App must show in
        // the tray tooltip.
        var hotkeys = new FakeHotkeys(new HotkeyRegistrationResult(HotkeyRegistrationMode.None, "PrintScreen is taken"));
        AppHarness.Set("_hotkeyService", hotkeys);
        AppHarness.Set("_startupService", null);
        AppHarness.Call("InitializePlatformServices");
        // Platform service set-up must register the hotkeys exactly once.
        Assert.Equal(1, hotkeys.Registrations);
        Assert.Equal("ScnShot — PrintScreen is taken", TrayIcon.GetIcons(AppHarness.App)!.Single().ToolTipText);

        // Pressing the fake hotkey must start a capture just as the tray menu does.
        hotkeys.Press();
        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<RegionSelectorWindow>().Any(w => w.IsVisible)));
        Key(AppHarness.Opened<RegionSelectorWindow>(), Avalonia.Input.Key.Escape);
        // Clearing the hotkey service keeps later tests from reusing this double.
        AppHarness.Set("_hotkeyService", null);
    }

    [AvaloniaFact]
    public void Saving_settings_re_registers_the_backup_hotkey_and_warns_when_taken()
    {
        // The main hotkey registers but the backup preset is reported unavailable.
        var hotkeys = new FakeHotkeys(new HotkeyRegistrationResult(HotkeyRegistrationMode.NativeHotkey), backupAvailable: false);
        AppHarness.Set("_hotkeyService", hotkeys);
        AppHarness.Set("_settingsStore", new AppSettingsStore(Path.Combine(_temp.Path, "settings.json")));
        AppHarness.Call("OpenSettingsWindow");
        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<SettingsWindow>().Any(w => w.IsVisible)));
        var settings = AppHarness.Opened<SettingsWindow>();
        // Index 1 in the backup hotkey combo is the Ctrl+Shift+4 preset requested below.
        Named<ComboBox>(settings, "BackupHotkeyCombo").SelectedIndex = 1;
        AppHarness.Click(settings.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Save Settings")));

        // Saving must show two toasts, a warning and a confirmation, in that order.
        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<ToastNotificationWindow>().Count() >= 2));
        Assert.Equal([BackupHotkeyPreset.CtrlShift4], hotkeys.BackupRequests);
        var titles = AppHarness.OpenedWindows.OfType<ToastNotificationWindow>().Select(t => Named<TextBlock>(t, "TitleText").Text).ToList();
        Assert.Equal(["⚠ Backup hotkey unavailable", "✓ Settings saved"], titles);
        AppHarness.Set("_hotkeyService", null);
    }

    [AvaloniaFact]
    public void Activation_signal_brings_back_the_hidden_editor()
    {
        // Opens an editor, then hides it to stand in for the window being sent away.
        AppHarness.Call("OpenEditorWithLatestOrStarter");
        var editor = AppHarness.Opened<EditorWindow>();
        editor.Hide();
        AppHarness.Call("ShowOrCreateEditorWindow");
        // Showing the editor again must reuse the hidden window rather than open a second one.
        Assert.True(editor.IsVisible);
        Assert.Single(AppHarness.OpenedWindows.OfType<EditorWindow>());
    }

    [AvaloniaFact]
    public void Editor_copies_the_flattened_capture_and_its_Ocr_text()
    {
        // The trailing null stands for no history entry, so the document is edited without being
        // stored.
        AppHarness.Call("OpenEditorWithDocument", new ScnShot.Core.Model.CaptureDocument(_desktop.CaptureRegion(new SKRectI(0, 0, 60, 40))), null);
        var window = AppHarness.Opened<EditorWindow>();
        Editor().BeautifyPadding = 10;
        Key(window, Avalonia.Input.Key.C, RawInputModifiers.Control);
        // The copy is flattened with the beautify padding, so 10 on each side turns 60×40 into
        // 80×60.
        Assert.Equal((80, 60), (_clipboard.Image!.Width, _clipboard.Image.Height));

        Editor().ExtractTextOcrCommand.Execute(null);
        Assert.True(AppHarness.WaitFor(() => _clipboard.Text == "Hello OCR"));

        // OCR that returns only whitespace must give a "No text detected" toast instead of a
        // clipboard copy.
        AppHarness.Set("_ocrService", new FakeOcr(" "));
        window.Close();
        AppHarness.Call("OpenEditorWithDocument", new ScnShot.Core.Model.CaptureDocument(_desktop.CaptureRegion(new SKRectI(0, 0, 60, 40))), null);
        Editor().ExtractTextOcrCommand.Execute(null);
        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<ToastNotificationWindow>().Any()));
        Assert.Equal("⚠ No text detected", Named<TextBlock>(AppHarness.Opened<ToastNotificationWindow>(), "TitleText").Text);
    }

    [AvaloniaFact]
    public void Licence_gates_the_editor_and_capture_until_a_key_for_this_device_is_activated()
    {
        // A fresh key pair lets the test sign its own licence keys, and the fixed machine id makes
        // the device id known in advance.
        var (privateKey, publicKey) = LicenseKeyCodec.GenerateKeyPair();
        var licence = new OfflineLicenseService(new FixedMachineId("ABCD-EFGH-JKLM"), new MemoryTokenStore(), publicKey);
        AppHarness.Set("_licenseService", licence);

        AppHarness.Call("StartCaptureFlow", 0);
        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<LicenseActivationWindow>().Any(w => w.IsVisible)));
        AppHarness.Opened<LicenseActivationWindow>().Close();
        AppHarness.WaitFor(() => false, 200);
        // Closing the activation prompt must abandon the capture before the screen is grabbed.
        Assert.Equal(0, _desktop.Captures);

        AppHarness.Call("ShowOrCreateEditorWindow");
        // Opening the editor without a licence shows exactly one visible activation dialog and no
        // editor.
        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<LicenseActivationWindow>().Count(w => w.IsVisible) == 1));
        var dialog = AppHarness.Opened<LicenseActivationWindow>();
        Assert.DoesNotContain(AppHarness.OpenedWindows, w => w is EditorWindow);
        Assert.Equal("ABCD-EFGH-JKLM", Named<TextBlock>(dialog, "DeviceIdText").Text);
        AppHarness.Click(Named<Button>(dialog, "CopyDeviceIdButton"));
        Assert.Equal("ABCD-EFGH-JKLM", _clipboard.Text);

        // A key signed for another device id must be refused for this one.
        var otherDevice = LicenseKeyCodec.Sign(new LicensePayload("Ann", "WXYZ-WXYZ-WXYZ", LicenseTier.Lifetime, DateTimeOffset.UtcNow), privateKey);
        Named<TextBox>(dialog, "LicenseKeyTextBox").Text = otherDevice;
        AppHarness.Click(Named<Button>(dialog, "ActivateButton"));
        // The expected refusal text comes from verifying the same key with the codec, so the
        // dialog must show the codec's own message.
        LicenseKeyCodec.TryVerify(otherDevice, publicKey, "ABCD-EFGH-JKLM", out _, out var refusal);
        Assert.Equal(refusal, Named<TextBlock>(dialog, "FeedbackText").Text);
        Assert.True(dialog.IsVisible);

        // A key signed for this device's id activates, closes the dialog and lets the pending
        // editor open.
        Named<TextBox>(dialog, "LicenseKeyTextBox").Text = LicenseKeyCodec.Sign(
            new LicensePayload("Ann", "ABCD-EFGH-JKLM", LicenseTier.Lifetime, DateTimeOffset.UtcNow), privateKey);
        AppHarness.Click(Named<Button>(dialog, "ActivateButton"));
        Assert.False(dialog.IsVisible);
        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<EditorWindow>().Any()));

        // The false argument is passed through to the prompt; the dialog opened here is used to
        // deactivate the licence again.
        AppHarness.Call("PromptLicenseActivationAsync", false);
        Assert.True(AppHarness.WaitFor(() => AppHarness.OpenedWindows.OfType<LicenseActivationWindow>().Any(w => w.IsVisible)));
        AppHarness.Click(Named<Button>(AppHarness.Opened<LicenseActivationWindow>(), "DeactivateButton"));
        Assert.False(licence.GetCurrentStatus().IsActive);
    }
}
