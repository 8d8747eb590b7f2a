using System.Globalization;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Domain;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Vendor;

/// <summary>Turns a vendor reply into the values FraudLabs Pro actually sends back.</summary>
public static class VendorReplyReader
{
    // https://dev.fraudlabspro.com/express-api/parameters — "Transaction ID Format": alphanumeric, '-' and '_' only.
    private const int MaxTransactionIdLength = 64;

    // https://dev.fraudlabspro.com/express-api/parameters — screen is "fraudlabspro_{id, score, status}".
    private const string IdMember = "fraudlabspro_id";
    private const string ScoreMember = "fraudlabspro_score";
    private const string StatusMember = "fraudlabspro_status";
    private const string GeolocationMember = "ip_geolocation";

    // https://dev.fraudlabspro.com/express-api/parameters — "Returned when there are error or warning present".
    private const string ErrorMember = "error";
    private const string ErrorCodeMember = "error_code";

    /// <summary>Reads a screening reply.</summary>
    /// <param name="reply">The vendor's reply.</param>
    /// <returns>The transaction the vendor recorded and its decision for it.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="reply"/> is <see langword="null"/>.</exception>
    /// <exception cref="FraudLabsProException">
    /// <paramref name="reply"/> carried an <c>error</c>, or could not be understood.
    /// </exception>
    public static VendorScreenResult ReadScreen(VendorReply reply)
    {
        ArgumentNullException.ThrowIfNull(reply);

        using JsonDocument document = Parse(reply);
        // Errors are checked before any field is read, so a reply carrying an error never becomes
        // a result.
        JsonElement root = document.RootElement;
        ThrowOnError(reply, root);

        string transactionId = ReadTransactionId(root);
        // The score must be a JSON number that fits an int and lies in 1–100. 0, 101, 50.5 and the
        // string "50" are all refused.
        if (!root.TryGetProperty(ScoreMember, out JsonElement scoreElement)
            || scoreElement.ValueKind is not JsonValueKind.Number
            || !scoreElement.TryGetInt32(out int score)
            || score is < ScoreThresholds.MinScore or > ScoreThresholds.MaxScore)
        {
            throw new FraudLabsProException(VendorFault.InvalidReply);
        }

        if (!root.TryGetProperty(StatusMember, out JsonElement statusElement)
            || statusElement.ValueKind is not JsonValueKind.String)
        {
            throw new FraudLabsProException(VendorFault.InvalidReply);
        }

        // The match is exact and case-sensitive, so "approve" or a new status word is refused
        // rather than guessed.
        VendorStatus status = statusElement.GetString() switch
        {
            "APPROVE" => VendorStatus.Approve,
            "REVIEW" => VendorStatus.Review,
            "REJECT" => VendorStatus.Reject,
            _ => throw new FraudLabsProException(VendorFault.InvalidReply),
        };

        return new VendorScreenResult(transactionId, score, status) with
        {
            IpCountry = ReadIpCountry(root),
            IsProxy = root.TryGetProperty(GeolocationMember, out JsonElement geolocation)
                && geolocation.ValueKind is JsonValueKind.Object
                && geolocation.TryGetProperty("is_proxy", out JsonElement proxy)
                && proxy.ValueKind is JsonValueKind.True,
        };
    }

    /// <summary>
    /// Reads the country FraudLabs Pro located the order at, for comparison against the order's own country.
    /// </summary>
    /// <param name="root">A parsed reply.</param>
    /// <returns>
    /// The two-letter country, or <see langword="null"/> when FraudLabs Pro located none — a web API key whose
    /// geolocation service is not on, or an address it has no answer for.
    /// </returns>
    private static string? ReadIpCountry(JsonElement root)
    {
        if (!root.TryGetProperty(GeolocationMember, out JsonElement geolocation)
            || geolocation.ValueKind is not JsonValueKind.Object
            || !geolocation.TryGetProperty("country_code", out JsonElement code)
            || code.ValueKind is not JsonValueKind.String)
        {
            return null;
        }

        string? value = code.GetString();

        // "The alpha-2 country code of the IP address" is two ASCII letters in FraudLabs Pro's guide. Anything
        // else is not an address to compare against the billing country; it is left unread, which disables the
        // comparison for the order rather than inventing a place the customer is not.
        return value is { Length: 2 } && value.All(char.IsAsciiLetter)
            ? value.ToUpperInvariant()
            : null;
    }

    /// <summary>Reads the outcome of recording a review decision.</summary>
    /// <param name="reply">The vendor's reply.</param>
    /// <param name="decision">The decision that was being recorded.</param>
    /// <returns>Whether the decision was recorded or was already in place.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="reply"/> is <see langword="null"/>.</exception>
    /// <exception cref="FraudLabsProException">The vendor refused the feedback, or could not be understood.</exception>
    public static FeedbackOutcome ReadFeedback(VendorReply reply, ReviewDecision decision)
    {
        ArgumentNullException.ThrowIfNull(reply);

        using JsonDocument document = Parse(reply);
        JsonElement root = document.RootElement;

        // The code is read before ThrowOnError, because these replies carry an error member and
        // would otherwise throw.
        int? errorCode = ReadErrorCode(root);
        // Only 10012 with Approve or 10013 with Reject count as already recorded. Any other
        // pairing falls through to ThrowOnError and throws.
        bool alreadyRecorded = (errorCode == VendorErrorCodes.AlreadyApproved && decision == ReviewDecision.Approve)
            || (errorCode == VendorErrorCodes.AlreadyRejected && decision == ReviewDecision.Reject);
        if (alreadyRecorded)
        {
            return FeedbackOutcome.AlreadyRecorded;
        }

        ThrowOnError(reply, root);
        // The value is discarded; the call only makes a reply without a valid fraudlabspro_id
        // throw instead of counting as recorded.
        ReadTransactionId(root);
        return FeedbackOutcome.Recorded;
    }

    /// <summary>Reads the answer to FraudLabs Pro's credit balance endpoint.</summary>
    /// <param name="reply">The vendor's reply.</param>
    /// <returns>What the key check established.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="reply"/> is <see langword="null"/>.</exception>
    public static KeyCheck ReadKeyCheck(VendorReply reply)
    {
        ArgumentNullException.ThrowIfNull(reply);

        // Unlike the other readers this never throws on a bad body; parse failures and non-object
        // roots give Unknown.
        try
        {
            using JsonDocument document = JsonDocument.Parse(reply.Body);
            JsonElement root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object)
            {
                return KeyCheck.Unknown;
            }

            // An absent code means Valid only on a 2xx status. A non-2xx status with no code, or
            // any unlisted code, gives Unknown.
            return ReadErrorCode(root) switch
            {
                // https://dev.fraudlabspro.com/express-api/error-code — 10001: incorrect API key; 10006:
                // unauthorized IP. FraudLabs Pro means the key.
                VendorErrorCodes.InvalidApiKey or VendorErrorCodes.ApiKeyExpired => KeyCheck.InvalidKey,
                VendorErrorCodes.TransactionNotFound => KeyCheck.Valid,
                null when reply.IsSuccess => KeyCheck.Valid,
                _ => KeyCheck.Unknown,
            };
        }
        catch (JsonException)
        {
            return KeyCheck.Unknown;
        }
    }

    /// <summary>Decodes a reply body as a JSON object.</summary>
    /// <param name="reply">The vendor's reply.</param>
    /// <returns>The parsed document; the caller owns and disposes it.</returns>
    /// <exception cref="FraudLabsProException">The body is not a JSON object.</exception>
    private static JsonDocument Parse(VendorReply reply)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(reply.Body);
        }
        catch (JsonException)
        {
            // An unreadable body maps by status: ErrorAnswer on 2xx, Rejected otherwise.
            throw new FraudLabsProException(reply.IsSuccess ? VendorFault.ErrorAnswer : VendorFault.Rejected);
        }

        if (document.RootElement.ValueKind is not JsonValueKind.Object)
        {
            // The caller never receives this document, so it is disposed here. This covers a
            // top-level array, string or number.
            document.Dispose();
            throw new FraudLabsProException(VendorFault.InvalidReply);
        }

        return document;
    }

    /// <summary>Refuses a reply that the vendor reported as an error.</summary>
    /// <param name="reply">The vendor's reply.</param>
    /// <param name="root">The parsed reply.</param>
    /// <exception cref="FraudLabsProException">The reply carried an <c>error</c>.</exception>
    private static void ThrowOnError(VendorReply reply, JsonElement root)
    {
        // Either condition throws, so a 2xx reply with an error member is refused. The attached
        // code is null when none is readable.
        if (root.TryGetProperty(ErrorMember, out _) || !reply.IsSuccess)
        {
            throw new FraudLabsProException(VendorFault.ErrorAnswer, ReadErrorCode(root));
        }
    }

    /// <summary>Reads the vendor's identifier for a recorded transaction.</summary>
    /// <param name="root">The parsed reply.</param>
    /// <returns>The identifier.</returns>
    /// <exception cref="FraudLabsProException">There is no usable identifier.</exception>
    private static string ReadTransactionId(JsonElement root)
    {
        if (!root.TryGetProperty(IdMember, out JsonElement idElement)
            || idElement.ValueKind is not JsonValueKind.String)
        {
            throw new FraudLabsProException(VendorFault.InvalidReply);
        }

        string? id = idElement.GetString();
        // "abc-123_X" passes; an empty id, a space, a dot or more than 64 characters throws.
        if (string.IsNullOrEmpty(id)
            || id.Length > MaxTransactionIdLength
            || !id.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_'))
        {
            throw new FraudLabsProException(VendorFault.InvalidReply);
        }

        return id;
    }

    /// <summary>Reads the vendor's error code.</summary>
    /// <param name="root">The parsed reply.</param>
    /// <returns>The code, or <see langword="null"/> when none was reported.</returns>
    private static int? ReadErrorCode(JsonElement root)
    {
        if (!root.TryGetProperty(ErrorMember, out JsonElement errorElement)
            || errorElement.ValueKind is not JsonValueKind.Object
            || !errorElement.TryGetProperty(ErrorCodeMember, out JsonElement codeElement))
        {
            return null;
        }

        // A number that does not fit an int fails here and then fails the string check too, giving
        // null.
        if (codeElement.ValueKind is JsonValueKind.Number && codeElement.TryGetInt32(out int numeric))
        {
            return numeric;
        }

        // The vendor writes some codes as text (e.g. "10003").
        return codeElement.ValueKind is JsonValueKind.String
            && int.TryParse(codeElement.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out int text)
                ? text
                : null;
    }
}
