/*
 * Reads the MachineGuid registry value and passes its SHA-256 hash to LicenseKeyCodec for
 * formatting, so repeated calls on one installation give the same id.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using ScnShot.Core.Licensing;
using ScnShot.Core.Platform;

namespace ScnShot.Platform.Windows.Licensing;

/// <summary>
/// Derives the device id from the Windows machine GUID (SHA-256, formatted XXXX-XXXX-XXXX).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsMachineIdProvider : IMachineIdProvider
{
    public string GetDeviceId()
    {
        // The 64-bit view is forced so a 32-bit process reads the same value as a 64-bit one,
        // instead of the redirected hive.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machineGuid = (key?.GetValue("MachineGuid") as string)?.Trim() ?? string.Empty;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(machineGuid));
        return LicenseKeyCodec.FormatDeviceIdFromHash(hash);
    }
}
