// Stand-in for the hosting panel's plugin SDK: the calls the panel routes to a plugin and its replies.
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Store;

namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>A plugin that answers routes of its own.</summary>
public interface IPluginEndpoints
{
    /// <summary>Answers one call.</summary>
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}

/// <summary>One call to a plugin route: the route is the template, its values come apart.</summary>
public sealed record PluginCall(
    PluginArea Area,
    PluginRouteMethod Method,
    string Route,
    IReadOnlyDictionary<string, string> RouteValues,
    IPluginHost Host,
    IPluginStore Store);

/// <summary>What the panel sends back: a status and a JSON body.</summary>
public sealed record PluginReply(int StatusCode, string Body)
{
    /// <summary>An error reply whose body names the problem.</summary>
    public static PluginReply Problem(int statusCode, string code) =>
        new(statusCode, JsonSerializer.Serialize(new { error = code }));

    /// <summary>A 200 reply with the value as JSON.</summary>
    public static PluginReply Json<T>(T value) => new(200, JsonSerializer.Serialize(value));
}
