using System;
using System.Threading;
using System.Threading.Tasks;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Domain;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Vendor;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Screening;

/// <summary>
/// The admin's review of a held order: the decision is submitted to FraudLabs Pro as feedback and
/// recorded against the verdict the order was held under.
/// </summary>
public sealed class ReviewService
{
    private readonly IFraudLabsProClient _client;
    private readonly VerdictStore _verdicts;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    public ReviewService(
        IFraudLabsProClient client,
        VerdictStore verdicts,
        TimeProvider timeProvider,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(verdicts);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);

        _client = client;
        _verdicts = verdicts;
        _time = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Records the admin's decision against a held fraud order and reports the resulting outcome.
    ///
    /// The decision is submitted to FraudLabs Pro only when the verdict carries a transaction ID -
    /// a verdict held without reaching the vendor has none - because feedback is keyed by that ID.
    /// Should that submission fail, the decision is not recorded and
    /// <see cref="ReviewOutcome.FeedbackFailed"/> is returned, so the admin may retry.
    /// </summary>
    /// <param name="orderRef">The order's reference.</param>
    /// <param name="decision">The admin's decision.</param>
    /// <param name="ct">Cancels the request when the admin panel disconnects.</param>
    public async Task<ReviewResult> ReviewAsync(string orderRef, ReviewDecision decision, CancellationToken ct)
    {
        // Re-read before doing anything, so a race with another review settles to its verdict and a
        // retried request is answered from the record rather than submitted twice.
        var verdict = await _verdicts.GetAsync(orderRef, ct);

        if (verdict is null)
        {
            return new ReviewResult(ReviewOutcome.NotFound, null);
        }

        // A repeated review with the same decision is answered as Recorded without resubmitting. A
        // different decision is a Conflict, and the first decision stands.
        if (verdict.Review is not null)
        {
            var alreadyRecorded = verdict.Review.Decision == decision
                ? ReviewOutcome.Recorded
                : ReviewOutcome.Conflict;

            return new ReviewResult(alreadyRecorded, verdict);
        }

        // Only a held order takes a review; an approved or rejected verdict is returned unchanged.
        if (verdict.Decision != FraudDecision.Review)
        {
            return new ReviewResult(ReviewOutcome.NotHeld, verdict);
        }

        var feedbackSent = false;

        // A verdict held before reaching the vendor has no transaction ID, so its review is
        // recorded with feedback marked as not sent.
        if (verdict.TransactionId is { } transactionId)
        {
            try
            {
                await _client.SendFeedbackAsync(transactionId, decision, ct);
                feedbackSent = true;
            }
            catch (FraudLabsProException error)
            {
                // The vendor's error text is not passed on; the fault and code stay in the log.
                _logger.LogWarning(
                    "FraudLabs Pro feedback for an order failed ({Fault}, vendor code {ErrorCode}); the review was not recorded.",
                    error.Fault,
                    error.ErrorCode);

                // Nothing is saved here, so the verdict stays unreviewed and a retry goes to the
                // vendor again.
                return new ReviewResult(ReviewOutcome.FeedbackFailed, verdict);
            }
        }

        // The copy keeps the score, status and transaction ID and only adds the review.
        var reviewed = verdict with
        {
            Review = new ReviewRecord(decision, _time.GetUtcNow(), feedbackSent),
        };

        // The feedback may already be in FraudLabs Pro's case history. If the record cannot be
        // written, the next review re-reads it, finds none, and submits the decision again.
        await _verdicts.SaveAsync(reviewed, ct);

        return new ReviewResult(ReviewOutcome.Recorded, reviewed);
    }
}

/// <summary>
/// The outcome of <see cref="ReviewService.ReviewAsync"/>.
/// </summary>
/// <param name="Outcome">How the request was resolved.</param>
/// <param name="Verdict">The verdict as of the request; <see langword="null"/> only for <see cref="ReviewOutcome.NotFound"/>.</param>
public sealed record ReviewResult(ReviewOutcome Outcome, ScreeningVerdict? Verdict);
