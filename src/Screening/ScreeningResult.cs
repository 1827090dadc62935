namespace Renrelia.Plugins.MinFraud.Screening;

/// <summary>One invoice's verdict as stored.</summary>
/// <param name="InvoiceId">The screened invoice.</param>
/// <param name="Verdict">What the hold and the release act on.</param>
/// <param name="Reason">Why, for the operator reading the page.</param>
/// <param name="RiskScore">The vendor's risk score, when a lookup answered;
/// null otherwise.</param>
/// <param name="VendorResponseId">The vendor's transaction id, to quote back
/// when raising a false positive; null when no answer was received.</param>
/// <param name="ScreenedAt">When the verdict was reached.</param>
public sealed record ScreeningResult(
    int InvoiceId,
    Verdict Verdict,
    VerdictReason Reason,
    decimal? RiskScore,
    string? VendorResponseId,
    DateTimeOffset ScreenedAt);
