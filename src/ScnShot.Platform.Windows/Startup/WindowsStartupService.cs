/*
 * Manages one string value in the current user's Run key. IsEnabled treats any non-empty value as
 * enabled, SetEnabled writes or deletes that value, and RepairIfEnabled rewrites an existing entry
 * when it no longer matches the running executable. Registry errors become false or are ignored
 * rather than thrown.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using ScnShot.Core.Platform;

namespace ScnShot.Platform.Windows.Startup;

/// <summary>
/// Start-with-Windows through the per-user Run key; the entry starts ScnShot in the tray.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsStartupService : IStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ScnShot";

    public bool IsEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
                return key?.GetValue(ValueName) is string command && command.Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public bool SetEnabled(bool enabled)
    {
        try
        {
            // CreateSubKey opens the key writable and creates it if it is absent. Deleting a value
            // that is not there is not an error.
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (!enabled)
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
                return true;
            }

            var command = BuildCommand();
            if (command is null)
            {
                return false;
            }

            key.SetValue(ValueName, command, RegistryValueKind.String);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void RepairIfEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            var command = BuildCommand();
            // Only an existing non-empty entry is updated, so repairing never turns startup on.
            // The comparison ignores case, as Windows paths do.
            if (key?.GetValue(ValueName) is string { Length: > 0 } current
                && command is not null
                && !string.Equals(current, command, StringComparison.OrdinalIgnoreCase))
            {
                key.SetValue(ValueName, command, RegistryValueKind.String);
            }
        }
        catch (Exception)
        {
            // Best effort: a stale entry stays until the user toggles the setting again.
        }
    }

    /// <summary>
    /// The path is quoted so spaces survive: C:\Tools\ScnShot.exe becomes "C:\Tools\ScnShot.exe"
    /// --tray. Without a process path no command can be built.
    /// </summary>
    private static string? BuildCommand()
        => Environment.ProcessPath is { Length: > 0 } path ? $"\"{path}\" --tray" : null;
}
