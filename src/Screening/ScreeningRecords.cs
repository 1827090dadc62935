using System.Globalization;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Store;

namespace Renrelia.Plugins.MinFraud.Screening;

/// <summary>Persists verdicts and screening claims in the plugin's store,
/// under this plugin's own key prefixes.
/// <para>The records hold only identifiers and verdicts, never an address, a
/// key, or the API credentials.</para></summary>
public static class ScreeningRecords
{
    /// <summary>
    /// Claims and verdicts use separate keys: invoice 42 uses "minfraud.verdict.42" and
    /// "minfraud.claim.42".
    /// </summary>
    private const string VerdictPrefix = "minfraud.verdict.";

    private const string ClaimPrefix = "minfraud.claim.";
    private const string ClaimValue = "screening";

    // Long enough that a claim still held after this is left behind by a
    // screen that died, not one that is slow.
    private static readonly TimeSpan ClaimLifetime = TimeSpan.FromMinutes(5);

    /// <summary>Reads the stored verdict for an invoice, or null if it has not
    /// been screened. An unreadable record reads as a review verdict.</summary>
    public static async Task<ScreeningResult?> ReadAsync(IPluginStore store, int invoiceId, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(store);
        var text = await store.GetAsync(VerdictKey(invoiceId), ct).ConfigureAwait(false);
        // No record means never screened. A record that fails to parse becomes a review with
        // ScreenedAt at MinValue, as no screening time is known; it is not rewritten, so later
        // reads give the same review.
        return text is null
            ? null
            : Parse(invoiceId, text)
                ?? new ScreeningResult(
                    invoiceId, Verdict.Review, VerdictReason.StoredRecordUnreadable,
                    RiskScore: null, VendorResponseId: null, ScreenedAt: DateTimeOffset.MinValue);
    }

    /// <summary>Stores an invoice's verdict, replacing any earlier one.</summary>
    public static Task WriteAsync(IPluginStore store, ScreeningResult result, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(result);
        // Enums are stored as their numbers under version 1, the only version Parse accepts.
        var text = JsonSerializer.Serialize(new StoredScreening(
            StoredScreening.CurrentVersion, (int)result.Verdict, (int)result.Reason,
            result.RiskScore, result.VendorResponseId, result.ScreenedAt));
        return store.SetAsync(VerdictKey(result.InvoiceId), text, ct);
    }

    /// <summary>Claims an invoice for screening, returning false if another
    /// screen already holds it.
    /// <para>Advanced stores get the set-if-absent primitive with a lifetime,
    /// so a claim whose screen died does not block that invoice forever. Other
    /// stores fall back to a read followed by a write.</para></summary>
    public static async Task<bool> TryClaimAsync(IPluginStore store, int invoiceId, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(store);
        var key = ClaimKey(invoiceId);
        if (store is IPluginStoreAdvanced advanced)
        {
            // Set-if-absent checks and claims in one step; the five-minute lifetime frees a claim
            // whose screen died.
            return await advanced.SetIfAbsentAsync(key, ClaimValue, ClaimLifetime, ct).ConfigureAwait(false);
        }

        if (await store.GetAsync(key, ct).ConfigureAwait(false) is not null)
        {
            return false;
        }

        await store.SetAsync(key, ClaimValue, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>Releases a screening claim.</summary>
    public static async Task ReleaseAsync(IPluginStore store, int invoiceId, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(store);
        await store.RemoveAsync(ClaimKey(invoiceId), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Invariant culture keeps the key's digits the same whatever the thread's culture.
    /// </summary>
    private static string VerdictKey(int invoiceId) =>
        VerdictPrefix + invoiceId.ToString(CultureInfo.InvariantCulture);

    private static string ClaimKey(int invoiceId) =>
        ClaimPrefix + invoiceId.ToString(CultureInfo.InvariantCulture);

    private static ScreeningResult? Parse(int invoiceId, string text)
    {
        StoredScreening? stored;
        try
        {
            // Text that is not valid JSON throws here and reads as unreadable; the JSON literal
            // null gives a null result, handled below.
            stored = JsonSerializer.Deserialize<StoredScreening>(text);
        }
        catch (JsonException)
        {
            return null;
        }

        // Any other version, or a number outside the enums as defined here, reads as unreadable
        // rather than becoming an undefined enum value.
        return stored is not { Version: StoredScreening.CurrentVersion }
            || !Enum.IsDefined(typeof(Verdict), stored.Verdict)
            || !Enum.IsDefined(typeof(VerdictReason), stored.Reason)
                ? null
                : new ScreeningResult(
                    invoiceId, (Verdict)stored.Verdict, (VerdictReason)stored.Reason,
                    stored.RiskScore, stored.VendorResponseId, stored.ScreenedAt);
    }
}
