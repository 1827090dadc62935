// Stand-in for the hosting panel's plugin SDK: what the panel tells a plugin about its invoices and
// its client, with the panel side's in-memory host that the example and the tests use.
namespace Hostpanel.Sdk.Plugins.Host;

/// <summary>The panel, as a plugin call sees it.</summary>
public interface IPluginHost
{
    /// <summary>The panel's invoices.</summary>
    Task<IReadOnlyList<PluginInvoice>> ListInvoicesAsync(CancellationToken ct);

    /// <summary>The calling client's profile, or null when there is none.</summary>
    Task<PluginProfile?> GetProfileAsync(CancellationToken ct);
}

/// <summary>One invoice of the panel.</summary>
public sealed record PluginInvoice(int Id, decimal Total, string Currency);

/// <summary>A client's profile.</summary>
public sealed record PluginProfile(string? Email);

/// <summary>The panel side: a host over a given list of invoices and a profile.</summary>
public sealed class InMemoryPluginHost(IReadOnlyList<PluginInvoice> invoices, PluginProfile? profile) : IPluginHost
{
    /// <inheritdoc/>
    public Task<IReadOnlyList<PluginInvoice>> ListInvoicesAsync(CancellationToken ct) => Task.FromResult(invoices);

    /// <inheritdoc/>
    public Task<PluginProfile?> GetProfileAsync(CancellationToken ct) => Task.FromResult(profile);
}
