/*
 * Creates and checks license keys of the form SCN1.<payload>.<signature>, where both parts are
 * unpadded base64url and the payload is a LicensePayload as compact JSON. Sign signs the exact
 * JSON bytes with the private PEM from GenerateKeyPair. TryVerify checks that signature with the
 * public PEM before parsing, then enforces the device lock and expiry, returning a user-facing
 * message for every failure instead of throwing.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ScnShot.Core.Licensing;

/// <summary>
/// Offline-verifiable license codec: signed payloads embedded in SCN1 keys, verified
/// with an ECDSA P-256 public key.
/// </summary>
public static class LicenseKeyCodec
{
    public const string KeyPrefix = "SCN1";

    /// <summary>
    /// Shared by Sign and TryVerify so payloads round-trip: Tier is written as its enum name, and a
    /// null ExpiresAt is omitted from the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The private key comes out as PKCS#8 PEM for Sign and the public key as SubjectPublicKeyInfo
    /// PEM for TryVerify; each call makes a fresh pair.
    /// </summary>
    public static (string PrivateKeyPem, string PublicKeyPem) GenerateKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var privatePem = ecdsa.ExportPkcs8PrivateKeyPem();
        var publicPem = ecdsa.ExportSubjectPublicKeyInfoPem();
        return (privatePem, publicPem);
    }

    public static string Sign(LicensePayload payload, string privateKeyPem)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentException.ThrowIfNullOrWhiteSpace(privateKeyPem);

        // The key embeds these exact UTF-8 bytes, so verification never has to reproduce the
        // serialization.
        var json = JsonSerializer.Serialize(payload, JsonOptions);
        var payloadBytes = Encoding.UTF8.GetBytes(json);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem.AsSpan());
        var signature = ecdsa.SignData(payloadBytes, HashAlgorithmName.SHA256);

        return $"{KeyPrefix}.{Base64UrlEncode(payloadBytes)}.{Base64UrlEncode(signature)}";
    }

    public static bool TryVerify(
        string licenseKey,
        string publicKeyPem,
        string expectedDeviceId,
        out LicensePayload? payload,
        out string errorMessage,
        DateTimeOffset? now = null)
    {
        payload = null;
        errorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            errorMessage = "Please enter a license key.";
            return false;
        }

        // Whitespace anywhere is dropped, so a key pasted across lines still parses; only the dots
        // split it into three parts.
        var trimmed = new string(licenseKey.Where(c => !char.IsWhiteSpace(c)).ToArray());
        var parts = trimmed.Split('.');
        if (parts.Length != 3 || !string.Equals(parts[0], KeyPrefix, StringComparison.Ordinal))
        {
            errorMessage = "Invalid license key format (expected SCN1.…).";
            return false;
        }

        byte[] payloadBytes;
        byte[] signature;
        // Invalid characters, or a part whose length leaves remainder 1 modulo 4, make decoding
        // throw; that is reported as a corrupted key.
        try
        {
            payloadBytes = Base64UrlDecode(parts[1]);
            signature = Base64UrlDecode(parts[2]);
        }
        catch
        {
            errorMessage = "License key is corrupted or incomplete.";
            return false;
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem.AsSpan());
            if (!ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256))
            {
                errorMessage = "License signature is invalid.";
                return false;
            }
        }
        catch
        {
            errorMessage = "Could not verify license signature.";
            return false;
        }

        LicensePayload? decoded;
        try
        {
            decoded = JsonSerializer.Deserialize<LicensePayload>(Encoding.UTF8.GetString(payloadBytes), JsonOptions);
        }
        catch
        {
            errorMessage = "License payload could not be read.";
            return false;
        }

        if (decoded is null || string.IsNullOrWhiteSpace(decoded.DeviceId))
        {
            errorMessage = "License payload is missing device information.";
            return false;
        }

        // A DeviceId of exactly "*" matches any PC; otherwise separators and case are ignored, so
        // "ab12-cd34" matches "AB12CD34".
        if (!string.Equals(decoded.DeviceId, "*", StringComparison.Ordinal) &&
            !string.Equals(NormalizeDeviceId(decoded.DeviceId), NormalizeDeviceId(expectedDeviceId), StringComparison.OrdinalIgnoreCase))
        {
            errorMessage = "This license key is locked to a different PC.";
            return false;
        }

        var checkedAt = now ?? DateTimeOffset.UtcNow;
        // A missing ExpiresAt never expires; an expiry equal to the check time still passes,
        // because only a strictly earlier expiry fails.
        if (decoded.ExpiresAt is { } expiresAt && expiresAt < checkedAt)
        {
            errorMessage = $"This license expired on {expiresAt.ToLocalTime():MMM d, yyyy}.";
            return false;
        }

        payload = decoded;
        return true;
    }

    /// <summary>
    /// Uses the first 6 bytes as 12 uppercase hex digits in groups of four: bytes 01 02 03 04 05 06
    /// give "0102-0304-0506".
    /// </summary>
    public static string FormatDeviceIdFromHash(ReadOnlySpan<byte> hashBytes)
    {
        if (hashBytes.Length < 6)
        {
            throw new ArgumentException("Hash must be at least 6 bytes.", nameof(hashBytes));
        }

        var hex = Convert.ToHexString(hashBytes[..6]);
        return $"{hex[..4]}-{hex[4..8]}-{hex[8..12]}";
    }

    public static string NormalizeDeviceId(string deviceId)
    {
        return new string(deviceId.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// Padding is removed and '+' and '/' become '-' and '_', so no encoded part contains the dot
    /// used as the key separator.
    /// </summary>
    private static string Base64UrlEncode(byte[] data)
    {
        return Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static byte[] Base64UrlDecode(string input)
    {
        var base64 = input.Replace('-', '+').Replace('_', '/');
        // Restores the padding removed by Base64UrlEncode: remainder 2 gets "==", 3 gets "=", 0
        // none; for example, 1 byte encodes to 2 characters and gets "==" back.
        switch (base64.Length % 4)
        {
            case 2:
                base64 += "==";
                break;
            case 3:
                base64 += "=";
                break;
        }

        return Convert.FromBase64String(base64);
    }
}
