using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Domain;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Screening;

/// <summary>
/// Validates an incoming screening request and lifts it into the vendor-neutral <see cref="OrderDetails"/>.
///
/// A malformed value is rejected with a machine-readable code rather than screened - FraudLabs Pro
/// counts every screen against the license tier, and a bad signal produces a verdict that means nothing.
/// </summary>
public static class OrderInputValidator
{
    private const int MaxEmailLength = 254;
    private const int MaxTextLength = 200;
    private const int MaxZipLength = 20;
    private const int CountryCodeLength = 2;
    private const int CurrencyCodeLength = 3;
    private const int ShortBinLength = 6;
    private const int LongBinLength = 8;
    private const int Ipv4Dots = 3;
    /// <summary>
    /// The bound is inclusive: exactly 1,000,000,000 passes, and so does zero. A null amount is not
    /// checked at all.
    /// </summary>
    private const decimal MaxAmount = 1_000_000_000m;

    private static readonly HashSet<string> PaymentModes = new(StringComparer.Ordinal)
    {
        "creditcard", "paypal", "cod", "bankdeposit", "giftcard", "crypto", "wired", "others",
    };

    /// <summary>
    /// Checks run in a fixed order and the first failure wins, so a request with several bad fields
    /// reports only the earliest code. A null input throws rather than returning a code.
    /// </summary>
    public static OrderInputResult Validate(string orderRef, OrderScreeningInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        if (!OrderReference.IsValid(orderRef))
        {
            return OrderInputResult.Invalid(ProblemCodes.OrderRefInvalid);
        }

        // The IP address is required; every other field is optional.
        var ipAddress = input.IpAddress?.Trim();
        if (ipAddress is null || !IsIpAddress(ipAddress))
        {
            return OrderInputResult.Invalid(ProblemCodes.IpAddressInvalid);
        }

        // Sent in its canonical textual form, which keeps repeated screens of the same address consistent.
        ipAddress = IPAddress.Parse(ipAddress).ToString();

        var email = Optional(input.Email);
        if (email is not null && !IsEmail(email))
        {
            return OrderInputResult.Invalid(ProblemCodes.EmailInvalid);
        }

        // Upper-cased before the check, so "us" is accepted and sent as "US".
        var billCountry = Optional(input.BillCountry)?.ToUpperInvariant();
        if (billCountry is not null && !IsLetters(billCountry, CountryCodeLength))
        {
            return OrderInputResult.Invalid(ProblemCodes.BillCountryInvalid);
        }

        var billAddress = Optional(input.BillAddress);
        var billCity = Optional(input.BillCity);
        var billState = Optional(input.BillState);
        // All three address parts share one code, so the caller cannot tell which of them failed.
        if (!IsText(billAddress, MaxTextLength) || !IsText(billCity, MaxTextLength)
            || !IsText(billState, MaxTextLength))
        {
            return OrderInputResult.Invalid(ProblemCodes.BillAddressInvalid);
        }

        var billZipCode = Optional(input.BillZipCode);
        if (!IsText(billZipCode, MaxZipLength))
        {
            return OrderInputResult.Invalid(ProblemCodes.BillZipCodeInvalid);
        }

        // A sensible ceiling rejects a malformed (or abusive) amount outright; it is well clear of
        // any plausible order total, so it cannot reject a genuine one.
        if (input.Amount is { } amount && (amount < 0 || amount > MaxAmount))
        {
            return OrderInputResult.Invalid(ProblemCodes.AmountInvalid);
        }

        var currency = Optional(input.Currency)?.ToUpperInvariant();
        if (currency is not null && !IsLetters(currency, CurrencyCodeLength))
        {
            return OrderInputResult.Invalid(ProblemCodes.CurrencyInvalid);
        }

        // Lower-cased to match the ordinal set, so "PayPal" is accepted and sent as "paypal".
        var paymentMode = Optional(input.PaymentMode)?.ToLowerInvariant();
        if (paymentMode is not null && !PaymentModes.Contains(paymentMode))
        {
            return OrderInputResult.Invalid(ProblemCodes.PaymentModeInvalid);
        }

        var binNumber = Optional(input.BinNumber);
        // Only 6 or 8 ASCII digits pass, so a 7-digit prefix or a full card number is rejected.
        if (binNumber is not null
            && (binNumber.Length is not (ShortBinLength or LongBinLength)
                || !binNumber.All(char.IsAsciiDigit)))
        {
            return OrderInputResult.Invalid(ProblemCodes.BinNumberInvalid);
        }

        return OrderInputResult.Valid(new OrderDetails(
            orderRef,
            ipAddress,
            email,
            billCountry,
            billAddress,
            billCity,
            billState,
            billZipCode,
            input.Amount,
            currency,
            paymentMode,
            binNumber));
    }

    // Blank strings are treated as not supplied, so a half-filled order form does not send empty values.
    private static string? Optional(string? value)
    {
        var trimmed = value?.Trim();
        // A whitespace-only value becomes null, and any kept value is sent without its surrounding
        // spaces.
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    private static bool IsIpAddress(string value)
    {
        if (!IPAddress.TryParse(value, out var address)
            || address.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6))
        {
            return false;
        }

        // Several of .NET's number formats would otherwise parse as an IP address (a lone number, a
        // hexadecimal literal). Require the canonical dotted (v4) or colon (v6) form.
        if (value.Any(char.IsWhiteSpace) || value.Contains('%'))
        {
            return false;
        }

        return address.AddressFamily == AddressFamily.InterNetworkV6
            ? value.Contains(':')
            : value.Count(character => character == '.') == Ipv4Dots;
    }

    private static bool IsEmail(string value)
    {
        // Rejects whitespace and control characters outright rather than trying to interpret them.
        var local = value.IndexOf('@');
        return value.Length <= MaxEmailLength
               && local > 0
               && local == value.LastIndexOf('@')
               && value.IndexOf('.', local) > local + 1
               && !value.EndsWith('.')
               && !value.Any(character => char.IsWhiteSpace(character) || char.IsControl(character));
    }

    private static bool IsLetters(string value, int length)
    {
        // Only ASCII letters count, so a code with digits or accented letters fails even at the
        // right length.
        return value.Length == length && value.All(char.IsAsciiLetter);
    }

    private static bool IsText(string? value, int maxLength)
    {
        // Null passes because every such field is optional. The length is counted in UTF-16
        // characters.
        return value is null || (value.Length <= maxLength && !value.Any(char.IsControl));
    }
}
