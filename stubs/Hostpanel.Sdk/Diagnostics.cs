// Stand-in for the hosting panel's plugin SDK: the marker of a member whose value must not be printed.
namespace Hostpanel.Sdk.Plugins.Diagnostics;

/// <summary>Marks a member whose value is kept out of printed output.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class SecretMemberAttribute : Attribute
{
}
