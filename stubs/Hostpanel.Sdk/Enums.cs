// Stand-in for the Hostpanel plugin SDK (not the real SDK): only the members this plugin calls.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>The part of the panel a plugin call comes from.</summary>
public enum PluginArea
{
    /// <summary>The operators' back office.</summary>
    Backoffice = 1,

    /// <summary>The customers' client area.</summary>
    ClientArea = 2,
}

/// <summary>The HTTP method of a plugin route.</summary>
public enum PluginRouteMethod
{
    /// <summary>An HTTP GET.</summary>
    Get = 1,

    /// <summary>An HTTP POST.</summary>
    Post = 2,
}

/// <summary>The health a plugin reports to the host.</summary>
public enum PluginHealth
{
    /// <summary>The plugin works.</summary>
    Operational = 1,

    /// <summary>The plugin works in part.</summary>
    Degraded = 2,

    /// <summary>The plugin cannot do its work.</summary>
    Unavailable = 3,
}

/// <summary>The ways an outgoing plugin request fails.</summary>
public enum PluginHttpFault
{
    /// <summary>No connection could be made.</summary>
    Unreachable = 1,

    /// <summary>The deadline passed before the answer came.</summary>
    TimedOut = 2,

    /// <summary>The answer came from elsewhere or was too large.</summary>
    InvalidReply = 3,
}
