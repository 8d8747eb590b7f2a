namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Domain;

/// <summary>
/// The three answers a screening can give for an order.
/// </summary>
public enum FraudDecision
{
    /// <summary>The order is fine to take.</summary>
    Approve = 1,

    /// <summary>The order is held for an operator to look at.</summary>
    Review = 2,

    /// <summary>The order is not to be taken.</summary>
    Reject = 3,
}

/// <summary>
/// What the vendor said about a transaction, before it is combined with the
/// plugin's score thresholds into the single <see cref="FraudDecision"/> the
/// platform acts on.
/// </summary>
public enum VendorStatus
{
    /// <summary>The vendor scores the order as fine.</summary>
    Approve = 1,

    /// <summary>The vendor scores the order as worth a look.</summary>
    Review = 2,

    /// <summary>The vendor scores the order as one to refuse.</summary>
    Reject = 3,
}

/// <summary>Why a verdict carries the decision it does.</summary>
public enum VerdictCause
{
    /// <summary>The vendor screened the order and its answer was combined with the thresholds.</summary>
    Screened = 1,

    /// <summary>The vendor could not be reached, or gave no answer in time.</summary>
    VendorUnavailable = 2,

    /// <summary>The vendor's reply could not be read for the question it claims to answer.</summary>
    InvalidReply = 3,

    /// <summary>The transaction is still in progress at the vendor; its answer may change.</summary>
    InProgress = 4,

    /// <summary>The order could not be screened because the store was unavailable.</summary>
    StoreUnavailable = 5,

    /// <summary>A transient vendor failure (rate limit, unreachable service) held the order unscreened.</summary>
    NotScreened = 6,

    /// <summary>Any other vendor failure, such as quota or rejection, held the order as unscreenable.</summary>
    Unscreenable = 7,
}

/// <summary>What an operator decided about a held order.</summary>
public enum ReviewDecision
{
    /// <summary>The operator let the order through.</summary>
    Approve = 1,

    /// <summary>The operator refused the order.</summary>
    Reject = 2,
}

/// <summary>
/// The answer the plugin gives the platform for one order: the decision, why it
/// carries that decision, the score behind it (when the vendor answered), and the
/// vendor's transaction id.
/// </summary>
/// <param name="OrderRef">The order the verdict was reached for.</param>
/// <param name="Decision">What the platform is to do with the order.</param>
/// <param name="Cause">Why the verdict carries that decision.</param>
/// <param name="Score">The vendor's risk score; absent when the vendor did not answer.</param>
/// <param name="VendorStatus">What the vendor said about the transaction; absent when the vendor did not answer.</param>
/// <param name="TransactionId">The vendor's transaction id for the order, when one was recorded.</param>
/// <param name="ScreenedAt">When the verdict was last reached or refreshed.</param>
/// <param name="Review">The operator's review of a held order; absent until one is recorded.</param>
public sealed record ScreeningVerdict(
    string OrderRef,
    FraudDecision Decision,
    VerdictCause Cause,
    int? Score,
    VendorStatus? VendorStatus,
    string? TransactionId,
    DateTimeOffset ScreenedAt,
    ReviewRecord? Review = null);

/// <summary>
/// Combines the vendor's decision with the plugin's score thresholds. The
/// vendor's decision is the floor: thresholds may make the answer stricter,
/// never lenient.
/// </summary>
public static class VerdictPolicy
{
    /// <summary>
    /// Derives the platform's decision from the vendor's decision and the
    /// plugin's thresholds, taking whichever of the two answers is stricter.
    /// </summary>
    /// <param name="status">What the vendor said about the transaction.</param>
    /// <param name="score">The vendor's risk score.</param>
    /// <param name="thresholds">The plugin's cutoffs.</param>
    /// <returns>The decision the platform is to act on.</returns>
    public static FraudDecision Decide(VendorStatus status, int score, ScoreThresholds thresholds)
    {
        // A missing thresholds object fails here, naming the parameter, instead of surfacing later
        // as a null dereference in the banding call.
        ArgumentNullException.ThrowIfNull(thresholds);

        // Any status other than Approve or Reject, including Review or a value cast from an
        // undefined number, floors at Review, so an unrecognised vendor answer can never pass as
        // Approve.
        var floor = status switch
        {
            VendorStatus.Approve => FraudDecision.Approve,
            VendorStatus.Reject => FraudDecision.Reject,
            _ => FraudDecision.Review,
        };
        // This is the thresholds' own answer for the score, reached without regard to the vendor
        // status.
        var banded = thresholds.Decide(score);
        // This comparison relies on FraudDecision's numbering rising with strictness (Approve 1,
        // Review 2, Reject 3). Reordering or renumbering that enum would turn this into picking
        // the more lenient answer. For example, a vendor Approve with a Review band gives Review,
        // and a vendor Reject with an Approve band stays Reject.
        return floor >= banded ? floor : banded;
    }
}
