namespace Renrelia.Plugins.MinFraud.Vendor;

using System.Linq;
using System.Text;
using System.Text.Json;

/// <summary>
/// The reader for a bounded minFraud answer. A body that doesn't parse, a missing or mistyped field,
/// a score outside 0.01–99, or an id that isn't a UUID → one stable failure, never a fallback.
/// </summary>
public static class MinFraudAnswerReader
{
    /// <summary>The lowest risk score a vendor assessment can carry.</summary>
    public const decimal MinRiskScore = 0.01m;

    /// <summary>The highest risk score a vendor assessment can carry.</summary>
    public const decimal MaxRiskScore = 99m;

    /// <summary>
    /// A body nested deeper than this makes Parse throw JsonException, which becomes InvalidAnswer.
    /// </summary>
    private const int MaxDepth = 16;
    private static readonly string[] AnonymizerFlags =
        ["is_anonymous", "is_anonymous_vpn", "is_hosting_provider", "is_public_proxy", "is_residential_proxy", "is_tor_exit_node"];

    /// <summary>Reads a bounded minFraud body into the answer the decision core needs.</summary>
    /// <exception cref="MinFraudException">
    /// <see cref="MinFraudFailure.InvalidAnswer"/> — the body is not a usable assessment.
    /// </exception>
    public static MinFraudAnswer Read(ReadOnlyMemory<byte> body)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = MaxDepth });
        }
        catch (JsonException)
        {
            throw Invalid();
        }

        // All values are copied out as strings, decimals and enums before the document's pooled
        // memory is released.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw Invalid();
            }

            // id must be a UUID; it is kept in its canonical "D" form.
            if (!root.TryGetProperty("id", out var idElement) ||
                idElement.ValueKind != JsonValueKind.String ||
                !Guid.TryParse(idElement.GetString(), out var id))
            {
                throw Invalid();
            }

            // risk_score is required and must be 0.01–99.
            if (!root.TryGetProperty("risk_score", out var riskElement) ||
                riskElement.ValueKind != JsonValueKind.Number ||
                !riskElement.TryGetDecimal(out var risk) ||
                risk < MinRiskScore || risk > MaxRiskScore)
            {
                throw Invalid();
            }

            return new MinFraudAnswer(id.ToString("D"), risk, ReadDisposition(root))
            {
                IpCountry = ReadIpCountry(root),
                IsAnonymousIp = ReadAnonymous(root),
            };
        }
    }

    private static string? ReadIpCountry(JsonElement root)
    {
        // ip_address.country.iso_code; only a 2-letter code is honoured.
        if (!TryGetObject(root, "ip_address", out var address) ||
            !TryGetObject(address, "country", out var country) ||
            !country.TryGetProperty("iso_code", out var isoElement) ||
            isoElement.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var code = isoElement.GetString();
        // "us" is stored as "US"; "U1", "USA" or an empty string give null, not a failure.
        if (code is null || code.Length != 2 || !code.All(char.IsAsciiLetter))
        {
            return null;
        }

        return code.ToUpperInvariant();
    }

    /// <summary>
    /// Either the anonymizer or the traits object counts; a flag sent as a string "true" does not,
    /// since only the JSON true literal matches.
    /// </summary>
    private static bool ReadAnonymous(JsonElement root)
    {
        if (!TryGetObject(root, "ip_address", out var address))
        {
            return false;
        }

        if (TryGetObject(address, "anonymizer", out var anonymizer) && AnyFlag(anonymizer))
        {
            return true;
        }

        return TryGetObject(address, "traits", out var traits) && AnyFlag(traits);
    }

    private static bool AnyFlag(JsonElement flags) => AnonymizerFlags.Any(name =>
        flags.TryGetProperty(name, out var flag) && flag.ValueKind == JsonValueKind.True);

    private static bool TryGetObject(JsonElement parent, string name, out JsonElement value) =>
        parent.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.Object;

    // An absent or null disposition is a score-only answer; a non-object disposition, an object without
    // a string action, or an unknown action folds to ManualReview.
    private static VendorDisposition ReadDisposition(JsonElement root) =>
        !root.TryGetProperty("disposition", out var element) || element.ValueKind == JsonValueKind.Null
            ? VendorDisposition.None
            : element.ValueKind != JsonValueKind.Object ||
              !element.TryGetProperty("action", out var actionElement) ||
              actionElement.ValueKind != JsonValueKind.String
                ? VendorDisposition.ManualReview
                : actionElement.GetString() switch
                {
                    "accept" => VendorDisposition.Accept,
                    "reject" => VendorDisposition.Reject,
                    "test" => VendorDisposition.Test,
                    _ => VendorDisposition.ManualReview,
                };

    private static MinFraudException Invalid() =>
        new(MinFraudFailure.InvalidAnswer);
}
