using System;
using System.Text.Json.Serialization;
using Renrelia.Plugins.MinFraud.Screening;

namespace Renrelia.Plugins.MinFraud.Endpoints;

/// <summary>The panel's read-back of a stored screening, taken by the invoice detail's verdict panel.</summary>
public sealed record ScreeningRow(
    /// <summary>The invoice the screening belongs to.</summary>
    [property: JsonPropertyName("invoiceId")] int InvoiceId,
    /// <summary>One of <c>approve</c> / <c>review</c> / <c>reject</c>.</summary>
    [property: JsonPropertyName("verdict")] string Verdict,
    /// <summary>The vendor's risk score; <see langword="null"/> when none was recorded.</summary>
    [property: JsonPropertyName("riskScore")] decimal? RiskScore,
    /// <summary>Why the verdict reads as it does, one of the <see cref="VerdictReason"/> words.</summary>
    [property: JsonPropertyName("reason")] string Reason,
    /// <summary>When the screening ran.</summary>
    [property: JsonPropertyName("screenedAt")] DateTimeOffset? ScreenedAt,
    /// <summary>The vendor's own id for the query.</summary>
    [property: JsonPropertyName("vendorResponseId")] string VendorResponseId)
{
    /// <summary>Builds the panel's row from one screening result.</summary>
    public static ScreeningRow From(ScreeningResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The verdict word is the enum name lowercased, so renaming a Verdict member changes what
        // the panel receives. A ScreenedAt left at its default goes out as null rather than as the
        // minimum date.
        return new ScreeningRow(
            result.InvoiceId,
            result.Verdict.ToString().ToLowerInvariant(),
            result.RiskScore,
            ToWord(result.Reason),
            result.ScreenedAt == default ? null : result.ScreenedAt,
            result.VendorResponseId);
    }

    /// <summary>
    /// These words are what the panel reads. A VerdictReason without a case here, including one
    /// added later, goes out as "unknown".
    /// </summary>
    private static string ToWord(VerdictReason reason) => reason switch
    {
        VerdictReason.RiskScore => "risk_score",
        VerdictReason.VendorRule => "vendor_rule",
        VerdictReason.VendorUnreachable => "vendor_unreachable",
        VerdictReason.VendorRefused => "vendor_refused",
        VerdictReason.RequestInvalid => "request_invalid",
        VerdictReason.VendorError => "vendor_error",
        VerdictReason.InvalidAnswer => "invalid_answer",
        VerdictReason.StoredRecordUnreadable => "stored_record_unreadable",
        VerdictReason.InProgress => "in_progress",
        _ => "unknown"
    };
}
