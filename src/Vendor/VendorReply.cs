namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Vendor;

/// <summary>A FraudLabs Pro reply as it arrived, decoded from the vendor's JSON.</summary>
/// <param name="Status">The HTTP status code the vendor answered with.</param>
/// <param name="Body">The raw response body, decoded as UTF-8 by the reader.</param>
/// <remarks>
/// <c>fraudlabspro_status</c> is the order decision. An HTTP success whose body cannot be read as the reply is
/// not understood: the answer was lost in transit, and the caller falls back to manual review.
/// </remarks>
public sealed record VendorReply(int Status, byte[] Body)
{
    /// <summary>
    /// Both bounds are inclusive: 200 and 299 count as success, while 199 and 300 do not.
    /// </summary>
    private const int FirstSuccess = 200;

    private const int LastSuccess = 299;

    /// <summary>Whether the vendor answered with an HTTP success status.</summary>
    public bool IsSuccess => Status is >= FirstSuccess and <= LastSuccess;
}
