// Stand-in for the VPN service's REST API that BelreVan's DravirioAPI calls
// (https://<ApiServerAddress>/RESTF-1.0.3/rest/api/...), which cannot be had here. A small HTTPS
// server for loopback use: accounts, servers and the shadow server come from data.json beside it;
// a sign-in is checked by email and the NTLM hash of the password. As the sign-in and billing side
// it answers every account as unpaid (subscription expired, error_code 3). Only a test's own call
// to POST /stub/paid, open when started with --allow-test-payments, makes an account paid.
//
//   dotnet DravirioApi.dll --urls https://127.0.0.1:8443 --cert cert.pem --key key.pem [--data data.json] [--allow-test-payments]
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var certificate = X509Certificate2.CreateFromPemFile(builder.Configuration["cert"], builder.Configuration["key"]);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var data = JsonNode.Parse(File.ReadAllText(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json")));
var accounts = data["accounts"].AsArray().Select(a => a.AsObject()).ToList();
// Paid-until dates made by tests, and each account's data usage as it stands now.
var paidUntil = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
var usage = new ConcurrentDictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
foreach (var account in accounts)
    usage[(string)account["email"]] = new JsonObject { ["error"] = false, ["error_code"] = 0, ["rad_usage"] = (long)account["rad_usage"], ["total_usage"] = (long)account["total_usage"], ["data_quota"] = (long)account["data_quota"] };

const string Api = "/RESTF-1.0.3/rest/api";

// The account whose email and password hash the request carries, or null.
JsonObject SignedIn(HttpRequest request) => accounts.FirstOrDefault(a =>
    string.Equals((string)a["email"], request.Query["email"], StringComparison.OrdinalIgnoreCase) &&
    string.Equals((string)a["ntlm"], request.Query["password"], StringComparison.OrdinalIgnoreCase));

IResult WrongCredentials() => Results.Json(new { error = true, error_code = 1, message = "Incorrect email or password" }, statusCode: 401);

app.MapGet(Api + "/authentication", (HttpRequest request) =>
{
    var account = SignedIn(request);
    if (account == null) return WrongCredentials();
    if (!(bool)account["activated"])
        return Results.Json(new { error = true, error_code = 4, message = "Account not activated" }, statusCode: 401);

    var email = (string)account["email"];
    var paid = paidUntil.TryGetValue(email, out var until) && until > DateTime.UtcNow;
    var left = paid ? until - DateTime.UtcNow : TimeSpan.Zero;
    return Results.Json(new
    {
        error_code = paid ? 0 : 3,
        expiry_date = paid ? until : (DateTime)account["expiry_date"],
        expiry_date_in_days = (int)left.TotalDays,
        expiry_date_in_hours = (int)left.TotalHours,
        plan_Name = (string)account["plan_name"],
        plan_key = (string)account["plan_key"],
    });
});

app.MapGet(Api + "/servers", (HttpRequest request) => SignedIn(request) == null ? WrongCredentials() : Results.Text(data["servers"].ToJsonString(), "application/json"));

app.MapGet(Api + "/shadow_proxy", (HttpRequest request) => SignedIn(request) == null ? WrongCredentials() : Results.Text(data["shadow_servers"].ToJsonString(), "application/json"));

app.MapGet(Api + "/remote_address", (HttpContext context) => SignedIn(context.Request) == null
    ? WrongCredentials()
    : Results.Json(new { remote_address = context.Connection.RemoteIpAddress?.MapToIPv4().ToString() }));

app.MapGet(Api + "/data_usage", (HttpRequest request) =>
{
    var account = SignedIn(request);
    return account == null ? WrongCredentials() : Results.Text(usage[(string)account["email"]].ToJsonString(), "application/json");
});

app.MapGet(Api + "/check_updates", (HttpRequest request) =>
{
    if (SignedIn(request) == null) return WrongCredentials();
    var newest = (string)data["newest_version"];
    var newer = Version.TryParse(request.Query["ver"], out var sent) && sent < Version.Parse(newest);
    return Results.Json(new { update_available = newer, version = newest, link = (string)data["download_link"] });
});

// The OpenVPN profile of one server and transport, as the config URLs in the server list name it.
app.MapGet(Api + "/config/{id:int}/{protocol}", (int id, string protocol) =>
{
    var server = data["servers"].AsArray().FirstOrDefault(s => (int)s["id"] == id);
    var udp = protocol.Equals("udp", StringComparison.OrdinalIgnoreCase);
    if (server == null || !udp && !protocol.Equals("tcp", StringComparison.OrdinalIgnoreCase)) return Results.NotFound();
    return Results.Text(string.Join("\n", "client", "dev tun", udp ? "proto udp" : "proto tcp-client",
        $"remote {(string)server["address"]} {(udp ? 1194 : 443)}", "resolv-retry infinite", "nobind", "persist-key",
        "persist-tun", "auth-user-pass", "remote-cert-tls server", "cipher AES-256-GCM", "verb 3"));
});

if (args.Contains("--allow-test-payments"))
{
    app.MapPost("/stub/paid", (string email, DateTime until) =>
    {
        if (!accounts.Any(a => string.Equals((string)a["email"], email, StringComparison.OrdinalIgnoreCase))) return Results.NotFound();
        paidUntil[email] = until.ToUniversalTime();
        return Results.Ok();
    });
}

app.Run();
