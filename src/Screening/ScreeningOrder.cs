using Hostpanel.Sdk.Plugins.Diagnostics;

namespace Renrelia.Plugins.MinFraud.Screening;

/// <summary>One order as the screen sees it.
/// <para>The personal values are <see cref="SecretMemberAttribute"/>-marked so
/// a stray log of this structure names a field, never its value.</para></summary>
/// <param name="InvoiceId">The invoice's id — the key its verdict is stored
/// under.</param>
/// <param name="Email">The client's contact address.</param>
/// <param name="IpAddress">The address the shopper's request came from.</param>
/// <param name="Billing">The client's address.</param>
/// <param name="Amount">The order's total, in <paramref name="Currency"/>.</param>
/// <param name="Currency">The order's currency.</param>
public sealed partial record ScreeningOrder(
    int InvoiceId,
    [property: SecretMember] string Email,
    [property: SecretMember] string IpAddress,
    BillingAddress Billing,
    decimal Amount,
    string Currency);
