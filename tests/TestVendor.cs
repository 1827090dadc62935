/*
 * TestVendor is both the client factory and the handler behind every client it makes. Whatever the
 * plugin sends therefore lands in SendAsync, which keeps the parsed body and answers with the
 * current Status and Body. Panel builds configuration from GoodSettings plus a test's changes, a
 * plugin with discarding loggers, and routed calls over a fresh host.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Store;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Plugins.MinFraud.Screening;

namespace Renrelia.Plugins.MinFraud.Tests;

/// <summary>The vendor as the tests see it: records each request body and answers as told.</summary>
internal sealed class TestVendor : HttpMessageHandler, IHttpClientFactory
{
    public const string Id = "5c7d2b1e-7a53-4f4e-9a57-2c5b7f0d9e11";

    public List<JsonElement> Requests { get; } = [];

    public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;

    public string Body { get; set; } = Answer(10m);

    /// <summary>
    /// The extra text lands inside the object after risk_score, so it must start with a comma.
    /// </summary>
    public static string Answer(decimal risk, string extra = "") =>
        $$"""{"id":"{{Id}}","risk_score":{{risk}}{{extra}}}""";

    /// <summary>
    /// disposeHandler false keeps the vendor and its recorded requests alive when a client is
    /// disposed.
    /// </summary>
    public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Every request must carry a JSON body, or the parse throws.
        Requests.Add(JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct)).RootElement);
        return new HttpResponseMessage(Status)
        {
            RequestMessage = request,
            Content = new StringContent(Body, Encoding.UTF8, "application/json"),
        };
    }
}

/// <summary>The plugin as the panel builds it, over the test vendor.</summary>
internal static class Panel
{
    public static readonly Dictionary<string, string?> GoodSettings = new()
    {
        ["integration:maxmind-minfraud:accountId"] = "1234",
        ["integration:maxmind-minfraud:licenseKey"] = "abc",
        ["integration:maxmind-minfraud:service"] = "insights",
        ["integration:maxmind-minfraud:reviewThreshold"] = "20",
        ["integration:maxmind-minfraud:rejectThreshold"] = "60",
    };

    public static IConfiguration Settings(params (string Key, string? Value)[] changes)
    {
        // Changes go into a new dictionary, so GoodSettings stays as it is. A null value leaves
        // its key without a value, and the reader then uses the default.
        var values = new Dictionary<string, string?>(GoodSettings);
        foreach (var (key, value) in changes)
        {
            values["integration:maxmind-minfraud:" + key] = value;
        }

        return new ConfigurationBuilder().AddInMemoryCollection(values).Build();
    }

    public static MinFraudPlugin Plugin(TestVendor vendor, IConfiguration? settings = null) =>
        new(settings ?? Settings(), vendor, NullLogger<OrderScreener>.Instance, NullLogger<MinFraudPlugin>.Instance);

    /// <summary>
    /// Only the store carries from call to call. The host is new each time, holding invoice 1 at
    /// 120 USD, invoice 2 at 30 EUR and a mixed-case profile email.
    /// </summary>
    public static PluginCall Call(
        IPluginStore store, PluginRouteMethod method, string route, string? invoiceId = null, PluginArea area = PluginArea.Admin) =>
        new(area, method, route,
            invoiceId is null ? new Dictionary<string, string>() : new() { ["invoiceId"] = invoiceId },
            new InMemoryPluginHost(
                [new PluginInvoice(1, 120m, "USD"), new PluginInvoice(2, 30m, "EUR")],
                new PluginProfile("Client@Example.com")),
            store);

    public static JsonElement Json(PluginReply reply) => JsonDocument.Parse(reply.Body).RootElement;
}
