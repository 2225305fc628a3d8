// Stand-in for the licensing service, which cannot be had here. It answers every route the app's
// LicenseClient calls, in the shapes LicenseClient reads, and always refuses: it issues no licence
// token, knows no subscription and redeems no code. Start it with
//   dotnet run --project stubs/LicenseServer --urls http://127.0.0.1:5087
// and point the app at it with LICENSING_API_URL=http://127.0.0.1:5087.

var app = WebApplication.CreateBuilder(args).Build();

// No checkout can be started, so the app falls back to LicensingConfig.SubscribeUrl.
app.MapPost("/checkout/start", () => Results.Problem("Checkout is not available from this stand-in.", statusCode: 503));
app.MapGet("/checkout", (string? installId) => Results.Problem("Checkout is not available from this stand-in.", statusCode: 503));

app.MapGet("/license", (string? installId) => Results.Json(new { licensed = false }));
app.MapPost("/redeem", () => Results.Json(new { licensed = false }));

app.MapGet("/subscription", (string? installId) => Results.Json(new { hasSubscription = false }));
app.MapPost("/subscription/cancel", () => Results.NotFound(new { error = "No subscription to cancel." }));

// A stand-in is never live, so Settings shows its test tools.
app.MapGet("/paypal/config", () => Results.Json(new { env = "sandbox" }));
app.MapPost("/subscription/test-clear", () => Results.Ok());

app.Run();
