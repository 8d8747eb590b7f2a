// Stand-in for the Hostpanel plugin SDK (not the real SDK): only the members this plugin calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Lifecycle;

/// <summary>A plugin that reports its health to the host.</summary>
public interface IPluginStatus
{
    /// <summary>Reports the plugin's health now.</summary>
    Task<PluginStatusReport> GetStatusAsync(CancellationToken ct);
}

/// <summary>A plugin's health, with an optional message for the operator.</summary>
/// <param name="Health">The health.</param>
/// <param name="Message">What the operator is told.</param>
public sealed record PluginStatusReport(PluginHealth Health, string? Message = null);
