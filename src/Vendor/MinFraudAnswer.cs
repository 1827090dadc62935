namespace Renrelia.Plugins.MinFraud.Vendor;

using System.Text.Json;

/// <summary>What the decision core needs from one assessment.</summary>
/// <param name="Id">minFraud's own id for the assessment (kept for the admin screening view).</param>
/// <param name="RiskScore">The 0.01–99 risk score.</param>
/// <param name="Disposition">The vendor's optional rule action.</param>
public sealed record MinFraudAnswer(string Id, decimal RiskScore, VendorDisposition Disposition)
{
    /// <summary>The assessed IP's country, when the answer carries a two-letter code.</summary>
    public string? IpCountry { get; init; }

    /// <summary>Whether any anonymizer flag was set on the assessed IP.</summary>
    public bool IsAnonymousIp { get; init; }
}
