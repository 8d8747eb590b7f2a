namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Domain;

/// <summary>
/// The two score cut-offs: a score at or above <see cref="ReviewFrom"/> needs an
/// administrator's decision, and one at or above <see cref="RejectFrom"/> is
/// rejected outright.
/// </summary>
public sealed record ScoreThresholds
{
    /// <summary>The lowest score FraudLabs Pro assigns.</summary>
    public const int MinScore = 1;

    /// <summary>The highest score FraudLabs Pro assigns.</summary>
    public const int MaxScore = 100;

    /// <summary>Creates the cut-offs.</summary>
    /// <param name="reviewFrom">The score from which an order is put to review.</param>
    /// <param name="rejectFrom">The score from which an order is rejected.</param>
    public ScoreThresholds(int reviewFrom, int rejectFrom)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(reviewFrom, MinScore);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(reviewFrom, MaxScore);
        // Checking rejectFrom against reviewFrom, which is already held to 1..100, also keeps
        // rejectFrom at 1 or more. Equal cut-offs are allowed and leave no review band: with (70,
        // 70), 69 is approved and 70 rejected.
        ArgumentOutOfRangeException.ThrowIfLessThan(rejectFrom, reviewFrom);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(rejectFrom, MaxScore);

        // With (60, 90), Decide approves 59, reviews 60 to 89 and rejects 90 and above.
        ReviewFrom = reviewFrom;
        RejectFrom = rejectFrom;
    }

    /// <summary>Gets the score from which an order is put to review.</summary>
    public int ReviewFrom { get; }

    /// <summary>Gets the score from which an order is rejected.</summary>
    public int RejectFrom { get; }

    /// <summary>
    /// Decides an order from its score, with the boundaries inclusive on reject.
    /// </summary>
    /// <param name="score">The score.</param>
    /// <returns>The decision.</returns>
    public FraudDecision Decide(int score) =>
        score >= RejectFrom ? FraudDecision.Reject :
        score >= ReviewFrom ? FraudDecision.Review :
        FraudDecision.Approve;
}
