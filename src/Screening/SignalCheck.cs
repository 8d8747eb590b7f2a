using System;
using System.Linq;
using System.Net;
using Hostpanel.Sdk.Plugins.Diagnostics;
using Hostpanel.Sdk.Plugins.Fraud;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Screening;

/// <summary>
/// The signals of one checkout attempt, validated for a signals-only screen.
/// </summary>
/// <remarks>
/// This is what the panel forwards when it asks for the advisory signal.
/// </remarks>
public sealed record SignalCheck
{
    /// <summary>The longest domain a signal check keeps.</summary>
    private const int MaxDomainLength = 253;

    /// <summary>
    /// Assigns without validation; From is the path that validates the signals.
    /// </summary>
    public SignalCheck(string IpAddress, string? EmailDomain, string? BillingCountry)
    {
        this.IpAddress = IpAddress;
        this.EmailDomain = EmailDomain;
        this.BillingCountry = BillingCountry;
    }

    [SecretMember]
    public string IpAddress { get; init; }

    public string? EmailDomain { get; init; }

    public string? BillingCountry { get; init; }

    /// <summary>
    /// The check the context's signals amount to, or <see langword="null"/> when they do not amount
    /// to one: an absent or unparseable IP address cannot be sent as a signal at all, so such an
    /// order cannot be screened signals-only.
    ///
    /// Only the IP is required; a malformed domain or country is dropped rather than failing the
    /// check, because a signal check is advisory.
    /// </summary>
    public static SignalCheck? From(FraudScoringContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var ipAddress = context.IpAddress?.Trim();

        // Requiring a '.' or ':' rejects a lone number such as "12345", which IPAddress.TryParse
        // would accept. Zone suffixes ('%') are rejected too.
        if (ipAddress is null
            || (!ipAddress.Contains('.') && !ipAddress.Contains(':'))
            || ipAddress.Contains('%')
            || !IPAddress.TryParse(ipAddress, out var address))
        {
            return null;
        }

        var domain = context.EmailDomain?.Trim().ToLowerInvariant();

        if (string.IsNullOrEmpty(domain)
            || domain.Length > MaxDomainLength
            || !domain.Contains('.')
            || domain.Any(character => character == '@' || char.IsWhiteSpace(character) || char.IsControl(character)))
        {
            // A dropped domain is sent as absent: "Example.COM" is kept as "example.com", while
            // "localhost" is dropped for lacking a dot.
            domain = null;
        }

        var country = context.BillingCountry?.Trim().ToUpperInvariant();

        // Upper-cased first, so "gb" is kept as "GB"; "GBR" is dropped.
        if (country is not { Length: 2 } || !country.All(char.IsAsciiLetterUpper))
        {
            country = null;
        }

        // Sent in the address's canonical textual form, the same form the full order validator
        // sends.
        return new SignalCheck(address.ToString(), domain, country);
    }
}
