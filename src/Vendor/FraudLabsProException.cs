namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Vendor;

/// <summary>A call to FraudLabs Pro failed at the transport or vendor level.</summary>
public sealed class FraudLabsProException : Exception
{
    public FraudLabsProException(VendorFault fault, int? errorCode = null)
        : base($"The FraudLabs Pro call failed: {fault}.")
    {
        Fault = fault;
        // This is null unless the thrower passes a vendor error code; SendAsync never passes one.
        ErrorCode = errorCode;
    }

    public VendorFault Fault { get; }

    public int? ErrorCode { get; }
}
