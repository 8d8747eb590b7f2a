/*
 * Carries a screening request's JSON body as nullable, init-only properties bound to camelCase
 * names; OrderInputValidator.Validate trims, checks and normalizes them before anything reaches
 * the vendor.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Screening;

/// <summary>
/// The order fields a screening request carries - all optional JSON members, matching the HTTP body.
/// </summary>
public sealed class OrderScreeningInput
{
    /// <summary>
    /// The only member Validate requires: a missing or unparseable address is rejected, while every
    /// other member may be absent.
    /// </summary>
    [JsonPropertyName("ipAddress")]
    public string? IpAddress { get; init; }

    [JsonPropertyName("email")]
    public string? Email { get; init; }

    [JsonPropertyName("billCountry")]
    public string? BillCountry { get; init; }

    [JsonPropertyName("billAddress")]
    public string? BillAddress { get; init; }

    [JsonPropertyName("billCity")]
    public string? BillCity { get; init; }

    [JsonPropertyName("billState")]
    public string? BillState { get; init; }

    [JsonPropertyName("billZipCode")]
    public string? BillZipCode { get; init; }

    /// <summary>
    /// When present, it must lie between 0 and 1,000,000,000 inclusive; null passes through
    /// unchanged.
    /// </summary>
    [JsonPropertyName("amount")]
    public decimal? Amount { get; init; }

    [JsonPropertyName("currency")]
    public string? Currency { get; init; }

    [JsonPropertyName("paymentMode")]
    public string? PaymentMode { get; init; }

    /// <summary>
    /// Accepted only as exactly 6 or 8 ASCII digits after trimming.
    /// </summary>
    [JsonPropertyName("binNumber")]
    public string? BinNumber { get; init; }
}
