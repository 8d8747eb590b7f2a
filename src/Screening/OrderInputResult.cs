using Renrelia.Hostpanel.Plugins.FraudLabsPro.Domain;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Screening;

/// <summary>The order assembled for screening, or the reason there is no order to screen.</summary>
/// <param name="Order">The order, assembled; <see langword="null"/> when it could not be assembled.</param>
/// <param name="ErrorCode">
/// The client's language key for why the order was not assembled; <see langword="null"/> when it was.
/// </param>
public sealed record OrderInputResult(OrderDetails? Order, string? ErrorCode)
{
    /// <summary>Wraps an assembled order.</summary>
    /// <param name="order">The order.</param>
    /// <returns>A result carrying it.</returns>
    public static OrderInputResult Valid(OrderDetails order) => new(order, null);

    /// <summary>Records why there was no order to screen.</summary>
    /// <param name="code">The client's language key for the refusal.</param>
    /// <returns>A result carrying no order.</returns>
    public static OrderInputResult Invalid(string code) => new(null, code);
}
