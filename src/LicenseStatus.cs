/*
 * Immutable license state record whose two factories build the unlicensed evaluation state and the
 * licensed, expiring trial state.
 */
using System;

namespace DOCXCompare;

public sealed record LicenseStatus(
    bool IsLicensed,
    string Plan,
    DateTime? ExpiresUtc,
    string Reason,
    DateTime? NextRenewalUtc = null)
{
    public bool IsTrial { get; init; }

    /// <summary>
    /// Evaluation / no valid license.
    /// </summary>
    public static LicenseStatus Evaluation(string reason = "No active subscription")
    {
        // Evaluation is unlicensed, with no expiry or renewal date.
        return new LicenseStatus(false, "Evaluation", default, reason);
    }

    public static LicenseStatus Trial(DateTime endsUtc)
    {
        // A trial counts as licensed; IsTrial is set by initializer because the constructor has no
        // parameter for it.
        return new LicenseStatus(
            true,
            "Trial",
            endsUtc,
            "Free trial",
            default) { IsTrial = true };
    }
}
