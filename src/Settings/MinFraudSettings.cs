using System.Globalization;
using Hostpanel.Sdk.Plugins.Diagnostics;
using Microsoft.Extensions.Configuration;

namespace Renrelia.Plugins.MinFraud.Settings;

/// <summary>
/// The plugin's settings, as a snapshot read from configuration.
/// </summary>
public sealed record MinFraudSettings(
    string AccountId,
    [property: SecretMember] string LicenseKey,
    MinFraudService Service,
    RiskThresholds Thresholds,
    bool HashEmail)
{
}

/// <summary>
/// Reads the plugin's settings section and turns a bad value into a named
/// problem the provider reports, rather than an exception that takes the
/// assembly's instantiation down.
/// </summary>
public static class MinFraudSettingsReader
{
    /// <summary>
    /// The configuration key for the account identifier.
    /// </summary>
    public const string AccountIdKey = "accountId";

    /// <summary>
    /// The configuration key for the license key.
    /// </summary>
    public const string LicenseKeyKey = "licenseKey";

    /// <summary>
    /// The configuration key for the screening service.
    /// </summary>
    public const string ServiceKey = "service";

    /// <summary>
    /// The configuration key for the review threshold.
    /// </summary>
    public const string ReviewThresholdKey = "reviewThreshold";

    /// <summary>
    /// The configuration key for the reject threshold.
    /// </summary>
    public const string RejectThresholdKey = "rejectThreshold";

    /// <summary>
    /// The configuration key for email hashing.
    /// </summary>
    public const string HashEmailKey = "hashEmail";

    /// <summary>
    /// The default review threshold, on a zero-to-one-hundred scale.
    /// </summary>
    public const decimal DefaultReviewThreshold = 30m;

    /// <summary>
    /// The default reject threshold, on a zero-to-one-hundred scale.
    /// </summary>
    public const decimal DefaultRejectThreshold = 75m;

    /// <summary>
    /// An account id is one to twenty ASCII digits.
    /// </summary>
    private const int MaxAccountIdLength = 20;
    private const int MaxLicenseKeyLength = 255;
    /// <summary>
    /// Printable ASCII without the space, so a license key with an inner space is rejected.
    /// </summary>
    private const char FirstPrintable = '!';
    private const char LastPrintable = '~';
    private const string ScoreValue = "score";
    private const string InsightsValue = "insights";

    /// <summary>
    /// Reads the effective settings from a configuration section.
    /// </summary>
    /// <param name="configuration">The loaded configuration.</param>
    /// <param name="pluginId">The plugin's id; selects the section.</param>
    public static SettingsReadResult Read(IConfiguration configuration, string pluginId)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);

        // Trimmed before validation and stored trimmed, so surrounding whitespace in configuration
        // is harmless.
        var accountValue = configuration[Key(pluginId, AccountIdKey)]?.Trim();
        if (accountValue is null || !IsAccountId(accountValue))
        {
            return Fail(SettingsProblem.AccountIdInvalid);
        }

        var licenseValue = configuration[Key(pluginId, LicenseKeyKey)]?.Trim();
        if (licenseValue is null || !IsLicenseKey(licenseValue))
        {
            return Fail(SettingsProblem.LicenseKeyInvalid);
        }

        // Matched case-insensitively. A missing or blank value means Score, and any other unknown
        // value fails rather than falling back.
        var service = configuration[Key(pluginId, ServiceKey)]?.Trim().ToLowerInvariant() switch
        {
            null or "" or ScoreValue => (MinFraudService?)MinFraudService.Score,
            InsightsValue => MinFraudService.Insights,
            _ => null
        };

        // Checks run in a fixed order and only the first failing setting is reported.
        if (service is not { } chosen)
        {
            return Fail(SettingsProblem.ServiceInvalid);
        }

        // A blank threshold takes its default, while unparsable text fails. With the invariant
        // culture a comma is read as a thousands separator, not a decimal point. With only one
        // threshold set, the default can still break the pair: review 80 against the default
        // reject 75 fails.
        if (!TryReadDecimal(
                configuration[Key(pluginId, ReviewThresholdKey)],
                DefaultReviewThreshold,
                out var review)
            || !TryReadDecimal(
                configuration[Key(pluginId, RejectThresholdKey)],
                DefaultRejectThreshold,
                out var reject)
            || !RiskThresholds.AreValid(review, reject))
        {
            return Fail(SettingsProblem.ThresholdsInvalid);
        }

        // Only text bool.TryParse reads as false turns hashing off. A missing or unreadable value
        // keeps it on.
        var hash = !bool.TryParse(configuration[Key(pluginId, HashEmailKey)], out var parsed) || parsed;

        return new SettingsReadResult(
            new MinFraudSettings(accountValue, licenseValue, chosen, new RiskThresholds(review, reject), hash),
            SettingsProblem.None);
    }

    /// <summary>
    /// For plugin id "mf" this gives "integration:mf:accountId"; the colon is the configuration
    /// section separator.
    /// </summary>
    private static string Key(string pluginId, string key) => "integration:" + pluginId + ":" + key;

    /// <summary>
    /// Settings are null exactly when Problem is not None.
    /// </summary>
    private static SettingsReadResult Fail(SettingsProblem problem) => new(null, problem);

    /// <summary>
    /// A minFraud account identifier: a decimal number, up to twenty
    /// digits.
    /// </summary>
    private static bool IsAccountId(string value)
    {
        return value.Length is > 0 and <= MaxAccountIdLength && value.All(char.IsAsciiDigit);
    }

    /// <summary>
    /// A minFraud license key: up to 255 printable ASCII characters, with
    /// no spaces.
    /// </summary>
    private static bool IsLicenseKey(string value)
    {
        return value.Length is > 0 and <= MaxLicenseKeyLength
            && value.All(static c => c is >= FirstPrintable and <= LastPrintable);
    }

    private static bool TryReadDecimal(string? value, decimal fallback, out decimal result)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            result = fallback;
            return true;
        }

        return decimal.TryParse(value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out result);
    }
}

/// <summary>
/// The two score thresholds a risk level is derived from.
/// </summary>
public sealed record RiskThresholds
{
    /// <summary>
    /// The lowest number a threshold can be, on the vendor's scale.
    /// </summary>
    public const decimal Minimum = 0m;

    /// <summary>
    /// The highest number a threshold can be, on the vendor's scale.
    /// </summary>
    public const decimal Maximum = 100m;

    /// <summary>
    /// Creates a pair of thresholds.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Either value is outside the vendor's zero-to-one-hundred scale, or
    /// the review threshold is higher than the reject threshold.
    /// </exception>
    public RiskThresholds(decimal review, decimal reject)
    {
        // Both bounds are inclusive and equal thresholds are allowed, so 50 and 50 is a valid
        // pair.
        ArgumentOutOfRangeException.ThrowIfLessThan(review, Minimum);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(review, Maximum);
        ArgumentOutOfRangeException.ThrowIfLessThan(reject, Minimum);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(reject, Maximum);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(review, reject);

        Review = review;
        Reject = reject;
    }

    /// <summary>
    /// The score at or above which an order is reported as needing review.
    /// </summary>
    public decimal Review { get; }

    /// <summary>
    /// The score at or above which an order is reported as highest risk.
    /// </summary>
    public decimal Reject { get; }

    /// <summary>
    /// Indicates whether the two values form a usable threshold pair.
    /// </summary>
    public static bool AreValid(decimal review, decimal reject)
    {
        // Must accept exactly what the constructor accepts, since Read relies on this check to
        // avoid its exceptions.
        return review is >= Minimum and <= Maximum && reject is >= Minimum and <= Maximum && review <= reject;
    }
}

/// <summary>
/// The outcome of reading settings: the snapshot, or the reason there is no
/// usable one.
/// </summary>
public sealed record SettingsReadResult(MinFraudSettings? Settings, SettingsProblem Problem);
