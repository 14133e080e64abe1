/*
 * Enumerates the kinds of license a user can hold, including none.
 */
namespace ScnShot.Core.Licensing;

public enum LicenseTier
{
    Unlicensed,
    Trial,
    Lifetime,
    Subscription,
}
