/*
 * Carries the outcome of an activation attempt and its resulting status.
 */
namespace ScnShot.Core.Licensing;

public sealed record LicenseActivationResult(
    bool IsSuccess,
    string Message,
    LicenseStatus? Status = null);
