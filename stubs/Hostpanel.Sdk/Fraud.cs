// Stand-in for the Hostpanel plugin SDK (not the real SDK): only the members this plugin calls.
namespace Hostpanel.Sdk.Plugins.Fraud;

/// <summary>A plugin that scores a checkout's signals for the host.</summary>
public interface IFraudScoringPlugin
{
    /// <summary>Scores the signals, or gives <see langword="null"/> for no score.</summary>
    Task<FraudScore?> ScoreAsync(FraudScoringContext context, CancellationToken ct);
}

/// <summary>The signals the host holds for one checkout.</summary>
/// <param name="IpAddress">The customer's IP address.</param>
/// <param name="EmailDomain">The domain of the customer's e-mail address.</param>
/// <param name="BillingCountry">The billing country.</param>
public sealed record FraudScoringContext(string? IpAddress, string? EmailDomain, string? BillingCountry);

/// <summary>Why a score is high.</summary>
public enum FraudScoreReason
{
    /// <summary>The service rates the checkout as one to refuse.</summary>
    HighRiskScore = 1,

    /// <summary>The address is a proxy.</summary>
    ProxyDetected = 2,
}

/// <summary>A plugin's score of one checkout, which the host aggregates.</summary>
public sealed record FraudScore
{
    private FraudScore(int score, IReadOnlyList<FraudScoreReason> reasons, string? ipCountry)
    {
        Score = score;
        Reasons = reasons;
        IpCountry = ipCountry;
    }

    /// <summary>Gets the score.</summary>
    public int Score { get; }

    /// <summary>Gets the reasons behind it.</summary>
    public IReadOnlyList<FraudScoreReason> Reasons { get; }

    /// <summary>Gets the country the address was located in.</summary>
    public string? IpCountry { get; }

    /// <summary>Creates a score.</summary>
    public static FraudScore Create(int score, IEnumerable<FraudScoreReason> reasons, string? ipCountry)
    {
        ArgumentNullException.ThrowIfNull(reasons);
        return new FraudScore(score, reasons.ToArray(), ipCountry);
    }
}
