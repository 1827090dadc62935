// Stand-in for the hosting panel's plugin SDK: fraud scoring of signups and orders.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Fraud;

/// <summary>A plugin that scores signups and orders for fraud.</summary>
public interface IFraudScoringPlugin
{
    /// <summary>Scores one event, or null when there is no score.</summary>
    Task<FraudScore?> ScoreAsync(FraudScoringContext context, CancellationToken ct);
}

/// <summary>The signals of one event the panel scores.</summary>
public sealed record FraudScoringContext(
    FraudScoringEvent Event,
    string IpAddress,
    string EmailDomain,
    string BillingCountry);

/// <summary>The panel's common fraud score: 0-100, its reasons, and the IP's country.</summary>
public sealed record FraudScore(int Score, IReadOnlyList<FraudScoreReason> Reasons, string? Country)
{
    /// <summary>Builds a score.</summary>
    public static FraudScore Create(int score, IEnumerable<FraudScoreReason> reasons, string? country) =>
        new(score, reasons.ToArray(), country);
}
