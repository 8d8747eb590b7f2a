namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Settings;

/// <summary>
/// The dotted configuration keys this plugin reads, derived from its own manifest id so that the two can never
/// drift apart.
/// </summary>
public static class SettingKeys
{
    /// <summary>The plugin's portable identifier — namespace, manifest <c>id</c> and configuration prefix.</summary>
    public const string PluginId = "fraudlabs-pro";

    /// <summary>The key that authenticates every request.</summary>
    public const string ApiKey = "apiKey";

    /// <summary>The score at which an order goes to manual review.</summary>
    public const string ReviewScore = "reviewScore";

    /// <summary>The score at which an order is rejected outright.</summary>
    public const string RejectScore = "rejectScore";

    /// <summary>The review score used when none is configured.</summary>
    public const int DefaultReviewScore = 50;

    /// <summary>The reject score used when none is configured.</summary>
    public const int DefaultRejectScore = 80;

    /// <summary>
    /// The full dotted key for a <c>Settings</c> binding, matching the manifest's <c>SettingPath</c>.
    /// </summary>
    /// <param name="key">One of this class's constants.</param>
    /// <returns><c>integration:fraudlabs-pro:{key}</c>.</returns>
    public static string PathOf(string key) => $"integration:{PluginId}:{key}";
}
