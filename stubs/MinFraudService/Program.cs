// Stand-in for MaxMind's minFraud web service (score and insights), which cannot be reached here.
// It answers on 127.0.0.1 over HTTPS with a self-signed certificate for minfraud.maxmind.com, and
// computes each answer from the request and its own settings (appsettings.json, or the command line).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory,
});
var settings = builder.Configuration;
var certificate = MakeCertificate("minfraud.maxmind.com");
builder.WebHost.ConfigureKestrel(kestrel =>
    kestrel.Listen(IPAddress.Loopback, settings.GetValue<int>("port"), listen => listen.UseHttps(certificate)));

var app = builder.Build();
var credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(settings["accountId"] + ":" + settings["licenseKey"]));
var networks = settings.GetSection("networks").GetChildren()
    .Select(network => (
        Range: IPNetwork.Parse(network["cidr"]!),
        Country: network["country"],
        Anonymous: network.GetValue<bool>("anonymous")))
    .ToArray();
var emailRules = settings.GetSection("emailRules").GetChildren()
    .ToDictionary(rule => rule.Key, rule => rule.Value, StringComparer.OrdinalIgnoreCase);

app.MapPost("/minfraud/v2.0/{service:regex(^(score|insights)$)}", async (string service, HttpRequest request) =>
{
    if (request.Headers.Authorization.ToString() != credentials)
    {
        return Results.Json(new { code = "AUTHORIZATION_INVALID", error = "Invalid account ID or license key." }, statusCode: 401);
    }

    JsonNode? body;
    try
    {
        body = await JsonNode.ParseAsync(request.Body);
    }
    catch (System.Text.Json.JsonException)
    {
        body = null;
    }

    if (body is not JsonObject query)
    {
        return Results.Json(new { code = "JSON_INVALID", error = "The request body is not a JSON object." }, statusCode: 400);
    }

    var network = IPAddress.TryParse(Text(query["device"]?["ip_address"]), out var ip)
        ? networks.FirstOrDefault(candidate => candidate.Range.Contains(ip))
        : default;
    var amount = query["order"]?["amount"] is JsonValue value && value.TryGetValue<decimal>(out var number) ? number : 0m;
    // The risk here is just the order amount over ten, plus 50 for a network marked anonymous,
    // clamped to 0.01–99. Real minFraud scores with its own model.
    var risk = Math.Round(Math.Clamp(amount / 10 + (network.Anonymous ? 50 : 0), 0.01m, 99m), 2);

    var answer = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["risk_score"] = risk };
    if (service == "insights" && network.Country is not null)
    {
        answer["ip_address"] = new JsonObject
        {
            ["country"] = new JsonObject { ["iso_code"] = network.Country },
            ["traits"] = new JsonObject { ["is_anonymous"] = network.Anonymous },
        };
    }

    var address = Text(query["email"]?["address"]);
    var domain = Text(query["email"]?["domain"]) ?? (address?.Contains('@') == true ? address[(address.LastIndexOf('@') + 1)..] : null);
    // Only email-domain rules from these settings set a disposition, and answers hold only the
    // fields set here, while real minFraud answers carry more.
    if (domain is not null && emailRules.TryGetValue(domain, out var action))
    {
        answer["disposition"] = new JsonObject { ["action"] = action };
    }

    app.Logger.LogInformation(
        "{Path} event {EventType}: risk score {RiskScore}", request.Path, Text(query["event"]?["type"]) ?? "(none)", risk);
    return Results.Text(answer.ToJsonString(), "application/json");
});

app.Run();

static string? Text(JsonNode? node) =>
    node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

static X509Certificate2 MakeCertificate(string host)
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName(host);
    request.CertificateExtensions.Add(names.Build());
    using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
}
