namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Endpoints;

/// <summary>
/// The plugin's own Web API route templates and path-parameter names. They are
/// absolute inside the plugin and are mapped under the platform's plugin prefix.
/// </summary>
public static class PluginRoutes
{
    /// <summary>Path-parameter name carrying the stable order reference.</summary>
    public const string OrderRefValue = "orderRef";

    /// <summary>The order screening route.</summary>
    public const string Screen = "/orders/{orderRef}/screen";

    /// <summary>The route for an order's screening verdict.</summary>
    public const string Verdict = "/orders/{orderRef}/verdict";

    /// <summary>The route that records the operator's decision on a held order.</summary>
    public const string Review = "/orders/{orderRef}/review";

    /// <summary>
    /// The connection route, which checks whether an API key is a key the vendor
    /// accepts.
    /// </summary>
    public const string Connection = "/connection";
}
