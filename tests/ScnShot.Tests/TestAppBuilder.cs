using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(ScnShot.Tests.TestAppBuilder))]

namespace ScnShot.Tests;

/// <summary>Runs the real <see cref="ScnShot.App.App"/> (its theme and brushes) on Avalonia's headless platform with Skia drawing.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<ScnShot.App.App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>Keeps the app's history, settings and logs out of the real user profile.</summary>
    [ModuleInitializer]
    internal static void IsolateUserData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("scnshot-data-").FullName);
}
