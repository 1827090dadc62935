using Hostpanel.Sdk.Plugins.Diagnostics;

namespace Renrelia.Plugins.MinFraud.Screening;

/// <summary>The client's street address, as it appears on the invoice.
/// Every field can be absent.
/// The personal ones are <see cref="SecretMemberAttribute"/>-marked so a
/// stray log of this structure names a field, never its value.</summary>
/// <param name="FirstName">The client's first name, if on record.</param>
/// <param name="LastName">The client's last name, if on record.</param>
/// <param name="Company">The client's company, if on record.</param>
/// <param name="Address">The first street line, if on record.</param>
/// <param name="Address2">The second street line, if on record.</param>
/// <param name="City">The city, if on record.</param>
/// <param name="Region">The state, province or region, if on record.</param>
/// <param name="Postal">The postal code, if on record.</param>
/// <param name="Country">The country code, if on record.</param>
/// <param name="PhoneNumber">The phone number, if on record.</param>
public sealed partial record BillingAddress(
    [property: SecretMember] string? FirstName,
    [property: SecretMember] string? LastName,
    [property: SecretMember] string? Company,
    [property: SecretMember] string? Address,
    [property: SecretMember] string? Address2,
    [property: SecretMember] string? City,
    string? Region,
    [property: SecretMember] string? Postal,
    string? Country,
    [property: SecretMember] string? PhoneNumber);
