namespace DOCXCompare;

/// <summary>Where the licensing service is.</summary>
public static class LicensingConfig
{
    private const string DefaultApiBaseUrl = "https://licensing.sidetrack.app";

    /// <summary>
    /// The service's base address. LICENSING_API_URL replaces it when set, so a run can be pointed
    /// at another server, such as the stand-in in stubs/LicenseServer on 127.0.0.1.
    /// </summary>
    public static string ApiBaseUrl =>
        Environment.GetEnvironmentVariable("LICENSING_API_URL") is { Length: > 0 } url
            ? url.TrimEnd('/')
            : DefaultApiBaseUrl;

    /// <summary>The checkout page for this installation, used when the service hands back no checkout URL.</summary>
    public static string SubscribeUrl(string installId) =>
        $"{ApiBaseUrl}/checkout?installId={Uri.EscapeDataString(installId)}";
}
