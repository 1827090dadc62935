// Stand-in for the hosting panel's plugin SDK: the status a plugin reports to the panel.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Lifecycle;

/// <summary>A plugin that reports its own health.</summary>
public interface IPluginStatus
{
    /// <summary>Reports the plugin's health.</summary>
    Task<PluginStatusReport> GetStatusAsync(CancellationToken ct);
}

/// <summary>A plugin's health and the message shown beside it.</summary>
public sealed record PluginStatusReport(PluginHealth Health, string Message);
