using System.Text.Json.Serialization;

namespace Renrelia.Plugins.MinFraud.Endpoints;

/// <summary>What a credential check answered with.</summary>
public sealed record ConnectionTestReply(
    /// <summary>Whether the vendor accepted the request.</summary>
    [property: JsonPropertyName("ok")] bool Ok,
    /// <summary>The message read back to the merchant, worded after what the vendor said.</summary>
    [property: JsonPropertyName("outcome")] string Outcome);
