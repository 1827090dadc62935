using Hostpanel.Sdk.Plugins.Diagnostics;

namespace Renrelia.Plugins.MinFraud.Screening;

/// <summary>What is asked of the vendor about one signup.</summary>
public sealed partial record SignalCheck(
    /// <summary>Whether the check is for a new registration.</summary>
    bool IsRegistration,
    /// <summary>The signup's IP address - kept out of printed output.</summary>
    [property: SecretMember] string IpAddress,
    /// <summary>The domain of the signup's e-mail address.</summary>
    string EmailDomain,
    /// <summary>The signup's billing country.</summary>
    string BillingCountry);
