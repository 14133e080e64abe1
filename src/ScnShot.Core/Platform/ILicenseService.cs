/*
 * Exposes the device id and current license status, and activates or clears a license key.
 */
using ScnShot.Core.Licensing;

namespace ScnShot.Core.Platform;

public interface ILicenseService
{
    string DeviceId { get; }
    LicenseStatus GetCurrentStatus();
    LicenseActivationResult TryActivate(string licenseKey);
    void ClearLicense();
}
