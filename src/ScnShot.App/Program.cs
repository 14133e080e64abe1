using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using ScnShot.App.Services;
using Velopack;

namespace ScnShot.App;

/// <summary>
/// Process entry point. ScnShot runs as a single, tray-resident instance and
/// only exits on an explicit shutdown request.
/// </summary>
internal static class Program
{
    internal const string SingleInstanceMutexName = @"Local\ScnShot.SingleInstance";
    internal const string ActivateEventName = @"Local\ScnShot.Activate";

    /// <summary>
    /// Windows UI, clipboard and drag-and-drop COM APIs need a single-threaded apartment on the
    /// main thread.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Registered first so failures inside Velopack startup hooks are logged too.
        RegisterGlobalExceptionHandlers();
        var velopack = VelopackApp.Build();
        if (OperatingSystem.IsWindows())
        {
            // Hooks must be registered before Run, which dispatches install and uninstall events
            // and may exit the process before the mutex below is taken.
            velopack.OnBeforeUninstallFastCallback(OnWindowsUninstall);
        }
        velopack.Run();

        // Single-instance guard: if a running ScnShot already holds the mutex,
        // signal it to activate and exit rather than starting a second copy.
        // The mutex is owned for the process lifetime and released in the
        // finally block below.
        var mutex = new Mutex(true, SingleInstanceMutexName, out bool ranFirstInstance);
        try
        {
            if (!ranFirstInstance)
            {
                SignalExistingInstance();
                AppLogger.Info("Another ScnShot instance is already running; signaled activation and exiting.");
                return 0;
            }

            try
            {
                AppLogger.Info($"ScnShot starting (args: {string.Join(' ', args)}).");
                // ShutdownMode.OnExplicitShutdown keeps the tray-resident app
                // alive when its last window closes; it only exits on an
                // explicit shutdown request.
                return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Fatal unhandled exception in Main.", ex);
                return 1;
            }
            finally
            {
                try { mutex.ReleaseMutex(); } catch (ApplicationException) { /* not the owner */ }
                AppLogger.Info("ScnShot process exiting.");
            }
        }
        finally
        {
            mutex.Dispose();
        }
    }

    /// <summary>
    /// Avalonia application builder configuration. Exposed so design-time
    /// tooling can discover it without running the app.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();

    /// <summary>
    /// On uninstall, removes the Windows Startup entry rather than leaving a
    /// dangling HKCU Run reference.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void OnWindowsUninstall(SemanticVersion version)
    {
        new ScnShot.Platform.Windows.Startup.WindowsStartupService().SetEnabled(false);
    }

    private static void SignalExistingInstance()
    {
        try
        {
            // Opens or creates the named event; auto-reset means a single waiting thread is
            // released per Set.
            using var signal = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            signal.Set();
        }
        catch
        {
            // Best effort; the second instance still exits cleanly.
        }
    }

    private static void RegisterGlobalExceptionHandlers()
    {
        // ExceptionObject need not be an Exception, so the cast can pass null to the logger.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            AppLogger.Error($"Unhandled AppDomain exception (IsTerminating={e.IsTerminating}).", e.ExceptionObject as Exception);

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            AppLogger.Error("Unobserved background task exception.", e.Exception);
            // Marks the exception handled after logging so the runtime's unobserved-exception
            // policy does not escalate it.
            e.SetObserved();
        };
    }
}
