/*
 * Works out the app's license state from the cached token file. It reads the token, checks its
 * signature against the embedded public key, then checks the expiry plus grace days and that the
 * token is bound to this installation. A token that is missing, unreadable, invalid, expired or
 * for another install falls back to a trial lasting TrialDays from install creation, and after
 * that to evaluation mode.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DOCXCompare
{
    public static class LicenseStore
    {
        // Embedded license public key (the private key lives on the server).
        private const string LicensePublicKey =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAErNy2Y0VIEJbg5H/VXKdfbwVbkevtwb6cBE3b1sy7F3iDntw9ERF4us9n35hdT5EIc4oA6uDtCKgm/jSzabXxYA==";

        public const int TrialDays = 14;

        private static readonly JsonSerializerOptions Json =
            new() { PropertyNameCaseInsensitive = true };

        private sealed record CachedLicense(string Token);

        /// <summary>Eval / trial fallback: trial until TrialDays after install, then evaluation.</summary>
        private static LicenseStatus EvalOrTrial(string reason = "No active subscription")
        {
            // If the install record can't be read or created, no trial is granted and evaluation
            // is returned with the given reason.
            try
            {
                // For example, an install created on day 0 gets expiry on day 14. The comparison
                // is strict, so at that exact moment evaluation applies.
                DateTime expiry = InstallStore.GetOrCreate().CreatedUtc
                                      .AddDays(TrialDays);
                if (DateTime.UtcNow < expiry)
                    return LicenseStatus.Trial(expiry);
            }
            catch { /* fall through to evaluation */ }
            return LicenseStatus.Evaluation(reason);
        }

        public static LicenseStatus GetStatus()
        {
            try
            {
                if (!File.Exists(AppPaths.LicenseFile))
                    return EvalOrTrial();

                string json = File.ReadAllText(AppPaths.LicenseFile);
                var cached = JsonSerializer.Deserialize<CachedLicense>(json, Json);
                // The null-conditional also covers a file holding JSON null or no token property.
                if (string.IsNullOrWhiteSpace(cached?.Token))
                    return EvalOrTrial();

                LicensePayload? payload = LicenseToken.Verify(cached.Token, LicensePublicKey);
                if (payload is null)
                    return EvalOrTrial("License signature invalid");

                // For example, with ExpiresUtc on day 30 and GraceDays 7, day 32 gives the
                // offline-grace label and day 38 counts as expired.
                var now = DateTimeOffset.UtcNow;

                // Hard expiry = ExpiresUtc + GraceDays (subscription grace window).
                if (now > payload.ExpiresUtc.AddDays(payload.GraceDays))
                    return EvalOrTrial("Subscription expired");

                // License must be bound to THIS installation.
                InstallInfo inst = InstallStore.GetOrCreate();
                if (!string.Equals(payload.InstallId, inst.InstallId,
                                   StringComparison.OrdinalIgnoreCase))
                    return EvalOrTrial("License is for a different installation");

                // Up to ExpiresUtc -> Active;
                // past ExpiresUtc but inside grace -> still Active (offline grace).
                string label = now <= payload.ExpiresUtc
                    ? "Active"
                    : "Active (offline grace)";
                // The reported expiry is ExpiresUtc itself, not including the grace days.
                return new LicenseStatus(true, payload.Plan,
                                         payload.ExpiresUtc.UtcDateTime, label,
                                         payload.NextBillingUtc?.UtcDateTime);
            }
            catch
            {
                // Malformed JSON or file errors land here with the default reason, so a trial may
                // still apply.
                return EvalOrTrial();
            }
        }
    }
}
