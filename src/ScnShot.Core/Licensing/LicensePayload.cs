/*
 * Fields signed into a license key: holder, device, tier, issue and expiry.
 */
using System;

namespace ScnShot.Core.Licensing;

public sealed record LicensePayload(
    string Holder,
    string DeviceId,
    LicenseTier Tier,
    DateTimeOffset IssuedAt,
    DateTimeOffset? ExpiresAt = null);
