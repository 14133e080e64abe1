namespace ScnShot.Core.Settings;

/// <summary>
/// A user opt-in backup capture shortcut. Shift+PrintScreen is intentionally absent from
/// these presets because Windows commonly reserves it for Snipping Tool.
/// </summary>
public enum BackupHotkeyPreset
{
    /// <summary>
    /// None is the zero value, so an unset setting means no backup shortcut.
    /// </summary>
    None,
    CtrlShift4,
    CtrlShiftX,
    CtrlAltS,
}
