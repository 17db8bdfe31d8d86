// Stand-in for the program's own account, licence, payment and update server, which cannot be had
// here. It answers only the endpoints GameVoiceCN calls, in the shapes of the client's reply
// records, on https://localhost:5443 (the address in the shipped gamevoice-server.json), and keeps
// everything in memory. Sign-in works; the licence always refuses, so recognition, metering, key
// redemption and activation are refused; payments list packages and orders stay unpaid; updates
// come from the updates/ folder; the rest is answered and recorded on the console.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CommercialServer;

const int Port = 5443;
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
string certificateNote = "ASP.NET Core development certificate";
X509Certificate2 certificate = DevelopmentCertificate() ?? LocalCertificate(out certificateNote);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(Port, listen => listen.UseHttps(certificate)));
var app = builder.Build();

string root = app.Environment.ContentRootPath;
var accounts = new Accounts();
var payments = new Payments();
var updates = new Updates(Path.Combine(root, "updates"), File.ReadAllText(Path.Combine(root, "update-signing-key.pem")));
const string Api = "/api/v1/";

void Record(string kind, string detail) =>
    Console.WriteLine($"[recorded {DateTimeOffset.Now:HH:mm:ss}] {kind}: {detail}");

IResult Authorized(HttpRequest request, Func<Session, IResult> answer) =>
    accounts.Authenticate(request) is { } session ? answer(session) : Results.Unauthorized();

// Licence refusal, the same for every paid feature.
object Meter(string reason) => new
{
    active = false, sessionId = "", remainingSeconds = 0L, serverTime = DateTimeOffset.UtcNow, reason,
    balance = (object?)null, personalVoiceGrant = (object?)null
};
object LocalPolicy() => new
{
    sentenceSilenceMs = 700, maxSentenceDurationMs = 15000, vadSensitivity = "medium", sampleRate = 16000,
    preHoldMilliseconds = 300, tailMilliseconds = 300
};

// Account
app.MapPost(Api + "account/email/challenge", (ChallengeRequest body) =>
    Results.Json(body.Purpose is "register" or "reset_password"
        ? accounts.BeginChallenge(body.Email, body.Purpose) : Accounts.Failure("invalid_request")));
app.MapPost(Api + "account/register", (RegisterRequest body) =>
    Results.Json(accounts.Register(body.ChallengeId, body.Code, body.Password)));
app.MapPost(Api + "account/login", (LoginRequest body) => Results.Json(accounts.Login(body.Email, body.Password)));
app.MapPost(Api + "account/password/reset", (ResetRequest body) =>
    Results.Json(accounts.ResetPassword(body.ChallengeId, body.Code, body.NewPassword)));
app.MapPost(Api + "account/refresh", (RefreshRequest body) =>
    accounts.Refresh(body.RefreshToken) is { } reply ? Results.Json(reply) : Results.Unauthorized());
app.MapPost(Api + "account/logout", (HttpRequest request) => Authorized(request, session =>
{
    accounts.Logout(session);
    return Results.Json(new { success = true });
}));
app.MapGet(Api + "account/me", (HttpRequest request) => Authorized(request, session =>
    Results.Json(new { accountId = session.AccountId, email = accounts.Get(session.AccountId)?.Email })));
app.MapPost(Api + "account/email/change/begin", (HttpRequest request, EmailChangeBegin body) => Authorized(request, session =>
    Results.Json(accounts.BeginChallenge(body.NewEmail, "change_email", session.AccountId))));
app.MapPost(Api + "account/email/change/complete", (HttpRequest request, EmailChangeComplete body) => Authorized(request, session =>
    Results.Json(accounts.CompleteEmailChange(session, body.NewChallengeId, body.NewCode))));
app.MapGet(Api + "account/purchase", () => Results.Json(new
{
    instructions = "这是本机的替身服务器，不出售时长，订单不会到账。", contactUrl = (string?)null, enabled = true,
    updatedAt = DateTimeOffset.UtcNow
}));
app.MapPost(Api + "account/redeem", (HttpRequest request, JsonElement body) => Authorized(request, session =>
{
    Record("redeem refused", $"account {session.AccountId}");
    return Results.Json(new { success = false, remainingSeconds = 0L, error = "invalid_key" });
}));

// Licence and runtime: always refused.
app.MapGet(Api + "licenses/status", (HttpRequest request) => Authorized(request, _ => Results.Json(new
{
    valid = false, remainingSeconds = 0L, status = "inactive", serverTime = DateTimeOffset.UtcNow,
    features = Array.Empty<string>(), balance = (object?)null
})));
app.MapPost(Api + "licenses/activate", (JsonElement body) =>
{
    Record("activation refused", body.TryGetProperty("deviceName", out JsonElement name) ? name.ToString() : "");
    return Results.Json(new
    {
        success = false, deviceToken = "", remainingSeconds = 0L, status = "invalid_key", serverTime = DateTimeOffset.UtcNow,
        features = Array.Empty<string>()
    });
});
app.MapPost(Api + "runtime/prepare", (HttpRequest request) => Authorized(request, session =>
{
    Record("runtime refused", $"account {session.AccountId}");
    return Results.Json(new
    {
        success = false, runtimeId = (string?)null, configVersion = 1L, remainingSeconds = 0L, localPolicy = LocalPolicy(),
        serverTime = DateTimeOffset.UtcNow, reason = "no_balance"
    });
}));
app.MapPost(Api + "runtime/{id}/activate", (HttpRequest request, string id) =>
    Authorized(request, _ => Results.Json(Meter("license_inactive"))));
app.MapPost(Api + "runtime/{id}/heartbeat", (HttpRequest request, string id) =>
    Authorized(request, _ => Results.Json(Meter("license_inactive"))));
app.MapPost(Api + "metering/stop", (HttpRequest request, JsonElement body) => Authorized(request, session =>
{
    Record("metering stop", $"account {session.AccountId}: {body}");
    return Results.Json(Meter("stopped"));
}));
foreach (string refused in new[] { "runtime/{id}/credentials/refresh", "tts/credential" })
    app.MapPost(Api + refused, (HttpRequest request) => Authorized(request, _ => Results.StatusCode(403)));
foreach (string refused in new[] { "client/glossary-manifest/{game}", "client/glossary-resources/{game}/{version}/{language}" })
    app.MapGet(Api + refused, (HttpRequest request) => Authorized(request, _ => Results.StatusCode(403)));

// Payments: listed, never paid.
app.MapGet(Api + "account/payment-products", (HttpRequest request) =>
    Authorized(request, _ => Results.Json(Payments.ManualProducts())));
app.MapPost(Api + "account/payment-orders", (HttpRequest request, PackageRequest body) => Authorized(request, session =>
    payments.Create(session.AccountId, body.PackageId, "manual", "qr") is { } order
        ? Results.Json(Payments.Manual(order)) : Results.BadRequest()));
app.MapGet(Api + "account/payment-orders/{id}", (HttpRequest request, string id) => Authorized(request, session =>
    payments.Find(session.AccountId, id, "manual") is { } order ? Results.Json(Payments.Manual(order)) : Results.NotFound()));
app.MapGet(Api + "account/payment-orders/{id}/qr", (HttpRequest request, string id) =>
    Authorized(request, _ => Results.NotFound()));
app.MapPost(Api + "account/payment-orders/{id}/claimed-paid", (HttpRequest request, string id) => Authorized(request, session =>
{
    if (payments.Find(session.AccountId, id, "manual") is null) return Results.NotFound();
    Record("payment claimed", $"order {id}, account {session.AccountId}; stays unpaid");
    return Results.Json(new { success = true });
}));
app.MapGet(Api + "account/jianpay/products", (HttpRequest request) =>
    Authorized(request, _ => Results.Json(Payments.OnlineProducts())));
app.MapPost(Api + "account/jianpay/orders", (HttpRequest request, PackageRequest body) => Authorized(request, session =>
    payments.Create(session.AccountId, body.PackageId, "online", body.PayMethod ?? "wx", body.QuoteId) is { } order
        ? Results.Json(Payments.Online(order)) : Results.BadRequest()));
app.MapGet(Api + "account/jianpay/orders/{id}", (HttpRequest request, string id) => Authorized(request, session =>
    payments.Find(session.AccountId, id, "online") is { } order ? Results.Json(Payments.Online(order)) : Results.NotFound()));
app.MapPost(Api + "account/monthly/quote", (HttpRequest request, PackageRequest body) => Authorized(request, session =>
    payments.Quote(session.AccountId, body.PackageId) is { } quote ? Results.Json(quote) : Results.BadRequest()));
app.MapGet(Api + "account/monthly/pending-order", (HttpRequest request) => Authorized(request, session =>
    payments.PendingMonthly(session.AccountId) is { } order ? Results.Json(Payments.Online(order)) : Results.NoContent()));

// Updates
app.MapGet(Api + "updates/latest", () => updates.Manifest() is { } manifest ? Results.Json(manifest) : Results.NoContent());
app.MapGet("/" + Updates.PackagePath, () => File.Exists(updates.Package)
    ? Results.File(updates.Package, "application/zip", "package.zip", File.GetLastWriteTimeUtc(updates.Package),
        enableRangeProcessing: true)
    : Results.NotFound());

// Configuration, voices and reports: answered and recorded.
app.MapGet(Api + "client/bootstrap", (HttpRequest request) => Authorized(request, _ => Results.Json(new
{
    configVersion = 1L,
    games = new[] { new { id = "valorant", name = "VALORANT" } },
    languages = new[] { new { id = "en", name = "英语" }, new { id = "ja", name = "日语" }, new { id = "ko", name = "韩语" },
        new { id = "zh", name = "中文" } },
    translationStyles = new[] { new { id = "casual", name = "口语" }, new { id = "polite", name = "礼貌" } },
    features = Array.Empty<string>(), localPolicy = LocalPolicy(), serverTime = DateTimeOffset.UtcNow
})));
app.MapGet(Api + "tts/voices", (HttpRequest request) => Authorized(request, _ => Results.Json(Array.Empty<object>())));
app.MapGet(Api + "tts/voice-previews", (HttpRequest request) => Authorized(request, _ => Results.NotFound()));
app.MapPost(Api + "usage/events", (HttpRequest request, JsonElement body) => Authorized(request, session =>
{
    string? id = body.TryGetProperty("usageEventId", out JsonElement value) ? value.GetString() : null;
    Record("usage event", $"account {session.AccountId}: {body}");
    return Results.Json(new { recorded = id is not null, usageEventId = id });
}));
app.MapPost(Api + "diagnostics/errors", (JsonElement body) =>
{
    Record("error report", body.ToString());
    return Results.Json(new { id = Guid.NewGuid().ToString("N") });
});
app.MapPost(Api + "diagnostics/bundle", async (HttpRequest request) =>
{
    IFormCollection form = await request.ReadFormAsync();
    string id = Guid.NewGuid().ToString("N");
    Record("diagnostic bundle", $"{id}: " + string.Join(", ", form.Files.Select(file => $"{file.FileName} {file.Length} bytes")
        .Concat(form.Select(field => $"{field.Key}={field.Value}"))));
    return Results.Json(new { id });
});
app.MapPost(Api + "caption-feedback", (HttpRequest request, JsonElement body) => Authorized(request, session =>
{
    Record("caption feedback", $"account {session.AccountId}: {body.GetRawText().Length} characters");
    return Results.Json(new { id = Guid.NewGuid().ToString("N") });
}));
app.MapFallback((HttpRequest request) =>
{
    Record("not served", $"{request.Method} {request.Path}");
    return Results.NotFound(new { error = "not_served_by_stand_in" });
});

Console.WriteLine($"Commercial server stand-in on https://localhost:{Port}; {certificateNote}");
app.Run();

// The ASP.NET Core development certificate, when one is installed (`dotnet dev-certs https`).
X509Certificate2? DevelopmentCertificate()
{
    using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
    store.Open(OpenFlags.ReadOnly);
    X509Certificate2? found = store.Certificates
        .Find(X509FindType.FindByExtension, "1.3.6.1.4.1.311.84.1.1", validOnly: false)
        .Where(candidate => candidate.HasPrivateKey && candidate.NotBefore <= DateTime.Now && candidate.NotAfter > DateTime.Now)
        .MaxBy(candidate => candidate.NotAfter);
    return found;
}

// Otherwise a self-signed localhost certificate, made once and kept beside the build output;
// its public part (localhost.cer) is what a client machine trusts.
X509Certificate2 LocalCertificate(out string note)
{
    string pfx = Path.Combine(AppContext.BaseDirectory, "localhost.pfx");
    string cer = Path.Combine(AppContext.BaseDirectory, "localhost.cer");
    if (File.Exists(pfx))
    {
        X509Certificate2 saved = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
        if (saved.NotAfter > DateTime.Now.AddDays(1))
        {
            note = "self-signed certificate " + cer;
            return saved;
        }
    }
    using RSA key = RSA.Create(2048);
    var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    names.AddIpAddress(IPAddress.Loopback);
    names.AddIpAddress(IPAddress.IPv6Loopback);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    byte[] exported = created.Export(X509ContentType.Pfx);
    File.WriteAllBytes(pfx, exported);
    File.WriteAllText(cer, created.ExportCertificatePem());
    note = "self-signed certificate " + cer;
    return X509CertificateLoader.LoadPkcs12(exported, null);
}

internal sealed record ChallengeRequest(string? Email, string? Purpose);
internal sealed record RegisterRequest(string? ChallengeId, string? Code, string? Password);
internal sealed record LoginRequest(string? Email, string? Password);
internal sealed record ResetRequest(string? ChallengeId, string? Code, string? NewPassword);
internal sealed record RefreshRequest(string? RefreshToken);
internal sealed record EmailChangeBegin(string? NewEmail);
internal sealed record EmailChangeComplete(string? NewChallengeId, string? NewCode);
internal sealed record PackageRequest(long PackageId, string? PayMethod, string? QuoteId);
