/*
 * Immutable record of license fields; NextBillingUtc is null when omitted.
 */
using System;

namespace DOCXCompare;

public sealed record LicensePayload(
    string InstallId,
    string Plan,
    DateTimeOffset ExpiresUtc,
    DateTimeOffset IssuedUtc,
    int GraceDays,
    DateTimeOffset? NextBillingUtc = null);
