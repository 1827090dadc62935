namespace Renrelia.Plugins.MinFraud.Settings;

/// <summary>What is missing from a usable configuration - one variant apiece.</summary>
public enum SettingsProblem
{
    /// <summary>
    /// None means nothing is missing and the configuration is usable.
    /// </summary>
    None,
    AccountIdInvalid,
    LicenseKeyInvalid,
    ServiceInvalid,
    ThresholdsInvalid
}
