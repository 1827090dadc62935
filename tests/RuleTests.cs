/*
 * Tests the rules beneath the plugin's jobs: settings reading, the verdict policy, request
 * writing, answer reading, the status map, and the screener's stored verdicts and claims. The
 * screener tests go through full screen calls by way of Screen, each on a fresh plugin, so only
 * the store links the calls. StepClock moves time by hand, and StoreFailingTheReRead fails on cue.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Plugins.MinFraud.Screening;
using Renrelia.Plugins.MinFraud.Settings;
using Renrelia.Plugins.MinFraud.Vendor;

namespace Renrelia.Plugins.MinFraud.Tests;

/// <summary>The rules the jobs rest on.</summary>
public sealed class RuleTests
{
    [Theory]
    [InlineData("accountId", null, SettingsProblem.AccountIdInvalid)]
    [InlineData("accountId", "12a4", SettingsProblem.AccountIdInvalid)]
    [InlineData("licenseKey", "a b", SettingsProblem.LicenseKeyInvalid)]
    [InlineData("service", "factors", SettingsProblem.ServiceInvalid)]
    [InlineData("reviewThreshold", "ten", SettingsProblem.ThresholdsInvalid)]
    [InlineData("rejectThreshold", "101", SettingsProblem.ThresholdsInvalid)]
    [InlineData("reviewThreshold", "80", SettingsProblem.ThresholdsInvalid)]
    public void SettingsReaderNamesTheFirstProblem(string key, string? value, SettingsProblem problem)
    {
        // rejectThreshold is unset first, so it takes its default of 75, which makes a review
        // threshold of 80 invalid. When the case's own key is rejectThreshold, its later value
        // wins.
        var read = MinFraudSettingsReader.Read(Panel.Settings(("rejectThreshold", null), (key, value)), "maxmind-minfraud");

        Assert.Equal(problem, read.Problem);
        Assert.Null(read.Settings);
    }

    [Fact]
    public void SettingsReaderTrimsAndFillsTheDefaults()
    {
        // Values are trimmed, and blank, empty or missing ones take defaults. service becomes
        // Score even though the good settings say insights, the thresholds become 30 and 75, and
        // hashEmail accepts yes.
        var read = MinFraudSettingsReader.Read(
            Panel.Settings(("accountId", " 1234 "), ("service", " "), ("reviewThreshold", ""), ("rejectThreshold", null), ("hashEmail", "yes")),
            "maxmind-minfraud");

        Assert.Equal(new MinFraudSettings("1234", "abc", MinFraudService.Score, new RiskThresholds(30m, 75m), true), read.Settings);
    }

    [Theory]
    [InlineData(59.99, VendorDisposition.None, Verdict.Review, VerdictReason.RiskScore)]
    [InlineData(60, VendorDisposition.Accept, Verdict.Reject, VerdictReason.RiskScore)]
    [InlineData(19.99, VendorDisposition.Test, Verdict.Approve, VerdictReason.RiskScore)]
    [InlineData(5, VendorDisposition.ManualReview, Verdict.Review, VerdictReason.VendorRule)]
    [InlineData(30, VendorDisposition.ManualReview, Verdict.Review, VerdictReason.RiskScore)]
    [InlineData(30, VendorDisposition.Reject, Verdict.Reject, VerdictReason.VendorRule)]
    public void VerdictPolicyFoldsTheThresholdsAndTheStricterVendorRuling(
        double risk, VendorDisposition disposition, Verdict verdict, VerdictReason reason)
    {
        // With thresholds of 20 and 60, 59.99 is review, 60 is already reject and 19.99 is
        // approve. Accept or Test never softens the score. ManualReview lifts 5 to review as
        // VendorRule, but at 30 the score already means review, so the reason stays RiskScore.
        var decided = VerdictPolicy.Decide(new MinFraudAnswer(TestVendor.Id, (decimal)risk, disposition), new RiskThresholds(20m, 60m));

        Assert.Equal((verdict, reason), decided);
    }

    [Fact]
    public void RequestWriterDropsUnusableFieldsAndHashesTheEmail()
    {
        // The order holds values the writer must clean: a padded mixed-case email, a value with a
        // control character, a lower-case region, the three-letter USA, a negative amount and a
        // padded currency.
        var order = new ScreeningOrder(
            42, " Client@Example.COM ", "1", new BillingAddress("Ann", "Le\u0007e", null, null, null, null, "ca", null, "USA", null), -1m, " usd ");

        var hashed = JsonDocument.Parse(MinFraudRequestWriter.WriteOrder(order, hashEmail: true)).RootElement;
        var clear = JsonDocument.Parse(MinFraudRequestWriter.WriteOrder(order, hashEmail: false)).RootElement;

        // Only first_name and the upper-cased region are kept in billing, the negative amount is
        // dropped, and no device object is written.
        Assert.False(hashed.TryGetProperty("device", out _));
        Assert.Equal("""{"first_name":"Ann","region":"CA"}""", hashed.GetProperty("billing").GetRawText());
        Assert.Equal("""{"currency":"USD"}""", hashed.GetProperty("order").GetRawText());
        // With hashing, the address becomes a 32-digit hex hash and the lower-cased domain is sent
        // beside it. Without hashing, only the trimmed address is sent, with its case kept.
        Assert.Equal("540e330452f5d4338f97dc2054557a3b", hashed.GetProperty("email").GetProperty("address").GetString());
        Assert.Equal("example.com", hashed.GetProperty("email").GetProperty("domain").GetString());
        Assert.Equal("""{"address":"Client@Example.COM"}""", clear.GetProperty("email").GetRawText());
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("[]")]
    [InlineData("""{"id":"42","risk_score":10}""")]
    [InlineData("""{"id":"5c7d2b1e-7a53-4f4e-9a57-2c5b7f0d9e11","risk_score":0}""")]
    [InlineData("""{"id":"5c7d2b1e-7a53-4f4e-9a57-2c5b7f0d9e11","risk_score":"10"}""")]
    [InlineData("""{"id":"5c7d2b1e-7a53-4f4e-9a57-2c5b7f0d9e11","risk_score":99.5}""")]
    public void AnswerReaderRefusesAnUnusableBody(string body)
    {
        // These bodies are refused: not JSON, not an object, an id that is not a GUID, a risk of 0
        // or 99.5, and a risk written as a string.
        var failure = Assert.Throws<MinFraudException>(() => MinFraudAnswerReader.Read(Encoding.UTF8.GetBytes(body)));

        Assert.Equal(MinFraudFailure.InvalidAnswer, failure.Failure);
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, MinFraudFailure.Unauthorized)]
    [InlineData(HttpStatusCode.PaymentRequired, MinFraudFailure.InsufficientFunds)]
    [InlineData(HttpStatusCode.Forbidden, MinFraudFailure.PermissionRequired)]
    [InlineData(HttpStatusCode.RequestEntityTooLarge, MinFraudFailure.RequestInvalid)]
    [InlineData(HttpStatusCode.TooManyRequests, MinFraudFailure.ServiceError)]
    public void StatusMapsToItsFailure(HttpStatusCode status, MinFraudFailure failure)
    {
        // 413 counts as an invalid request, and 429 as a plain service error.
        Assert.Equal(failure, MinFraudClient.FailureFor(status));
    }

    [Fact]
    public async Task ScreenerReplaysAnUnreadableRecordAsReviewWithoutAQuery()
    {
        var vendor = new TestVendor();
        var store = new InMemoryPluginStore(TimeProvider.System);
        // An unreadable record under the invoice's verdict key is replayed as review without any
        // new query.
        await store.SetAsync("minfraud.verdict.1", """{"v":2}""", default);

        var result = await Screen(vendor, store);

        Assert.Equal(("review", "stored_record_unreadable"), result);
        Assert.Empty(vendor.Requests);
    }

    [Fact]
    public async Task ScreenerLeavesAClaimedInvoiceInProgressUntilTheClaimLapses()
    {
        var vendor = new TestVendor();
        var clock = new StepClock();
        var store = new InMemoryPluginStore(clock);
        // The claim taken first makes the screen answer review/in_progress without asking the
        // vendor. Five minutes on the step clock let it lapse, and afterwards no claim is left.
        Assert.True(await ScreeningRecords.TryClaimAsync(store, 1, default));

        var held = await Screen(vendor, store);
        clock.Now += TimeSpan.FromMinutes(5);
        var screened = await Screen(vendor, store);

        Assert.Equal(("review", "in_progress"), held);
        Assert.Equal("risk_score", screened.Reason);
        Assert.Single(vendor.Requests);
        Assert.Null(await store.GetAsync("minfraud.claim.1", default));
    }

    [Fact]
    public async Task ScreenerReleasesTheClaimWhenTheReReadFails()
    {
        var vendor = new TestVendor();
        var store = new StoreFailingTheReRead();

        // The first screen fails on its second verdict read. An immediate second screen still
        // succeeds, so the claim was released rather than left to lapse.
        await Assert.ThrowsAsync<IOException>(() => Screen(vendor, store));
        var screened = await Screen(vendor, store);

        Assert.Equal("risk_score", screened.Reason);
    }

    private static async Task<(string? Verdict, string? Reason)> Screen(TestVendor vendor, IPluginStore store)
    {
        var row = Panel.Json(await Panel.Plugin(vendor).HandleAsync(
            Panel.Call(store, PluginRouteMethod.Post, "/invoices/{invoiceId}/screen", "1"), default));
        return (row.GetProperty("verdict").GetString(), row.GetProperty("reason").GetString());
    }

    /// <summary>
    /// Time moves only when a test changes Now, starting at the Unix epoch.
    /// </summary>
    private sealed class StepClock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UnixEpoch;

        public override DateTimeOffset GetUtcNow() => Now;
    }

    // A store without set-if-absent whose second read of a verdict fails.
    private sealed class StoreFailingTheReRead : IPluginStore
    {
        private readonly InMemoryPluginStore _entries = new(TimeProvider.System);
        private int _verdictReads;

        /// <summary>
        /// The counter spans all verdict keys: the second read throws, and the reads before and
        /// after it pass.
        /// </summary>
        public Task<string?> GetAsync(string key, CancellationToken ct) =>
            key.StartsWith("minfraud.verdict.", StringComparison.Ordinal) && ++_verdictReads == 2
                ? throw new IOException("store unavailable")
                : _entries.GetAsync(key, ct);

        public Task SetAsync(string key, string value, CancellationToken ct) => _entries.SetAsync(key, value, ct);

        public Task RemoveAsync(string key, CancellationToken ct) => _entries.RemoveAsync(key, ct);
    }
}
