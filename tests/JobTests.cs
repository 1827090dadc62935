/*
 * Runs whole jobs of MinFraudPlugin, built as the panel builds it, over a TestVendor that records
 * each request body and answers with a chosen status and body. Each test sets the vendor's answer
 * or breaks one setting, then drives status, scoring or a routed call. It checks both the reply
 * and what was, or was not, sent. xUnit makes a fresh instance per test, so the request list and
 * the store start empty every time.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Fraud;
using Hostpanel.Sdk.Plugins.Store;

namespace Renrelia.Plugins.MinFraud.Tests;

/// <summary>One test a job, through the plugin as the panel builds it.</summary>
public sealed class JobTests
{
    private readonly TestVendor _vendor = new();
    private readonly InMemoryPluginStore _store = new(TimeProvider.System);

    [Fact]
    public async Task StatusIsWorkingOnlyWhenTheSettingsReadCleanly()
    {
        var working = await Panel.Plugin(_vendor).GetStatusAsync(default);
        // Setting service to a value the reader refuses turns the status to Error, with the
        // problem's name in the message. Neither status call reaches the vendor.
        var broken = await Panel.Plugin(_vendor, Panel.Settings(("service", "factors"))).GetStatusAsync(default);

        Assert.Equal(PluginHealth.Working, working.Health);
        Assert.Equal(PluginHealth.Error, broken.Health);
        Assert.Contains("ServiceInvalid", broken.Message);
        Assert.Empty(_vendor.Requests);
    }

    [Fact]
    public async Task ScoreSendsTheEventsSignalsAndMapsTheAnswer()
    {
        // The answer has risk 12.3, a reject disposition, a lower-case country and the anonymous
        // trait; each is checked below in its mapped form.
        _vendor.Body = TestVendor.Answer(
            12.3m, ""","disposition":{"action":"reject"},"ip_address":{"country":{"iso_code":"nl"},"traits":{"is_anonymous":true}}""");
        var plugin = Panel.Plugin(_vendor);

        var score = await plugin.ScoreAsync(
            new FraudScoringContext(FraudScoringEvent.Registration, "198.51.100.7", "Example.com", "us"), default);
        await plugin.ScoreAsync(new FraudScoringContext(FraudScoringEvent.OrderCreated, "198.51.100.7", "example.com", "US"), default);

        Assert.NotNull(score);
        // 12.3 comes back as 13, not rounded to the nearest whole number.
        Assert.Equal(13, score.Score);
        Assert.Equal([FraudScoreReason.RulesMatched, FraudScoreReason.Anonymizer], score.Reasons);
        Assert.Equal("NL", score.Country);
        // Registration is sent as account_creation and OrderCreated as purchase. The mixed-case
        // domain and the lower-case country reach the vendor as example.com and US.
        Assert.Equal("account_creation", _vendor.Requests[0].GetProperty("event").GetProperty("type").GetString());
        Assert.Equal("purchase", _vendor.Requests[1].GetProperty("event").GetProperty("type").GetString());
        Assert.Equal("198.51.100.7", _vendor.Requests[0].GetProperty("device").GetProperty("ip_address").GetString());
        Assert.Equal("example.com", _vendor.Requests[0].GetProperty("email").GetProperty("domain").GetString());
        Assert.Equal("US", _vendor.Requests[0].GetProperty("billing").GetProperty("country").GetString());
    }

    [Fact]
    public async Task ScoreIsNullOnBadSettingsAVendorFailureOrTheHostsCancellation()
    {
        var context = new FraudScoringContext(FraudScoringEvent.OrderCreated, "198.51.100.7", "example.com", "US");

        // Each case gives null rather than an exception. An invalid account id sends nothing, a
        // token cancelled beforehand stops the call, and a 503 from the vendor also yields null.
        Assert.Null(await Panel.Plugin(_vendor, Panel.Settings(("accountId", "x"))).ScoreAsync(context, default));
        Assert.Empty(_vendor.Requests);
        Assert.Null(await Panel.Plugin(_vendor).ScoreAsync(context, new CancellationToken(canceled: true)));
        _vendor.Status = HttpStatusCode.ServiceUnavailable;
        Assert.Null(await Panel.Plugin(_vendor).ScoreAsync(context, default));
    }

    [Fact]
    public async Task ScreeningsListHoldsTheStoredScreeningOfEachInvoice()
    {
        var plugin = Panel.Plugin(_vendor);
        Assert.Equal("[]", (await plugin.HandleAsync(Panel.Call(_store, PluginRouteMethod.Get, "/screenings"), default)).Body);

        // Invoice 2 is 30 EUR. The default answer's risk of 10 is under the review threshold of
        // 20, so the stored verdict is approve, tied to the answer's id.
        await plugin.HandleAsync(Panel.Call(_store, PluginRouteMethod.Post, "/invoices/{invoiceId}/screen", "2"), default);
        var rows = Panel.Json(await plugin.HandleAsync(Panel.Call(_store, PluginRouteMethod.Get, "/screenings"), default));

        var row = Assert.Single(rows.EnumerateArray());
        Assert.Equal(2, row.GetProperty("invoiceId").GetInt32());
        Assert.Equal("approve", row.GetProperty("verdict").GetString());
        Assert.Equal(TestVendor.Id, row.GetProperty("vendorResponseId").GetString());
    }

    [Fact]
    public async Task ManualScreenAsksTheVendorOnceAndReplaysTheVerdict()
    {
        // Risk 25 alone would mean review against thresholds of 20 and 60. The vendor's reject is
        // stricter, so the verdict is reject with reason vendor_rule.
        _vendor.Body = TestVendor.Answer(25m, ""","disposition":{"action":"reject"}""");
        var plugin = Panel.Plugin(_vendor);
        var call = Panel.Call(_store, PluginRouteMethod.Post, "/invoices/{invoiceId}/screen", "1");

        var first = await plugin.HandleAsync(call, default);
        // The second call is answered from the stored verdict: it gives the same body, and only
        // one request reaches the vendor.
        var second = await plugin.HandleAsync(call, default);

        Assert.Equal(200, first.StatusCode);
        Assert.Equal(first.Body, second.Body);
        Assert.Equal("reject", Panel.Json(first).GetProperty("verdict").GetString());
        Assert.Equal("vendor_rule", Panel.Json(first).GetProperty("reason").GetString());
        var sent = Assert.Single(_vendor.Requests);
        Assert.Equal("1", sent.GetProperty("event").GetProperty("transaction_id").GetString());
        Assert.Equal(120m, sent.GetProperty("order").GetProperty("amount").GetDecimal());
        Assert.Equal("example.com", sent.GetProperty("email").GetProperty("domain").GetString());
    }

    [Theory]
    [InlineData("+1", 400, "invoice_id_invalid")]
    [InlineData("0", 400, "invoice_id_invalid")]
    [InlineData("7", 404, "invoice_not_found")]
    [InlineData("2", 409, "settings_invalid")]
    public async Task ManualScreenRefusesABadIdAnUnknownInvoiceAndBadSettings(string invoiceId, int status, string error)
    {
        // A reject threshold of 10, under the review threshold of 20, makes the settings invalid.
        // Even so, "+1", "0" and the unknown invoice 7 get their own errors first, so settings
        // count only once the invoice is found.
        var plugin = Panel.Plugin(_vendor, Panel.Settings(("rejectThreshold", "10")));

        var reply = await plugin.HandleAsync(Panel.Call(_store, PluginRouteMethod.Post, "/invoices/{invoiceId}/screen", invoiceId), default);

        Assert.Equal(status, reply.StatusCode);
        Assert.Equal(error, Panel.Json(reply).GetProperty("error").GetString());
        Assert.Empty(_vendor.Requests);
    }

    [Fact]
    public async Task ConnectionTestAnswersOkTheFailureWordOrSettingsInvalid()
    {
        var call = Panel.Call(_store, PluginRouteMethod.Post, "/connection/test");

        var ok = await Panel.Plugin(_vendor).HandleAsync(call, default);
        _vendor.Status = HttpStatusCode.Unauthorized;
        var refused = await Panel.Plugin(_vendor).HandleAsync(call, default);
        // The same call runs on three plugins. The license key with a space fails before any
        // request, so only two requests are made in all.
        var unusable = await Panel.Plugin(_vendor, Panel.Settings(("licenseKey", "a b"))).HandleAsync(call, default);

        Assert.Equal("""{"ok":true,"outcome":"ok"}""", ok.Body);
        Assert.Equal("""{"ok":false,"outcome":"unauthorized"}""", refused.Body);
        Assert.Equal("""{"ok":false,"outcome":"settings_invalid"}""", unusable.Body);
        Assert.Equal(2, _vendor.Requests.Count);
    }

    [Fact]
    public async Task OnlyTheAdminAreaIsServedAndUnknownRoutesAreNotFound()
    {
        var plugin = Panel.Plugin(_vendor);

        // The Client area gets 403, and GET on the screen route, which answers POST, gets 404.
        var client = await plugin.HandleAsync(Panel.Call(_store, PluginRouteMethod.Get, "/screenings", area: PluginArea.Client), default);
        var unknown = await plugin.HandleAsync(Panel.Call(_store, PluginRouteMethod.Get, "/invoices/{invoiceId}/screen", "1"), default);

        Assert.Equal(403, client.StatusCode);
        Assert.Equal(404, unknown.StatusCode);
        Assert.Empty(_vendor.Requests);
    }
}
