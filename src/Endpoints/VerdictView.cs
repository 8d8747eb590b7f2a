using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Domain;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Endpoints;

/// <summary>The screening verdict as the client area displays it.</summary>
public sealed record VerdictView
{
    /// <summary>Gets the order the verdict belongs to.</summary>
    [JsonPropertyName("orderRef")]
    public required string OrderRef { get; init; }

    /// <summary>Gets the threshold decision.</summary>
    [JsonPropertyName("decision")]
    public required string Decision { get; init; }

    /// <summary>Gets what decided it.</summary>
    [JsonPropertyName("cause")]
    public required string Cause { get; init; }

    /// <summary>Gets the score, when the vendor returned one.</summary>
    [JsonPropertyName("score")]
    public int? Score { get; init; }

    /// <summary>Gets the vendor's own status.</summary>
    [JsonPropertyName("vendorStatus")]
    public string? VendorStatus { get; init; }

    /// <summary>Gets the vendor transaction id.</summary>
    [JsonPropertyName("transactionId")]
    public string? TransactionId { get; init; }

    /// <summary>Gets when it was decided.</summary>
    [JsonPropertyName("screenedAt")]
    public required DateTimeOffset ScreenedAt { get; init; }

    /// <summary>Gets the admin's decision, once one is made.</summary>
    [JsonPropertyName("reviewDecision")]
    public string? ReviewDecision { get; init; }

    /// <summary>Gets when the review was made.</summary>
    [JsonPropertyName("reviewedAt")]
    public DateTimeOffset? ReviewedAt { get; init; }

    /// <summary>Gets whether the vendor was told.</summary>
    [JsonPropertyName("feedbackSent")]
    public bool? FeedbackSent { get; init; }

    /// <summary>Builds the view of a verdict.</summary>
    /// <param name="verdict">The verdict.</param>
    /// <returns>The view.</returns>
    public static VerdictView From(ScreeningVerdict verdict)
    {
        ArgumentNullException.ThrowIfNull(verdict);

        // The three review fields all come from one record, so they are either all set or all
        // null; a null ReviewDecision means no review was recorded.
        return new VerdictView
        {
            OrderRef = verdict.OrderRef,
            Decision = Word(verdict.Decision.ToString()),
            Cause = Word(verdict.Cause.ToString()),
            Score = verdict.Score,
            VendorStatus = verdict.VendorStatus is { } status ? Word(status.ToString()) : null,
            TransactionId = verdict.TransactionId,
            ScreenedAt = verdict.ScreenedAt,
            ReviewDecision = verdict.Review is null ? null : Word(verdict.Review.Decision.ToString()),
            ReviewedAt = verdict.Review?.ReviewedAt,
            FeedbackSent = verdict.Review?.FeedbackSent,
        };
    }

    /// <summary>
    /// Lowercases only the first letter of an enum name, so "Reject" becomes "reject" and a
    /// multi-word name keeps its inner capitals. An enum's ToString never yields an empty string,
    /// so name[0] cannot throw here; an undefined value formats as digits, which pass through
    /// unchanged.
    /// </summary>
    private static string Word(string name) =>
        char.ToLowerInvariant(name[0]) + name[1..];
}
