using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Endpoints;

/// <summary>The JSON body of a review decision from the client area.</summary>
public sealed class ReviewInput
{
    /// <summary>The decision, "approve" or "reject".</summary>
    [JsonPropertyName("decision")]
    public string? Decision { get; init; }
}
