namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Screening;

/// <summary>
/// Stable machine codes problem answers carry, so the client branches on them
/// rather than matching message text.
/// </summary>
public static class ProblemCodes
{
    /// <summary>
    /// These strings are a contract clients branch on, so an existing value must never be renamed
    /// or reused for another meaning; add a new code instead. Changing one silently breaks every
    /// client that matches on it.
    /// </summary>
    public const string RouteNotFound = "route_not_found";
    public const string BodyInvalid = "body_invalid";
    public const string OrderRefInvalid = "order_ref_invalid";
    public const string IpAddressInvalid = "ip_address_invalid";
    public const string EmailInvalid = "email_invalid";
    public const string BillCountryInvalid = "bill_country_invalid";
    public const string BillAddressInvalid = "bill_address_invalid";
    public const string BillZipCodeInvalid = "bill_zip_code_invalid";
    public const string AmountInvalid = "amount_invalid";
    public const string CurrencyInvalid = "currency_invalid";
    public const string PaymentModeInvalid = "payment_mode_invalid";
    public const string BinNumberInvalid = "bin_number_invalid";
    public const string DecisionInvalid = "decision_invalid";
    public const string VerdictNotFound = "verdict_not_found";
    public const string OrderNotHeld = "order_not_held";
    public const string ReviewConflict = "review_conflict";
    public const string FeedbackFailed = "feedback_failed";
    public const string VendorUnavailable = "vendor_unavailable";
}

/// <summary>
/// The shared result of a review record; each route turns it into its own
/// answer.
/// </summary>
public enum ReviewOutcome
{
    /// <summary>A first decision was recorded.</summary>
    Recorded = 1,

    /// <summary>No verdict exists for the order.</summary>
    NotFound = 2,

    /// <summary>The order's verdict is not Review.</summary>
    NotHeld = 3,

    /// <summary>The order's hold already has a decision.</summary>
    Conflict = 4,

    /// <summary>The vendor refused the feedback report.</summary>
    FeedbackFailed = 5,
}
