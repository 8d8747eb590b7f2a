using Renrelia.Hostpanel.Plugins.FraudLabsPro.Domain;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Screening;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Vendor;

/// <summary>
/// The vendor abstraction the screening core speaks to FraudLabs Pro through.
/// Screening calls resolve to the neutral <see cref="VendorScreenResult"/>.
/// </summary>
public interface IFraudLabsProClient
{
    /// <summary>Screens the order's full context.</summary>
    /// <returns>The screening result.</returns>
    Task<VendorScreenResult> ScreenAsync(OrderDetails order, CancellationToken ct);

    /// <summary>
    /// States each signal the platform saw and gets back the vendor's answer.
    /// </summary>
    /// <returns>The screening result.</returns>
    Task<VendorScreenResult> ScoreSignalsAsync(SignalCheck check, CancellationToken ct);

    /// <summary>
    /// Reports a review decision back to the vendor for the given transaction.
    /// </summary>
    Task<FeedbackOutcome> SendFeedbackAsync(string transactionId, ReviewDecision decision, CancellationToken ct);

    /// <summary>Checks whether the API key the plugin holds is a key the vendor accepts.</summary>
    Task<KeyCheck> CheckKeyAsync(CancellationToken ct);
}

/// <summary>What the vendor said to a review decision.</summary>
public enum FeedbackOutcome
{
    /// <summary>The transaction status changed with this call.</summary>
    Recorded = 1,

    /// <summary>The transaction already carried this decision.</summary>
    AlreadyRecorded = 2,
}

/// <summary>The classified ways a vendor call fails.</summary>
public enum VendorFault
{
    /// <summary>The call could not reach the vendor.</summary>
    Unreachable = 1,

    /// <summary>The vendor gave no answer within the configured deadline.</summary>
    TimedOut = 2,

    /// <summary>The vendor read the request and refused it.</summary>
    ErrorAnswer = 3,

    /// <summary>The reply could not be read for the question it claims to answer.</summary>
    InvalidReply = 4,

    /// <summary>The vendor is rate limiting the plugin; a transient failure, so the order is not screened.</summary>
    RateLimited = 5,

    /// <summary>The vendor refused the request with a non-success status and a body that is no JSON.</summary>
    Rejected = 6,
}

/// <summary>
/// The answer to whether the plugin's API key is one the vendor accepts.
/// </summary>
public enum KeyCheck
{
    /// <summary>The vendor accepts the key.</summary>
    Valid = 1,

    /// <summary>The vendor rejects the key.</summary>
    InvalidKey = 2,

    /// <summary>The key's standing is unknown.</summary>
    Unknown = 3,
}

/// <summary>The structured FraudLabs Pro error codes the plugin acts on.</summary>
public static class VendorErrorCodes
{
    /// <summary>The vendor rejects the API key.</summary>
    public const int InvalidApiKey = 10001;

    /// <summary>The API key has expired.</summary>
    public const int ApiKeyExpired = 10006;

    /// <summary>No transaction matches the feedback's id.</summary>
    public const int TransactionNotFound = 10011;

    /// <summary>The transaction has already been approved.</summary>
    public const int AlreadyApproved = 10012;

    /// <summary>The transaction has already been rejected.</summary>
    public const int AlreadyRejected = 10013;
}
