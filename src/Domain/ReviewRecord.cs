namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Domain;

/// <summary>One administrator decision on a screened order.</summary>
/// <param name="Decision">Whether the order was approved or rejected.</param>
/// <param name="ReviewedAt">When the decision was made.</param>
/// <param name="FeedbackSent">Whether the vendor was told of the decision.</param>
public sealed record ReviewRecord(
    ReviewDecision Decision,
    DateTimeOffset ReviewedAt,
    bool FeedbackSent);
