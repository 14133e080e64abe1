/*
 * Describes the licensing state of one device and turns it into a display line. Whether the
 * licence is active, its tier and its optional expiry or trial data are read only through
 * SummaryText.
 */
using ScnShot.Core.Platform;

namespace ScnShot.Core.Licensing;

public sealed record LicenseStatus(
    bool IsActive,
    LicenseTier Tier,
    string? Holder,
    string DeviceId,
    DateTimeOffset? ExpiresAt = null,
    int? TrialDaysRemaining = null)
{
    /// <summary>
    /// Any inactive status, and an active Subscription without ExpiresAt or Trial without
    /// TrialDaysRemaining, falls back to "Activation required". For example, TrialDaysRemaining 1
    /// gives "Trial: 1 day left" and 3 gives "3 days left".
    /// </summary>
    public string SummaryText => IsActive
        ? Tier switch
        {
            LicenseTier.Lifetime =>
                string.IsNullOrWhiteSpace(Holder)
                    ? "Licensed (Lifetime)"
                    : $"Licensed to {Holder} (Lifetime)",

            LicenseTier.Subscription when ExpiresAt is not null =>
                $"Licensed to {Holder} (until {ExpiresAt.Value.ToLocalTime():MMM d, yyyy})",

            LicenseTier.Trial when TrialDaysRemaining is not null =>
                $"Trial: {TrialDaysRemaining.Value} day{(TrialDaysRemaining.Value is 1 ? "" : "s")} left",

            _ => "Activation required"
        }
        : "Activation required";
}
