/*
 * Tests licensing: trial and evaluation states worked out from the install file's date, licence
 * tokens signed with throwaway P-256 keys, and LicenseClient against a local license server
 * process. Both classes share the "Per-user files" collection because they read and write the same
 * AppPaths files and must not run in parallel.
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace DOCXCompare.Tests;

[Collection("Per-user files")]
public sealed class LicenseTests
{
    private static readonly JsonSerializerOptions CamelCase = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Expiry lies thirty days ahead, so the payload is valid whenever the tests run.
    /// </summary>
    private static readonly LicensePayload Payload = new("install-1", "Pro", DateTimeOffset.UtcNow.AddDays(30), DateTimeOffset.UtcNow, 7);

    /// <summary>A token in the licence format, signed with the test's own key.</summary>
    private static string Sign(ECDsa key, LicensePayload payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, CamelCase);
        // A token is the base64url JSON payload, a dot, then the base64url ECDSA SHA-256 signature
        // over those same JSON bytes.
        return Base64Url.EncodeToString(bytes) + "." + Base64Url.EncodeToString(key.SignData(bytes, HashAlgorithmName.SHA256));
    }

    private static string PublicKey(ECDsa key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    private static void StartInstallation(DateTime createdUtc)
    {
        Directory.CreateDirectory(AppPaths.AppDataDir);
        // The install record is written with a chosen creation date and any licence file is
        // removed, so the status depends only on that date.
        File.WriteAllText(AppPaths.InstallFile, JsonSerializer.Serialize(new InstallInfo("install-1", createdUtc)));
        File.Delete(AppPaths.LicenseFile);
    }

    [Fact]
    public void FreshInstallationIsOnTrialForFourteenDaysFromItsDate()
    {
        File.Delete(AppPaths.InstallFile);
        File.Delete(AppPaths.LicenseFile);

        var status = LicenseStore.GetStatus();

        Assert.True(status.IsTrial);
        Assert.True(status.IsLicensed);
        // With no files present, GetStatus creates an installation, and the trial ends fourteen
        // days after its creation time.
        Assert.Equal(InstallStore.GetOrCreate().CreatedUtc.AddDays(14), status.ExpiresUtc);
    }

    [Fact]
    public void InstallationPastTheTrialWithNoLicenceIsEvaluation()
    {
        // Fifteen days back is one day past the fourteen-day trial.
        StartInstallation(DateTime.UtcNow.AddDays(-15));

        var status = LicenseStore.GetStatus();

        Assert.False(status.IsLicensed);
        Assert.False(status.IsTrial);
        Assert.Equal("Evaluation", status.Plan);
        Assert.Equal("No active subscription", status.Reason);
    }

    [Fact]
    public void LicenceSignedByAnotherKeyIsRefused()
    {
        StartInstallation(DateTime.UtcNow.AddDays(-15));
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The token is well formed but signed by a key the application does not hold, so it is
        // refused.
        File.WriteAllText(AppPaths.LicenseFile, JsonSerializer.Serialize(new { token = Sign(foreign, Payload) }));

        var status = LicenseStore.GetStatus();

        Assert.False(status.IsLicensed);
        Assert.Equal("License signature invalid", status.Reason);
    }

    [Fact]
    public void TokenVerifiesUnderItsOwnKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        Assert.Equal(Payload, LicenseToken.Verify(Sign(key, Payload), PublicKey(key)));
    }

    [Fact]
    public void AlteredForeignOrMalformedTokensAreRefused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var token = Sign(key, Payload);
        var signature = token[(token.IndexOf('.') + 1)..];
        // The payload is changed to Enterprise but keeps the original signature.
        var altered = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(Payload with { Plan = "Enterprise" }, CamelCase)) + "." + signature;

        Assert.Null(LicenseToken.Verify(altered, PublicKey(key)));
        Assert.Null(LicenseToken.Verify(token, PublicKey(other)));
        // Without its dot the token cannot be split into payload and signature, so it is refused.
        Assert.Null(LicenseToken.Verify(token.Replace(".", ""), PublicKey(key)));
    }

    [Fact]
    public void InstallationIsKeptAndAnUnreadableOneGivesEvaluation()
    {
        File.Delete(AppPaths.InstallFile);
        File.Delete(AppPaths.LicenseFile);
        var first = InstallStore.GetOrCreate();
        // A second call returns the same installation instead of making a new one.
        Assert.Equal(first, InstallStore.GetOrCreate());

        File.WriteAllText(AppPaths.InstallFile, "{ not json");
        var status = LicenseStore.GetStatus();

        Assert.False(status.IsLicensed);
        Assert.False(status.IsTrial);
        // An unreadable install file gives evaluation and is left unchanged, not replaced.
        Assert.Equal("{ not json", File.ReadAllText(AppPaths.InstallFile));
    }
}

/// <summary>LicenseClient against the licence-server stand-in from stubs/, on 127.0.0.1.</summary>
[Collection("Per-user files")]
public sealed class LicenseClientTests : IClassFixture<LicenseClientTests.StubServer>
{
    /// <summary>
    /// Each test's instance points LICENSING_API_URL at the local server.
    /// </summary>
    public LicenseClientTests(StubServer server) => Environment.SetEnvironmentVariable("LICENSING_API_URL", server.Url);

    [Fact]
    public async Task RefusingServerGivesNoLicenceAndNoCheckout()
    {
        File.Delete(AppPaths.LicenseFile);

        Assert.False(await LicenseClient.RedeemCodeAsync("install-1", "CODE-123"));
        Assert.False(await LicenseClient.RefreshLicenseAsync("install-1"));
        // A refused refresh writes no licence file.
        Assert.False(File.Exists(AppPaths.LicenseFile));
        Assert.Null(await LicenseClient.StartCheckoutAsync("install-1"));
    }

    public sealed class StubServer : IDisposable
    {
        private readonly Process _process;
        public string Url { get; }

        public StubServer()
        {
            // Port 0 makes the system choose a free port, which is read and released for the
            // server to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://127.0.0.1:{port}";

            // Built alongside the tests (the test project references it).
            var root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "LicenseServer"))) root = Path.GetDirectoryName(root)!;
            // The newest build of the server DLL is chosen when several build folders exist.
            var dll = Directory.GetFiles(Path.Combine(root, "stubs", "LicenseServer", "bin"), "LicenseServer.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            _process = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, "--urls", Url }, RedirectStandardOutput = true })!;
            _process.BeginOutputReadLine();

            using var http = new HttpClient();
            var waited = Stopwatch.StartNew();
            while (true)
            {
                // The server is polled every 200 ms until a configuration endpoint answers with
                // success; connection failures come wrapped in AggregateException because .Result
                // is used.
                try { if (http.GetAsync(Url + "/paypal/config").Result.IsSuccessStatusCode) return; }
                catch (AggregateException) { /* not listening yet */ }
                if (waited.Elapsed > TimeSpan.FromSeconds(60))
                {
                    // After sixty seconds the process is killed before the timeout is thrown, so
                    // no server is left running.
                    Dispose();
                    throw new TimeoutException("The licence-server stand-in did not start.");
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Kills the whole process tree, so nothing the server started keeps running after the
        /// tests.
        /// </summary>
        public void Dispose() => _process.Kill(entireProcessTree: true);
    }
}
