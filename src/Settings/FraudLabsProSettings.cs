using Hostpanel.Sdk.Plugins.Diagnostics;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Domain;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Settings;

/// <summary>The operator's FraudLabs Pro configuration.</summary>
/// <param name="ApiKey">The key that authenticates every request.</param>
/// <param name="Thresholds">The scores that separate approve, review and reject.</param>
public sealed record FraudLabsProSettings(string ApiKey, ScoreThresholds Thresholds)
{
    /// <summary>The key that authenticates every request.</summary>
    [SecretMember]
    public string ApiKey { get; init; } = ApiKey;
}
