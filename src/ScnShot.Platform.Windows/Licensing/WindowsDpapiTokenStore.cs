/*
 * Keeps each token in its own file named after the token, encrypted with DPAPI so that only the
 * same Windows user can decrypt it. Reads that fail for I/O, access or decryption reasons return
 * null, while writes and deletes let their exceptions through.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using ScnShot.Core.Platform;

namespace ScnShot.Platform.Windows.Licensing;

/// <summary>
/// Stores named tokens as DPAPI-protected (current user) files under %LOCALAPPDATA%\ScnShot.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsDpapiTokenStore : ISecureTokenStore
{
    private readonly string _directory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ScnShot");

    public string? ReadToken(string name)
    {
        // GetPath runs outside the try, so a blank name throws instead of returning null. A
        // missing file raises an IOException subtype and returns null.
        var path = GetPath(name);
        try
        {
            var protectedBytes = File.ReadAllBytes(path);
            var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }

    public void WriteToken(string name, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var path = GetPath(name);
        // The directory is created on the first write, and an existing token file is overwritten.
        Directory.CreateDirectory(_directory);
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(path, protectedBytes);
    }

    public void DeleteToken(string name)
    {
        var path = GetPath(name);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private string GetPath(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return Path.Combine(_directory, name);
    }
}
