/*
 * Decides this device's licensing state from values kept in a secure token store. GetCurrentStatus
 * first checks the stored licence token with LicenseKeyCodec against the public key, the device id
 * and the current time. If that fails and a trial length is set, it works out the trial window
 * from a saved start time, and otherwise it reports the device as unlicensed. TryActivate writes a
 * key to the store only after the same check passes, and ClearLicense removes it again. Every time
 * comparison uses the injected clock.
 */
using ScnShot.Core.Platform;

namespace ScnShot.Core.Licensing;

/// <summary>
/// Offline-first ILicenseService: reads the locally activated key from ISecureTokenStore,
/// verifies it against the public key + current device id,
/// and surfaces an (optional) finite local trial.
/// </summary>
public sealed class OfflineLicenseService : ILicenseService
{
    public string DeviceId { get; }

    private const string LicenseTokenName = "license.dat";
    private const string TrialStartTokenName = "trial.dat";

    private readonly ISecureTokenStore _tokenStore;
    private readonly string _publicKeyPem;
    private readonly int _trialDays;
    private readonly Func<DateTimeOffset> _clock;

    public OfflineLicenseService(
        IMachineIdProvider machineIdProvider,
        ISecureTokenStore tokenStore,
        string publicKeyPem,
        int trialDays = 0,
        Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(machineIdProvider);
        ArgumentNullException.ThrowIfNull(tokenStore);
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKeyPem);

        _tokenStore = tokenStore;
        _publicKeyPem = publicKeyPem;
        // A negative trial length is clamped to 0, which turns the trial branch off.
        _trialDays = Math.Max(0, trialDays);
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // The device id is read once here and reused for every verification and every status this
        // instance returns.
        DeviceId = machineIdProvider.GetDeviceId();
    }

    public LicenseStatus GetCurrentStatus()
    {
        var now = _clock();
        var token = _tokenStore.ReadToken(LicenseTokenName);

        // The check also needs a non-null payload, so a result that verifies but carries no
        // payload still falls through to the trial path.
        if (!string.IsNullOrWhiteSpace(token) &&
            LicenseKeyCodec.TryVerify(token, _publicKeyPem, DeviceId, out var payload, out _, now) &&
            payload is not null)
        {
            return new LicenseStatus(
                IsActive: true,
                Tier: payload.Tier,
                Holder: payload.Holder,
                DeviceId: DeviceId,
                ExpiresAt: payload.ExpiresAt);
        }

        if (_trialDays > 0)
        {
            // The first status check that reaches this point with no valid licence records the
            // trial start, so the trial clock starts then, not when the service is built.
            var trialStart = GetOrInitializeTrialStart(now);
            var trialEnd = trialStart.AddDays(_trialDays);
            if (now <= trialEnd)
            {
                // For example, with 14 trial days and now 3.5 days after the start, 10.5 days
                // remain and the ceiling gives 11. At exactly trialEnd the raw value is 0, so the
                // floor of 1 still shows one day.
                var daysLeft = Math.Max(1, (int)Math.Ceiling((trialEnd - now).TotalDays));
                return new LicenseStatus(
                    IsActive: true,
                    Tier: LicenseTier.Trial,
                    Holder: null,
                    DeviceId: DeviceId,
                    ExpiresAt: trialEnd,
                    TrialDaysRemaining: daysLeft);
            }
        }

        return new LicenseStatus(
            IsActive: false,
            Tier: LicenseTier.Unlicensed,
            Holder: null,
            DeviceId: DeviceId);
    }

    public LicenseActivationResult TryActivate(string licenseKey)
    {
        var now = _clock();
        if (!LicenseKeyCodec.TryVerify(licenseKey, _publicKeyPem, DeviceId, out var payload, out var reason, now) ||
            payload is null)
        {
            // The codec's reason becomes the message, and nothing is written, so any licence
            // already stored stays in place.
            return new LicenseActivationResult(false, reason);
        }

        // All whitespace is removed before storing, so a key pasted with line breaks is saved as
        // one line. GetCurrentStatus later checks this stripped form.
        var cleaned = new string(licenseKey.Where(c => !char.IsWhiteSpace(c)).ToArray());
        _tokenStore.WriteToken(LicenseTokenName, cleaned);

        var status = new LicenseStatus(
            IsActive: true,
            Tier: payload.Tier,
            Holder: payload.Holder,
            DeviceId: DeviceId,
            ExpiresAt: payload.ExpiresAt);

        return new LicenseActivationResult(true, $"✓ {status.SummaryText}", status);
    }

    /// <summary>
    /// Only the licence token is deleted. The trial start is kept, so clearing a licence does not
    /// restart the trial.
    /// </summary>
    public void ClearLicense()
        => _tokenStore.DeleteToken(LicenseTokenName);

    private DateTimeOffset GetOrInitializeTrialStart(DateTimeOffset now)
    {
        var existing = _tokenStore.ReadToken(TrialStartTokenName);
        if (!string.IsNullOrWhiteSpace(existing) &&
            DateTimeOffset.TryParse(existing, out var start))
        {
            return start;
        }

        // A missing or unparseable value is replaced with the current time in round-trip format,
        // so a corrupted entry starts a fresh trial.
        _tokenStore.WriteToken(TrialStartTokenName, now.ToString("O"));
        return now;
    }
}
