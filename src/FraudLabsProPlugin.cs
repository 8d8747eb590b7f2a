/*
 * Serves the fraud-screening plugin to the host through three entry points. HandleAsync routes
 * backoffice calls to screening, review, verdict lookup and the connection test. GetStatusAsync
 * reports health from an API-key check, and ScoreAsync gives the host an optional checkout score.
 * The public constructor reads settings from configuration and chains down to the internal one,
 * which builds a single verdict store shared by the screening and review services, so a review
 * works on the verdict a screen recorded. Vendor faults raised here become status reports, null
 * scores or problem replies, while the screen, verdict and review routes leave error handling to
 * those services.
 */
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Fraud;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Domain;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Endpoints;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Screening;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Settings;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Vendor;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro;

/// <summary>
/// The FraudLabs Pro screening plugin: it registers the host's fraud-scoring
/// capability, screens held orders, records reviews into the vendor's learning
/// model, and provides the API-key connection health check.
/// </summary>
public sealed class FraudLabsProPlugin : IPluginEndpoints, IPluginStatus, IFraudScoringPlugin
{
    /// <summary>
    /// These are the HTTP codes for problem replies: 400 for unreadable input, 404 for unknown
    /// routes or verdicts, 409 for review outcomes that refuse the decision, and 502 when a vendor
    /// call fails.
    /// </summary>
    private const int StatusBadRequest = 400;
    private const int StatusNotFound = 404;
    private const int StatusConflict = 409;
    private const int StatusBadGateway = 502;
    /// <summary>
    /// These are the exact, case-sensitive words accepted as a review decision, so "Approve" or
    /// "APPROVE" gets a DecisionInvalid reply.
    /// </summary>
    private const string ApproveWord = "approve";
    private const string RejectWord = "reject";

    private readonly ScreeningService _screening;
    private readonly ReviewService _reviews;
    /// <summary>
    /// The client is kept next to the services because the status check and the connection test
    /// call the vendor directly.
    /// </summary>
    private readonly IFraudLabsProClient _client;
    private readonly ILogger _logger;

    /// <summary>
    /// This is the host-facing constructor: it reads settings once and delegates, so the production
    /// wiring lives in one place.
    /// </summary>
    public FraudLabsProPlugin(
        IConfiguration configuration,
        IPluginStore store,
        IPanelTransport transport,
        ILogger<FraudLabsProPlugin> logger)
        : this(SettingsReader.Read(configuration), transport, store, logger)
    {
    }

    /// <summary>
    /// Builds the production client against the vendor's production origin with the default
    /// timeout, and uses the system clock for both the client and the services.
    /// </summary>
    private FraudLabsProPlugin(
        FraudLabsProSettings settings,
        IPanelTransport transport,
        IPluginStore store,
        ILogger logger)
        : this(
            settings.Thresholds,
            new FraudLabsProClient(
                transport,
                settings.ApiKey,
                FraudLabsProClient.ProductionOrigin,
                FraudLabsProClient.DefaultTimeout,
                TimeProvider.System),
            store,
            TimeProvider.System,
            logger)
    {
    }

    /// <summary>Builds the plugin around an explicit vendor client, store and clock.</summary>
    internal FraudLabsProPlugin(
        ScoreThresholds thresholds,
        IFraudLabsProClient client,
        IPluginStore store,
        TimeProvider timeProvider,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(logger);
        // One VerdictStore is shared by both services, so a review reads and updates the same
        // verdicts that screening wrote.
        var verdicts = new VerdictStore(store);
        _client = client;
        _logger = logger;
        _screening = new ScreeningService(client, verdicts, thresholds, timeProvider, logger);
        _reviews = new ReviewService(client, verdicts, timeProvider, logger);
    }

    /// <inheritdoc />
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);
        // A call from any other area gets the same 404 as an unknown route.
        if (call.Area != PluginArea.Backoffice)
        {
            return PluginReply.Problem(StatusNotFound, ProblemCodes.RouteNotFound);
        }

        // Method and route are matched together, so a GET to the screen route or a POST to the
        // verdict route also falls through to 404.
        return (call.Method, call.Route) switch
        {
            (PluginRouteMethod.Post, PluginRoutes.Screen) => await ScreenAsync(call, ct),
            (PluginRouteMethod.Post, PluginRoutes.Review) => await ReviewAsync(call, ct),
            (PluginRouteMethod.Get, PluginRoutes.Verdict) => await ReadVerdictAsync(call, ct),
            (PluginRouteMethod.Get, PluginRoutes.Connection) => await TestConnectionAsync(ct),
            _ => PluginReply.Problem(StatusNotFound, ProblemCodes.RouteNotFound),
        };
    }

    /// <inheritdoc />
    public async Task<PluginStatusReport> GetStatusAsync(CancellationToken ct)
    {
        try
        {
            // Maps the key check onto health: Valid is operational, InvalidKey is unavailable, and
            // any other result is degraded, because the vendor answered without confirming the
            // key.
            return await _client.CheckKeyAsync(ct) switch
            {
                KeyCheck.Valid => new PluginStatusReport(PluginHealth.Operational),
                KeyCheck.InvalidKey => new PluginStatusReport(
                    PluginHealth.Unavailable,
                    "FraudLabs Pro refused the API key."),
                _ => new PluginStatusReport(
                    PluginHealth.Degraded,
                    "FraudLabs Pro answered, but the key could not be confirmed."),
            };
        }
        catch (FraudLabsProException fault)
        {
            // A vendor fault also reports Unavailable, with the fault kind in the message; other
            // exception types propagate.
            return new PluginStatusReport(
                PluginHealth.Unavailable,
                $"FraudLabs Pro could not be reached ({fault.Fault}).");
        }
    }

    /// <summary>
    /// Screens the dry signals the host already holds. Any failure, and any
    /// cancellation of the host's token, yields <c>null</c>, leaving the host
    /// to decide without this signal.
    /// </summary>
    public async Task<FraudScore?> ScoreAsync(FraudScoringContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // SignalCheck.From returns null when the context has no usable IP address, and in that
        // case the vendor is never called.
        SignalCheck? check = SignalCheck.From(context);
        if (check is null)
        {
            _logger.LogWarning("FraudLabs Pro score skipped: the request has no valid IP address.");
            return null;
        }

        try
        {
            VendorScreenResult result = await _client.ScoreSignalsAsync(check, ct);
            return ToScore(result);
        }
        catch (FraudLabsProException fault)
        {
            _logger.LogWarning(
                "FraudLabs Pro score failed ({Fault}); the host decides without it.",
                fault.Fault);
            // Vendor faults are logged and swallowed, because the score is only optional input to
            // the host's decision.
            return null;
        }
        // The host bounds a synchronous checkout score, and an expired budget
        // surfaces here as the caller's own token tripping. That is not
        // FraudLabs Pro misbehaving: the host has already decided, and records
        // the optional check as skipped. A cancellation the caller did not ask
        // for still propagates.
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _logger.LogWarning(
                "FraudLabs Pro score was cancelled by the host; the host decides without it.");
            return null;
        }
    }

    /// <summary>Turns a vendor reply into score data the host aggregates.</summary>
    internal static FraudScore ToScore(VendorScreenResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Reasons are added independently. A Reject status with a proxy IP yields both
        // HighRiskScore and ProxyDetected. A clean reply yields an empty list, and its score is
        // still passed through.
        var reasons = new List<FraudScoreReason>();
        if (result.Status == VendorStatus.Reject)
        {
            reasons.Add(FraudScoreReason.HighRiskScore);
        }

        if (result.IsProxy)
        {
            reasons.Add(FraudScoreReason.ProxyDetected);
        }

        // The vendor score and IP country go to FraudScore.Create unchanged; weighing them is left
        // to the host.
        return FraudScore.Create(result.Score, reasons, result.IpCountry);
    }

    private async Task<PluginReply> ScreenAsync(PluginCall call, CancellationToken ct)
    {
        // An empty body, malformed JSON and a literal null all come back as null and map to
        // BodyInvalid.
        OrderScreeningInput? body = ReadBody<OrderScreeningInput>(call);
        if (body is null)
        {
            return PluginReply.Problem(StatusBadRequest, ProblemCodes.BodyInvalid);
        }

        // The order reference comes from the route values and is validated together with the body.
        // A failed validation carries its own error code, and BodyInvalid is used when it has
        // none.
        OrderInputResult input = OrderInputValidator.Validate(OrderRefOf(call), body);
        if (input.Order is not { } order)
        {
            return PluginReply.Problem(StatusBadRequest, input.ErrorCode ?? ProblemCodes.BodyInvalid);
        }

        ScreeningVerdict verdict = await _screening.ScreenAsync(order, ct);
        return PluginReply.Json(VerdictView.From(verdict));
    }

    private async Task<PluginReply> ReadVerdictAsync(PluginCall call, CancellationToken ct)
    {
        string orderRef = OrderRefOf(call);
        // Rejected with 400 before any store lookup, which keeps a malformed reference apart from
        // an unknown one (404).
        if (!OrderReference.IsValid(orderRef))
        {
            return PluginReply.Problem(StatusBadRequest, ProblemCodes.OrderRefInvalid);
        }

        ScreeningVerdict? verdict = await _screening.GetAsync(orderRef, ct);
        return verdict is null
            ? PluginReply.Problem(StatusNotFound, ProblemCodes.VerdictNotFound)
            : PluginReply.Json(VerdictView.From(verdict));
    }

    private async Task<PluginReply> ReviewAsync(PluginCall call, CancellationToken ct)
    {
        string orderRef = OrderRefOf(call);
        if (!OrderReference.IsValid(orderRef))
        {
            return PluginReply.Problem(StatusBadRequest, ProblemCodes.OrderRefInvalid);
        }

        ReviewInput? body = ReadBody<ReviewInput>(call);
        // A missing body, unreadable JSON, a null decision or any other word all reach the default
        // arm and become DecisionInvalid.
        ReviewDecision? decision = body?.Decision switch
        {
            ApproveWord => ReviewDecision.Approve,
            RejectWord => ReviewDecision.Reject,
            _ => null,
        };
        if (decision is not { } value)
        {
            return PluginReply.Problem(StatusBadRequest, ProblemCodes.DecisionInvalid);
        }

        // A null result means no verdict exists for this reference.
        ReviewResult? review = await _reviews.ReviewAsync(orderRef, value, ct);
        if (review is null)
        {
            return PluginReply.Problem(StatusNotFound, ProblemCodes.VerdictNotFound);
        }

        // A Recorded outcome with no verdict attached falls to the default 404, as does any
        // outcome not listed here. NotHeld and Conflict are both 409 but carry distinct codes.
        // FeedbackFailed is 502, because the vendor call behind the review failed.
        return review.Outcome switch
        {
            ReviewOutcome.Recorded when review.Verdict is { } recorded =>
                PluginReply.Json(VerdictView.From(recorded)),
            ReviewOutcome.NotHeld => PluginReply.Problem(StatusConflict, ProblemCodes.OrderNotHeld),
            ReviewOutcome.Conflict => PluginReply.Problem(StatusConflict, ProblemCodes.ReviewConflict),
            ReviewOutcome.FeedbackFailed => PluginReply.Problem(StatusBadGateway, ProblemCodes.FeedbackFailed),
            _ => PluginReply.Problem(StatusNotFound, ProblemCodes.VerdictNotFound),
        };
    }

    private async Task<PluginReply> TestConnectionAsync(CancellationToken ct)
    {
        try
        {
            // Unlike GetStatusAsync, this returns the key state as data in a normal reply, and
            // only a vendor fault becomes an error reply.
            KeyCheck check = await _client.CheckKeyAsync(ct);
            string state = check switch
            {
                KeyCheck.Valid => "valid",
                KeyCheck.InvalidKey => "invalidKey",
                _ => "unknown",
            };
            return PluginReply.Json(new ConnectionView(state));
        }
        catch (FraudLabsProException fault)
        {
            _logger.LogWarning("The FraudLabs Pro connection test failed ({Fault}).", fault.Fault);
            // Logs the fault kind and answers 502 VendorUnavailable; other exception types
            // propagate.
            return PluginReply.Problem(StatusBadGateway, ProblemCodes.VendorUnavailable);
        }
    }

    /// <summary>
    /// A missing route value becomes an empty string, which the callers then pass to reference
    /// validation.
    /// </summary>
    private static string OrderRefOf(PluginCall call) =>
        call.RouteValues.TryGetValue(PluginRoutes.OrderRefValue, out string? value) ? value : string.Empty;

    private static T? ReadBody<T>(PluginCall call)
        where T : class
    {
        // An empty body returns null at once, without calling the serializer.
        if (call.Body.IsEmpty)
        {
            return null;
        }

        try
        {
            // Uses default serializer options, so property-name matching is case-sensitive unless
            // the target type says otherwise; a JSON null literal also yields null.
            return JsonSerializer.Deserialize<T>(call.Body.Span);
        }
        catch (JsonException)
        {
            // JsonException covers both malformed JSON and values that do not fit the type, and
            // both become a null body.
            return null;
        }
    }
}
