using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Plugins.MinFraud.Settings;
using Renrelia.Plugins.MinFraud.Vendor;
using Microsoft.Extensions.Logging;

namespace Renrelia.Plugins.MinFraud.Screening;

/// <summary>Screens one order, at most once.
/// <para>A second screening of the same invoice must not spend a paid minFraud
/// query a second time, so the verdict is stored against the invoice and a
/// replay returns it untouched.</para></summary>
public sealed class OrderScreener
{
    private readonly IMinFraudClient _client;
    private readonly TimeProvider _time;
    private readonly ILogger<OrderScreener> _logger;

    /// <summary>Wires the screen over its lookup, its clock and its log.</summary>
    public OrderScreener(IMinFraudClient client, TimeProvider time, ILogger<OrderScreener> logger)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(logger);
        _client = client;
        _time = time;
        _logger = logger;
    }

    /// <summary>Returns the order's verdict — the stored one if it has been
    /// screened before, otherwise a fresh lookup with the result stored.
    /// A vendor failure does not throw: it becomes the
    /// <see cref="VerdictReason"/> of a review verdict. Any other exception
    /// still propagates.</summary>
    public async Task<ScreeningResult> ScreenAsync(
        MinFraudSettings settings, ScreeningOrder order, IPluginStore store, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(store);

        // A stored verdict is returned as is, even the review verdict an unreadable record reads
        // as, so neither case spends a query.
        var existing = await ScreeningRecords.ReadAsync(store, order.InvoiceId, ct).ConfigureAwait(false);
        if (existing is not null)
        {
            return existing;
        }

        // Two screenings can pass the read above together, and both would
        // spend a paid query; a claim lets only one through. The loser gets a
        // review verdict marked as in progress.
        if (!await ScreeningRecords.TryClaimAsync(store, order.InvoiceId, ct).ConfigureAwait(false))
        {
            // This verdict is not stored, so once the claim is released a later call finds no
            // record and screens the order.
            return new ScreeningResult(
                order.InvoiceId, Verdict.Review, VerdictReason.InProgress, RiskScore: null, VendorResponseId: null, _time.GetUtcNow());
        }

        ScreeningResult result;
        try
        {
            // A verdict stored between the read above and the claim; the finally below releases
            // the claim on this path too.
            var raced = await ScreeningRecords.ReadAsync(store, order.InvoiceId, ct).ConfigureAwait(false);
            if (raced is not null)
            {
                return raced;
            }

            result = await LookUpAsync(settings, order, ct).ConfigureAwait(false);
            // The verdict is stored before the claim is released, so a screen that claims next
            // finds it in the re-read above. A vendor failure's review verdict is stored too, and
            // is replayed rather than retried.
            await ScreeningRecords.WriteAsync(store, result, ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs even when the re-read, the lookup or the write throws. CancellationToken.None
            // lets the release go ahead even after the request's token is cancelled.
            await ScreeningRecords.ReleaseAsync(store, order.InvoiceId, CancellationToken.None).ConfigureAwait(false);
        }

        // Only the invoice id, verdict and reason are logged, never the order's personal fields.
        _logger.LogInformation(
            "minFraud screened invoice {InvoiceId}: {Verdict} ({Reason})",
            order.InvoiceId, result.Verdict, result.Reason);
        return result;
    }

    private async Task<ScreeningResult> LookUpAsync(
        MinFraudSettings settings, ScreeningOrder order, CancellationToken ct)
    {
        try
        {
            var answer = await _client.ScreenAsync(settings, order, ct).ConfigureAwait(false);
            var (verdict, reason) = VerdictPolicy.Decide(answer, settings.Thresholds);
            return new ScreeningResult(
                order.InvoiceId, verdict, reason, answer.RiskScore, answer.Id, _time.GetUtcNow());
        }
        catch (MinFraudException failure)
        {
            // A failed lookup holds the order for review; the warning says why.
            _logger.LogWarning(
                "minFraud lookup for invoice {InvoiceId} failed ({Failure}); the order is held for review",
                order.InvoiceId, failure.Failure);
            return new ScreeningResult(
                order.InvoiceId, Verdict.Review, VerdictPolicy.ReasonFor(failure.Failure),
                RiskScore: null, VendorResponseId: null, _time.GetUtcNow());
        }
    }
}
