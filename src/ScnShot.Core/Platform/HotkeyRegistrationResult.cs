/*
 * Reports how a hotkey was registered, with an optional warning message.
 */
namespace ScnShot.Core.Platform;

public readonly record struct HotkeyRegistrationResult(
    HotkeyRegistrationMode Mode,
    string? WarningMessage = null)
{
    /// <summary>
    /// Any mode other than None counts as registered, even when a warning is present.
    /// </summary>
    public bool IsRegistered => Mode != HotkeyRegistrationMode.None;
}
