using System;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Domain;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Vendor;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Screening;

/// <summary>
/// Screens an order against FraudLabs Pro at most once and makes the verdict readable afterwards.
///
/// Screening is idempotent: a stored verdict is read back rather than asked for again. FraudLabs Pro
/// counts every request against the license quota, so a result that was paid for must never be
/// requested twice.
/// </summary>
public sealed class ScreeningService
{
    private readonly IFraudLabsProClient _client;
    private readonly VerdictStore _verdicts;
    private readonly ScoreThresholds _thresholds;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    public ScreeningService(
        IFraudLabsProClient client,
        VerdictStore verdicts,
        ScoreThresholds thresholds,
        TimeProvider timeProvider,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(verdicts);
        ArgumentNullException.ThrowIfNull(thresholds);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);

        _client = client;
        _verdicts = verdicts;
        _thresholds = thresholds;
        _time = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Screens an order, or returns the verdict already recorded for it.
    ///
    /// A vendor failure - rejection, quota, rate limit, or an unreachable service - is turned into a
    /// <see cref="FraudDecision.Review"/> verdict, so an order that could not be screened is held
    /// rather than let through.
    /// </summary>
    /// <param name="order">The order to screen.</param>
    /// <param name="ct">Cancels the request when the shop disconnects.</param>
    public async Task<ScreeningVerdict> ScreenAsync(OrderDetails order, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(order);

        // A stored verdict is returned without taking a claim or calling the vendor.
        var existing = await _verdicts.GetAsync(order.OrderRef, ct);

        if (existing is not null)
        {
            return existing;
        }

        // Claim the order first, so concurrent requests for it do not each pay for a screen; a request
        // that finds the order already claimed is held while the other one finishes.
        if (!await _verdicts.TryClaimAsync(order.OrderRef, ct))
        {
            // This held verdict is not stored, so once the other request finishes, a later call
            // reads that request's verdict instead.
            return Held(order.OrderRef, VerdictCause.InProgress);
        }

        try
        {
            // Another process may have finished while this request was waiting for its turn.
            var recorded = await _verdicts.GetAsync(order.OrderRef, ct);

            if (recorded is not null)
            {
                return recorded;
            }

            // A vendor failure comes back as a held verdict and is stored like any other. Later
            // calls return it rather than screening again.
            var verdict = await AskVendorAsync(order, ct);

            // The verdict is stored before the finally block releases the claim, so the next
            // claimant finds it on its re-read. The vendor has answered and counted the call, so
            // the save is not cancelled when the shop disconnects.
            return await StoreAsync(verdict, CancellationToken.None);
        }
        finally
        {
            // Always released, or the order is held until the claim simply lapses.
            await _verdicts.ReleaseAsync(order.OrderRef, CancellationToken.None);
        }
    }

    /// <summary>
    /// Reads back the verdict recorded for an order, or <see langword="null"/> when it has none.
    /// </summary>
    /// <param name="orderRef">The order's reference.</param>
    /// <param name="ct">Cancels the read when the request is cancelled.</param>
    public Task<ScreeningVerdict?> GetAsync(string orderRef, CancellationToken ct) =>
        _verdicts.GetAsync(orderRef, ct);

    /// <summary>
    /// Only FraudLabsProException is turned into a verdict; any other exception reaches the caller
    /// after the claim is released.
    /// </summary>
    private async Task<ScreeningVerdict> AskVendorAsync(OrderDetails order, CancellationToken ct)
    {
        try
        {
            var result = await _client.ScreenAsync(order, ct);
            var decision = VerdictPolicy.Decide(result.Status, result.Score, _thresholds);

            return new ScreeningVerdict(
                order.OrderRef,
                decision,
                VerdictCause.Screened,
                result.Score,
                result.Status,
                result.TransactionId,
                _time.GetUtcNow(),
                Review: null);
        }
        catch (FraudLabsProException error)
        {
            // Any vendor failure sets the order aside rather than letting it through unscreened; a
            // transient one marks it not screened, any other unscreenable.
            _logger.LogWarning(
                "FraudLabs Pro screening of an order failed ({Fault}, vendor code {ErrorCode}); the order is held for review.",
                error.Fault,
                error.ErrorCode);

            // Rate limiting and an unreachable service count as NotScreened; every other fault,
            // such as quota or rejection, counts as Unscreenable.
            var cause = error.Fault is VendorFault.RateLimited or VendorFault.Unreachable
                ? VerdictCause.NotScreened
                : VerdictCause.Unscreenable;

            return Held(order.OrderRef, cause);
        }
    }

    private async Task<ScreeningVerdict> StoreAsync(ScreeningVerdict verdict, CancellationToken ct)
    {
        try
        {
            await _verdicts.SaveAsync(verdict, ct);
            return verdict;
        }
        catch (PluginStoreQuotaException)
        {
            // The vendor answered but there is nowhere to keep the answer. Hold the order rather than
            // pass one whose verdict was never recorded.
            //
            // The log deliberately does not name the order: operators often share logs with the
            // vendor when troubleshooting.
            _logger.LogError("The FraudLabs Pro verdict of an order could not be stored: the plugin store is full. The order is held for review.");

            // This verdict is not stored, so a later screen of the same order finds none and asks
            // the vendor again. The vendor's score, status and transaction ID are kept on the
            // returned copy.
            return verdict with
            {
                Decision = FraudDecision.Review,
                Cause = VerdictCause.StoreUnavailable,
            };
        }
    }

    /// <summary>
    /// A held verdict carries no score, status or transaction ID, so a review of it is recorded
    /// without sending feedback.
    /// </summary>
    private ScreeningVerdict Held(string orderRef, VerdictCause cause) => new(
        orderRef,
        FraudDecision.Review,
        cause,
        Score: null,
        VendorStatus: null,
        TransactionId: null,
        ScreenedAt: _time.GetUtcNow(),
        Review: null);
}
