using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Endpoints;

/// <summary>
/// JSON returned to the admin panel after a connection test.
/// </summary>
/// <param name="Result">The classification of the test's outcome.</param>
public sealed record ConnectionView(
    [property: JsonPropertyName("result")] string Result);
