using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrelia.Plugins.MinFraud.Screening;

/// <summary>One invoice's screening answer, in the short-keyed form it is stored in.</summary>
internal sealed record StoredScreening(
    /// <summary>The stored document's own version, carried for the day the shape changes.</summary>
    [property: JsonPropertyName("v")] int Version,
    /// <summary>One of <see cref="Verdict"/>.</summary>
    [property: JsonPropertyName("verdict")] int Verdict,
    /// <summary>One of <see cref="VerdictReason"/>.</summary>
    [property: JsonPropertyName("reason")] int Reason,
    /// <summary>The vendor's risk score, when there was one.</summary>
    [property: JsonPropertyName("riskScore")] decimal? RiskScore,
    /// <summary>The vendor's own id for the query.</summary>
    [property: JsonPropertyName("vendorId")] string VendorResponseId,
    /// <summary>When the screening ran.</summary>
    [property: JsonPropertyName("at")] DateTimeOffset ScreenedAt)
{
    /// <summary>Stamped into <see cref="Version"/> by the writer.</summary>
    public const int CurrentVersion = 1;
}
