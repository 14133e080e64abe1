using ScnShot.Core.Settings;

namespace ScnShot.Core.Platform;

/// <summary>
/// How the capture hotkey was registered: through a native hotkey handle or through
/// a low-level keyboard hook fallback.
/// </summary>
public enum HotkeyRegistrationMode
{
    /// <summary>
    /// None is the zero value, so an unset mode reads as None.
    /// </summary>
    None,
    NativeHotkey,
    LowLevelHookFallback,
}

public interface IHotkeyService : IDisposable
{
    event EventHandler HotkeyPressed;
    HotkeyRegistrationResult Register();
    /// <summary>
    /// The bool result tells callers whether the backup shortcut was applied.
    /// </summary>
    bool SetBackupHotkey(BackupHotkeyPreset preset);
}
