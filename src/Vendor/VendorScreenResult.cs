using Renrelia.Hostpanel.Plugins.FraudLabsPro.Domain;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Vendor;

/// <summary>What the vendor recorded for a screened order.</summary>
/// <param name="TransactionId">The identifier the vendor gave the transaction, from <c>fraudlabspro_id</c>.</param>
/// <param name="Score">The vendor's score, 1–100 (<c>fraudlabspro_score</c>).</param>
/// <param name="Status">The decision for the order (<c>fraudlabspro_status</c>).</param>
/// <param name="IpCountry">
/// The country FraudLabs Pro located the order's address in, from <c>ip_geolocation.country_code</c>, or
/// <see langword="null"/> when it located none.
/// </param>
/// <param name="IsProxy">
/// Whether FraudLabs Pro judged the address to be an open proxy, from <c>ip_geolocation.is_proxy</c>.
/// </param>
public sealed record VendorScreenResult(string TransactionId, int Score, VendorStatus Status)
{
    /// <summary>The country FraudLabs Pro located the order's address in; <see langword="null"/> when it located none.</summary>
    public string? IpCountry { get; init; }

    /// <summary>Whether FraudLabs Pro judged the address to be an open proxy.</summary>
    public bool IsProxy { get; init; }
}
