using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DOCXCompare
{
    /// <summary>
    /// Every method catches all exceptions and reports failure as null or false, so callers cannot
    /// tell a network error, timeout or malformed reply from a refusal by the server.
    /// </summary>
    internal static class LicenseClient
    {
        // Shared client & options.
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(12)
        };
        /// <summary>
        /// Matching is case-insensitive, so camelCase keys in replies bind to the PascalCase record
        /// parameters.
        /// </summary>
        private static readonly JsonSerializerOptions Json =
            new() { PropertyNameCaseInsensitive = true };

        private sealed record StartResp(string Token, string Url);

        public sealed record SubscriptionInfo(
            bool HasSubscription,
            string Status,
            bool Active,
            string PlanId,
            string Email,
            DateTimeOffset? NextBillingUtc,
            string SubscriptionId);

        private sealed record LicenseResp(bool Licensed, string Token);

        // ---------- Checkout URL (hosted PayPal page) ----------
        public static async Task<string> StartCheckoutAsync(string installId,
                                                            CancellationToken ct = default)
        {
            try
            {
                // The server ties the subscription to THIS installation's id
                // so the license stays bound.
                string body = JsonSerializer.Serialize(new { installId = installId });
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var resp = await Http.PostAsync(
                    $"{LicensingConfig.ApiBaseUrl}/checkout/start", content, ct);
                if (!resp.IsSuccessStatusCode) return null;

                string json = await resp.Content.ReadAsStringAsync(ct);
                var data = JsonSerializer.Deserialize<StartResp>(json, Json);
                // A missing or blank URL is reported as null, the same value as every other
                // failure.
                return string.IsNullOrWhiteSpace(data?.Url) ? null : data!.Url;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Asks the server whether a license now exists for this install
        /// (e.g. after checkout) and caches it. Returns true if one was
        /// saved. Best-effort.
        /// </summary>
        public static async Task<bool> RefreshLicenseAsync(string installId,
                                                           CancellationToken ct = default)
        {
            try
            {
                string url = $"{LicensingConfig.ApiBaseUrl}/license?installId="
                             + Uri.EscapeDataString(installId);
                // GetStringAsync throws on a non-success status, and the catch turns that into
                // false, so no explicit status check is needed here.
                string json = await Http.GetStringAsync(url, ct);

                var data = JsonSerializer.Deserialize<LicenseResp>(json, Json);
                if (data is null || !data.Licensed || string.IsNullOrWhiteSpace(data.Token))
                    return false;

                // This is needed on first run before the write and does nothing if the folder
                // already exists.
                Directory.CreateDirectory(AppPaths.AppDataDir);
                // This overwrites any cached license with {"token": ...}, the shape LicenseStore
                // reads back. The token is not verified here; its signature is checked only when
                // it is read.
                File.WriteAllText(AppPaths.LicenseFile,
                    JsonSerializer.Serialize(new { token = data.Token }));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Redeems a redemption code server-side, then caches the resulting
        /// install-bound license token — exactly like RefreshLicenseAsync. Returns
        /// true if the code gave this install an active license.
        /// </summary>
        public static async Task<bool> RedeemCodeAsync(string installId, string code,
                                                        CancellationToken ct = default)
        {
            try
            {
                string body = JsonSerializer.Serialize(new { installId = installId, code = code });
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var resp = await Http.PostAsync(
                    $"{LicensingConfig.ApiBaseUrl}/redeem", content, ct);
                if (!resp.IsSuccessStatusCode) return false;

                string json = await resp.Content.ReadAsStringAsync(ct);
                var data = JsonSerializer.Deserialize<LicenseResp>(json, Json);
                // A 2xx reply with Licensed false or an empty token still counts as failure, and
                // the existing license file is left untouched.
                if (data is null || !data.Licensed || string.IsNullOrWhiteSpace(data.Token))
                    return false;

                Directory.CreateDirectory(AppPaths.AppDataDir);
                File.WriteAllText(AppPaths.LicenseFile,
                    JsonSerializer.Serialize(new { token = data.Token }));
                return true;
            }
            catch
            {
                return false;
            }
        }

        // ---------- Subscription status / cancel (PayPal) ----------
        /// <summary>Live subscription status for this install. Null on any failure (caller falls back to cached state).</summary>
        public static async Task<SubscriptionInfo?> GetSubscriptionAsync(string installId, CancellationToken ct = default)
        {
            try
            {
                string url = $"{LicensingConfig.ApiBaseUrl}/subscription?installId=" + Uri.EscapeDataString(installId);
                string json = await Http.GetStringAsync(url, ct);
                // Fields missing from the reply take their default values, so a partial reply
                // reads as no active subscription rather than failing.
                return JsonSerializer.Deserialize<SubscriptionInfo>(json, Json);
            }
            catch { return null; }
        }

        /// <summary>Asks the server to cancel the subscription. True on success.</summary>
        public static async Task<bool> CancelSubscriptionAsync(string installId, CancellationToken ct = default)
        {
            try
            {
                string body = JsonSerializer.Serialize(new { installId = installId });
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var resp = await Http.PostAsync($"{LicensingConfig.ApiBaseUrl}/subscription/cancel", content, ct);
                // Only the status code decides success; the response body is never read.
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>PayPal environment reported BY THE SERVER ("sandbox" or "live"), or null if
        /// the server isn't reachable / doesn't report it.</summary>
        public static async Task<string?> GetEnvAsync(CancellationToken ct = default)
        {
            try
            {
                string json = await Http.GetStringAsync($"{LicensingConfig.ApiBaseUrl}/paypal/config", ct);
                using var doc = JsonDocument.Parse(json);
                // A non-string "env" value makes GetString throw, which the catch turns into null.
                return doc.RootElement.TryGetProperty("env", out var v) ? v.GetString() : null;
            }
            catch { return null; }
        }

        /// <summary>Asks the server to clear this install's subscription record. Best-effort.</summary>
        public static async Task<bool> TestClearAsync(string installId, CancellationToken ct = default)
        {
            try
            {
                string body = JsonSerializer.Serialize(new { installId = installId });
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var resp = await Http.PostAsync($"{LicensingConfig.ApiBaseUrl}/subscription/test-clear", content, ct);
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }
    }
}
