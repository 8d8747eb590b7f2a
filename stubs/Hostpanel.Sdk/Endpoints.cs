// Stand-in for the Hostpanel plugin SDK (not the real SDK): only the members this plugin calls.
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>A plugin that serves its own routes through the host.</summary>
public interface IPluginEndpoints
{
    /// <summary>Answers one call to one of the plugin's routes.</summary>
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}

/// <summary>One call the host routes to a plugin.</summary>
/// <param name="Area">The part of the panel the call comes from.</param>
/// <param name="Method">The HTTP method.</param>
/// <param name="Route">The route template the call matched, as the plugin declares it.</param>
/// <param name="RouteValues">The values of the template's parameters.</param>
/// <param name="Body">The request body.</param>
public sealed record PluginCall(
    PluginArea Area,
    PluginRouteMethod Method,
    string Route,
    IReadOnlyDictionary<string, string> RouteValues,
    ReadOnlyMemory<byte> Body);

/// <summary>A plugin's answer: an HTTP status and a JSON body.</summary>
/// <param name="Status">The HTTP status.</param>
/// <param name="Body">The JSON body.</param>
public sealed record PluginReply(int Status, string Body)
{
    /// <summary>A 200 answer carrying the value, serialised by its runtime type.</summary>
    public static PluginReply Json(object value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new PluginReply(200, JsonSerializer.Serialize(value, value.GetType()));
    }

    /// <summary>An error answer carrying a machine code.</summary>
    public static PluginReply Problem(int status, string code) =>
        new(status, JsonSerializer.Serialize(new Dictionary<string, string> { ["code"] = code }));
}
