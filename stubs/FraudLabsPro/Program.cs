// A stand-in for the FraudLabs Pro service (not the real service): it answers, on this machine, the three calls
// the plugin's FraudLabsProClient makes, from transactions it keeps in memory.
//
// The scoring rules of the screen call:
// - a base of 5;
// - +50 when the IP is in a proxy network;
// - +30 when bill_country is sent and differs from the country the IP was located in;
// - +25 when the IP is in no listed network;
// - +15 when neither email_hash nor email_domain is sent;
// - at most 100.
// The status follows the vendor's bands: REJECT from 85, REVIEW from 60, APPROVE below.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

const string HostName = "api.fraudlabspro.com";
const int RejectFrom = 85;
const int ReviewFrom = 60;

var builder = WebApplication.CreateBuilder(args);
IConfigurationSection settings = builder.Configuration.GetSection("Vendor");
string apiKey = settings["ApiKey"] ?? throw new InvalidOperationException("Vendor:ApiKey is not set.");
Network[] networks = settings.GetSection("Networks").Get<Network[]>() ?? [];
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(
    IPAddress.Loopback,
    settings.GetValue<int>("Port"),
    listen => listen.UseHttps(CreateCertificate())));

var app = builder.Build();
var transactions = new ConcurrentDictionary<string, Transaction>(StringComparer.Ordinal);
var json = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

app.MapPost("/v2/order/screen", async (HttpRequest request) =>
{
    Dictionary<string, JsonElement> body = await ReadAsync(request);
    if (Text(body, "key") != apiKey)
    {
        return InvalidKey();
    }

    string? ip = Text(body, "ip");
    Network? network = networks.FirstOrDefault(candidate => ip?.StartsWith(candidate.Prefix, StringComparison.Ordinal) == true);
    int score = 5;
    score += network is null ? 25 : network.Proxy ? 50 : 0;
    if (Text(body, "bill_country") is { } country && network is not null
        && !string.Equals(country, network.Country, StringComparison.OrdinalIgnoreCase))
    {
        score += 30;
    }

    if (Text(body, "email_hash") is null && Text(body, "email_domain") is null)
    {
        score += 15;
    }

    score = Math.Min(score, 100);
    string status = score >= RejectFrom ? "REJECT" : score >= ReviewFrom ? "REVIEW" : "APPROVE";
    var transaction = new Transaction(Guid.NewGuid().ToString("N"), score, status);
    transactions[transaction.Id] = transaction;
    return Results.Json(
        new
        {
            fraudlabspro_id = transaction.Id,
            fraudlabspro_score = score,
            fraudlabspro_status = status,
            ip_geolocation = new { country_code = network?.Country, is_proxy = network?.Proxy ?? false },
        },
        json);
});

app.MapPost("/v2/order/feedback", async (HttpRequest request) =>
{
    Dictionary<string, JsonElement> body = await ReadAsync(request);
    if (Text(body, "key") != apiKey)
    {
        return InvalidKey();
    }

    if (!transactions.TryGetValue(Text(body, "id") ?? string.Empty, out Transaction? transaction))
    {
        return Error(10011, "Transaction not found.");
    }

    string? action = Text(body, "action");
    lock (transaction)
    {
        if (transaction.Action == action)
        {
            return action == "APPROVE"
                ? Error(10012, "Transaction already approved.")
                : Error(10013, "Transaction already rejected.");
        }

        transaction.Action = action;
    }

    return Results.Json(new { fraudlabspro_id = transaction.Id }, json);
});

app.MapGet("/v2/order/result", (string? key, string? id) =>
{
    if (key != apiKey)
    {
        return InvalidKey();
    }

    return transactions.TryGetValue(id ?? string.Empty, out Transaction? transaction)
        ? Results.Json(
            new
            {
                fraudlabspro_id = transaction.Id,
                fraudlabspro_score = transaction.Score,
                fraudlabspro_status = transaction.Status,
                action = transaction.Action,
            },
            json)
        : Error(10011, "Transaction not found.");
});

app.Run();

static async Task<Dictionary<string, JsonElement>> ReadAsync(HttpRequest request) =>
    await request.ReadFromJsonAsync<Dictionary<string, JsonElement>>() ?? [];

static string? Text(Dictionary<string, JsonElement> body, string name) =>
    body.TryGetValue(name, out JsonElement value) && value.ValueKind is JsonValueKind.String ? value.GetString() : null;

static IResult InvalidKey() => Error(10001, "Invalid API key.");

static IResult Error(int code, string message) =>
    Results.Json(new { error = new { error_code = code, error_message = message } });

// Made at each start, so no certificate file is shipped or downloaded.
static X509Certificate2 CreateCertificate()
{
    var request = new CertificateRequest($"CN={HostName}", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName(HostName);
    request.CertificateExtensions.Add(names.Build());
    return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
}

/// <summary>One network of the location table: an address prefix, its country and whether it is a proxy.</summary>
internal sealed record Network(string Prefix, string Country, bool Proxy);

/// <summary>One screened transaction and the feedback action recorded for it.</summary>
internal sealed class Transaction(string id, int score, string status)
{
    public string Id { get; } = id;

    public int Score { get; } = score;

    public string Status { get; } = status;

    public string? Action { get; set; }
}
