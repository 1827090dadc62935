using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Renrelia.Plugins.MinFraud.Screening;

namespace Renrelia.Plugins.MinFraud.Vendor;

/// <summary>
/// Serializes a screened order and a configuration probe into the bytes we
/// sign and send.
/// </summary>
/// <remarks>
/// System.Text.Json's writer, so the field names, the escaping, and the
/// number formatting are exactly what the receiving service parses. Unset
/// fields are omitted rather than sent as null.
/// </remarks>
public static class MinFraudRequestWriter
{
    /// <summary>
    /// Text longer than this after trimming is dropped, not truncated; the same limit applies to
    /// email domains.
    /// </summary>
    public const int MaxTextLength = 255;

    private const string PurchaseEvent = "purchase";
    private const string AccountCreationEvent = "account_creation";
    private const int CountryLength = 2;
    private const int CurrencyLength = 3;
    private const int MaxRegionLength = 4;
    private const string ProbeIpAddress = "192.0.2.1";

    /// <summary>
    /// An amount above this or below zero is left out of the request rather than clamped.
    /// </summary>
    private const decimal MaxAmount = 9_999_999_999_999m;

    /// <summary>
    /// Serializes an order for screening.
    /// </summary>
    /// <param name="order">The charged order.</param>
    /// <param name="hashEmail">
    /// Whether to send the address as its MD5 digest. The local part is
    /// personal data; the domain is not, and the form field is a free
    /// text box.
    /// </param>
    public static byte[] WriteOrder(ScreeningOrder order, bool hashEmail)
    {
        ArgumentNullException.ThrowIfNull(order);
        // Ids below one throw. The id is sent as invariant text, so 42 becomes "42" whatever the
        // thread culture.
        ArgumentOutOfRangeException.ThrowIfLessThan(order.InvoiceId, 1);

        // Each value is checked before it is written, and any that fails is left out, so a bad
        // field never rejects the whole request.
        return ToBytes(json =>
        {
            json.WriteStartObject();

            json.WriteStartObject("event");
            json.WriteString("transaction_id", order.InvoiceId.ToString(CultureInfo.InvariantCulture));
            json.WriteString("type", PurchaseEvent);
            json.WriteEndObject();

            var ip = IpAddress(order.IpAddress);
            if (ip is not null)
            {
                json.WriteStartObject("device");
                json.WriteString("ip_address", ip);
                json.WriteEndObject();
            }

            WriteEmail(json, order.Email, hashEmail);

            WriteBilling(json, order.Billing);

            json.WriteStartObject("order");
            // The order object is written even when both amount and currency are left out, in
            // which case it is empty.
            if (order.Amount >= 0 && order.Amount <= MaxAmount)
            {
                json.WriteNumber("amount", order.Amount);
            }

            // Exactly three ASCII letters after trimming and upper-casing, so " usd " is sent as
            // "USD" and "US" is left out.
            var currency = Code(order.Currency, CurrencyLength, CurrencyLength, char.IsAsciiLetterUpper);
            if (currency is not null)
            {
                json.WriteString("currency", currency);
            }

            json.WriteEndObject();

            json.WriteEndObject();
        });
    }

    /// <summary>
    /// Serializes the signals of a check that has no order: the event
    /// type, the address, the email domain, and the billing country.
    /// </summary>
    public static byte[] WriteSignals(SignalCheck check)
    {
        ArgumentNullException.ThrowIfNull(check);

        return ToBytes(json =>
        {
            json.WriteStartObject();

            json.WriteStartObject("event");
            json.WriteString("type", check.IsRegistration ? AccountCreationEvent : PurchaseEvent);
            json.WriteEndObject();

            var ip = IpAddress(check.IpAddress);
            if (ip is not null)
            {
                json.WriteStartObject("device");
                json.WriteString("ip_address", ip);
                json.WriteEndObject();
            }

            var domain = Domain(check.EmailDomain);
            if (domain is not null)
            {
                json.WriteStartObject("email");
                json.WriteString("domain", domain);
                json.WriteEndObject();
            }

            var country = Code(
                check.BillingCountry,
                CountryLength,
                CountryLength,
                char.IsAsciiLetterUpper);

            if (country is not null)
            {
                json.WriteStartObject("billing");
                json.WriteString("country", country);
                json.WriteEndObject();
            }

            json.WriteEndObject();
        });
    }

    /// <summary>
    /// Serializes a screening request that probes the configuration —
    /// credentials, service enablement — without altering scoring.
    /// </summary>
    /// <remarks>
    /// Reserved address on purpose: a check against a real customer's
    /// address would alter their minFraud velocity history with a test
    /// request.
    /// </remarks>
    public static byte[] WriteProbe() => ToBytes(json =>
    {
        json.WriteStartObject();
        json.WriteStartObject("device");
        json.WriteString("ip_address", ProbeIpAddress);
        json.WriteEndObject();
        json.WriteEndObject();
    });

    /// <summary>
    /// The MD5 hex digest of a normalized address — the form that leaves
    /// the plugin when hashing is on.
    /// </summary>
    /// <remarks>
    /// MD5 because it is what the vendor's own sample sends; this is a
    /// display-stable digest for correlating records, not a signature,
    /// and nothing secret is hashed here.
    /// </remarks>
    public static string HashEmail(string address)
    {
        ArgumentNullException.ThrowIfNull(address);

        var normalized = address.Trim().ToLowerInvariant();
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(normalized)))
            .ToLowerInvariant();
    }

    private static void WriteEmail(Utf8JsonWriter json, string? email, bool hash)
    {
        var address = Text(email);
        if (address is null)
        {
            return;
        }

        // The domain is whatever follows the last '@'. No '@', a leading '@' or a trailing '@'
        // leaves the email object out entirely.
        var at = address.LastIndexOf('@');
        if (at <= 0 || at == address.Length - 1)
        {
            return;
        }

        json.WriteStartObject("email");
        if (hash)
        {
            // When hashing, the domain still goes in clear and lower-cased; unhashed, only the
            // full address is sent.
            json.WriteString("address", HashEmail(address));
            json.WriteString(
                "domain",
                address[(at + 1)..].ToLowerInvariant());
        }
        else
        {
            json.WriteString("address", address);
        }

        json.WriteEndObject();
    }

    private static void WriteBilling(Utf8JsonWriter json, BillingAddress? billing)
    {
        if (billing is null)
        {
            return;
        }

        json.WriteStartObject("billing");
        WriteIfPresent(json, "first_name", Text(billing.FirstName));
        WriteIfPresent(json, "last_name", Text(billing.LastName));
        WriteIfPresent(json, "company", Text(billing.Company));
        WriteIfPresent(json, "address", Text(billing.Address));
        WriteIfPresent(json, "address_2", Text(billing.Address2));
        WriteIfPresent(json, "city", Text(billing.City));
        // One to four ASCII letters or digits after upper-casing, so "ca" becomes "CA".
        WriteIfPresent(
            json,
            "region",
            Code(
                billing.Region,
                minLength: 1,
                maxLength: MaxRegionLength,
                static c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c)));
        WriteIfPresent(json, "postal", Text(billing.Postal));
        WriteIfPresent(
            json,
            "country",
            Code(
                billing.Country,
                CountryLength,
                CountryLength,
                char.IsAsciiLetterUpper));
        WriteIfPresent(json, "phone_number", Text(billing.PhoneNumber));
        json.WriteEndObject();
    }

    private static void WriteIfPresent(Utf8JsonWriter json, string name, string? value)
    {
        if (value is not null)
        {
            json.WriteString(name, value);
        }
    }

    /// <summary>
    /// A trimmed text value, or null when there is none. A value holding
    /// a control character is dropped outright rather than escaped.
    /// </summary>
    private static string? Text(string? value)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length > MaxTextLength)
        {
            return null;
        }

        // A value containing a control character is dropped rather than escaped.
        return trimmed.Any(char.IsControl) ? null : trimmed;
    }

    private static string? Code(
        string? value,
        int minLength,
        int maxLength,
        Func<char, bool> allowed)
    {
        // Upper-cased before the length and character checks, so lower-case input passes.
        var upper = value?.Trim().ToUpperInvariant();
        return upper is not null && upper.Length >= minLength && upper.Length <= maxLength && upper.All(allowed)
            ? upper
            : null;
    }

    private static string? Domain(string? value)
    {
        // Requires at least one '.', and no '@', whitespace or control character anywhere.
        var domain = value?.Trim().ToLowerInvariant();
        return domain is not null && domain.Length <= MaxTextLength && domain.Contains('.')
            && domain.All(static c => c != '@' && !char.IsWhiteSpace(c) && !char.IsControl(c))
                ? domain
                : null;
    }

    private static string? IpAddress(string? value)
    {
        var ip = value?.Trim();
        // IPAddress.TryParse also accepts a bare number such as "1" as IPv4, so a '.' or ':' is
        // required. A '%' zone suffix is refused. The parsed form is sent, so "2001:DB8::0:1" goes
        // out as "2001:db8::1".
        return ip is not null && (ip.Contains('.') || ip.Contains(':')) && !ip.Contains('%')
            && IPAddress.TryParse(ip, out var parsed) ? parsed.ToString() : null;
    }

    private static byte[] ToBytes(Action<Utf8JsonWriter> body)
    {
        using var stream = new MemoryStream();
        // The writer buffers, and disposing it flushes. It must be closed before ToArray, or the
        // bytes come back empty or cut short.
        using (var json = new Utf8JsonWriter(stream))
        {
            body(json);
        }
        return stream.ToArray();
    }
}
