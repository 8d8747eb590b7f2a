using Hostpanel.Sdk.Plugins.Diagnostics;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Domain;

/// <summary>The order details screened, in the core's own terms.</summary>
/// <param name="OrderRef">The order's reference.</param>
/// <param name="IpAddress">The customer's IP address.</param>
/// <param name="Email">The customer's email address.</param>
/// <param name="BillCountry">The billing country.</param>
/// <param name="BillAddress">The billing address.</param>
/// <param name="BillCity">The billing city.</param>
/// <param name="BillState">The billing state.</param>
/// <param name="BillZipCode">The billing ZIP code.</param>
/// <param name="Amount">The order amount.</param>
/// <param name="Currency">The order's currency.</param>
/// <param name="PaymentMode">The order's payment mode.</param>
/// <param name="BinNumber">The card's BIN number, where one is taken.</param>
public sealed record OrderDetails(
    string OrderRef,
    [property: SecretMember] string? IpAddress,
    [property: SecretMember] string? Email,
    string? BillCountry,
    [property: SecretMember] string? BillAddress,
    [property: SecretMember] string? BillCity,
    [property: SecretMember] string? BillState,
    [property: SecretMember] string? BillZipCode,
    decimal? Amount,
    string? Currency,
    string? PaymentMode,
    [property: SecretMember] string? BinNumber);
