using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace ScnShot.Tests.UI;

/// <summary>
/// Reaches the running <see cref="ScnShot.App.App"/> the way its own start-up does: the platform
/// services it creates only on Windows are handed in through its private fields, and its private
/// handlers are called by name. Also records every window that opens.
/// </summary>
public static class AppHarness
{
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    static AppHarness()
    {
        // A class handler set in the static constructor also records windows that App opens
        // itself, not just those a test creates.
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, _) =>
        {
            // The Contains check stops a window that opens again from being listed twice.
            if (!OpenedWindows.Contains((Window)sender!)) OpenedWindows.Add((Window)sender!);
        });
    }

    public static List<Window> OpenedWindows { get; } = [];

    public static ScnShot.App.App App => (ScnShot.App.App)Application.Current!;

    /// <summary>
    /// Field and method names are plain strings tied to App's private members. After a rename these
    /// helpers throw, because of the null-forgiving lookup.
    /// </summary>
    public static void Set(string field, object? value) =>
        typeof(ScnShot.App.App).GetField(field, Private)!.SetValue(App, value);

    public static T? Get<T>(string field) =>
        (T?)typeof(ScnShot.App.App).GetField(field, Private)!.GetValue(App);

    public static object? Call(string method, params object?[] args) =>
        typeof(ScnShot.App.App).GetMethod(method, Private)!.Invoke(App, args);

    /// <summary>Returns a delegate bound to one of App's private handlers.</summary>
    public static TDelegate Handler<TDelegate>(string method) where TDelegate : Delegate =>
        typeof(ScnShot.App.App).GetMethod(method, Private)!.CreateDelegate<TDelegate>(App);

    /// <summary>Closes every window and forgets App's editor, so each test starts clean.</summary>
    public static void Reset()
    {
        foreach (var window in OpenedWindows.ToList())
        {
            window.Close();
        }

        OpenedWindows.Clear();
        // App is shared across tests, so a closed editor from the previous test must not be
        // reused.
        Set("_activeEditorWindow", null);
        // Flushes the work queued by the closes before the next test starts.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Runs the dispatcher until <paramref name="condition"/> holds or the timeout passes.</summary>
    public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            // Returns false rather than throwing, so callers decide whether a timeout is a
            // failure.
            if (DateTime.UtcNow > deadline) return false;
            Dispatcher.UIThread.RunJobs();
            // The sleep lets background work progress between dispatcher passes.
            Thread.Sleep(10);
        }

        return true;
    }

    /// <summary>
    /// Takes the newest visible window of the type; throws if none is visible.
    /// </summary>
    public static T Opened<T>() where T : Window => OpenedWindows.OfType<T>().Last(w => w.IsVisible);

    /// <summary>
    /// Raises Click directly, bypassing pointer input and hit testing.
    /// </summary>
    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
