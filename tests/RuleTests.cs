/*
 * Tests the plain rules under the routes without building a plugin: OrderInputValidator's field
 * checks and canonical form, the ScoreThresholds bands, VerdictPolicy combining the vendor status
 * with the bands, and SettingsReader's reading of the operator's configuration. Inputs are built
 * directly, so each rule is pinned down apart from the transport and the store.
 */
using Microsoft.Extensions.Configuration;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Domain;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Screening;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Settings;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Tests;

/// <summary>The rules of the order input, the score bands and the operator's settings.</summary>
public sealed class RuleTests
{
    [Theory]
    [InlineData(0, "order_ref_invalid")]
    [InlineData(1, "ip_address_invalid")]
    [InlineData(2, "email_invalid")]
    [InlineData(3, "bill_country_invalid")]
    [InlineData(4, "bill_address_invalid")]
    [InlineData(5, "bill_zip_code_invalid")]
    [InlineData(6, "amount_invalid")]
    [InlineData(7, "currency_invalid")]
    [InlineData(8, "payment_mode_invalid")]
    [InlineData(9, "bin_number_invalid")]
    public void The_first_failing_field_of_an_order_is_reported(int firstBad, string code)
    {
        // Every field from firstBad on is bad, so only the earliest check may answer.
        string[] good = ["ORD-1", "192.0.2.1", "a@b.co", "us", "1 Main St", "12345", "10", "usd", "PayPal", "411111"];
        // Each bad value fails only its own field's rule: a space in the ref, a bare number as the
        // IP, an email with a single-label domain, a three-letter country, a control character, a
        // 22-digit zip, a negative amount, a digit in the currency, an unknown payment mode and a
        // seven-digit BIN.
        string[] bad = ["ORD 1", "12345", "a@b", "USA", "Main\u0001St", "1234567890123456789012", "-1", "US1", "cash", "4111111"];
        // For firstBad 3, fields 0 to 2 keep good values and field 3 onward take bad ones, so
        // bill_country_invalid must be the answer.
        string[] v = good.Select((value, index) => index < firstBad ? value : bad[index]).ToArray();
        var input = new OrderScreeningInput
        {
            IpAddress = v[1], Email = v[2], BillCountry = v[3], BillAddress = v[4], BillZipCode = v[5],
            Amount = decimal.Parse(v[6]), Currency = v[7], PaymentMode = v[8], BinNumber = v[9],
        };

        // The order ref is passed apart from the input, just as the route supplies it.
        OrderInputResult result = OrderInputValidator.Validate(v[0], input);

        Assert.Equal(code, result.ErrorCode);
        // Refused input yields no order at all.
        Assert.Null(result.Order);
    }

    [Fact]
    public void A_valid_order_is_sent_canonical_and_without_blank_fields()
    {
        var input = new OrderScreeningInput
        {
            IpAddress = " 2001:0DB8::0001 ", Email = " ", BillCountry = "gb ", BillCity = "\t", Currency = "eur", PaymentMode = "PayPal",
        };

        OrderDetails? order = OrderInputValidator.Validate("ORD-1", input).Order;

        // The IPv6 address is trimmed, lowercased and compressed, the country and currency are
        // uppercased, and the payment mode is lowercased. A whitespace-only email or city becomes
        // null.
        Assert.Equal(
            new OrderDetails("ORD-1", "2001:db8::1", null, "GB", null, null, null, null, null, "EUR", "paypal", null),
            order);
    }

    /// <summary>
    /// Each band includes its lower edge: with thresholds 60 and 90, a score of 60 is already
    /// review and 90 is already reject. Equal thresholds leave no review band.
    /// </summary>
    [Theory]
    [InlineData(60, 90, 59, FraudDecision.Approve)]
    [InlineData(60, 90, 60, FraudDecision.Review)]
    [InlineData(60, 90, 89, FraudDecision.Review)]
    [InlineData(60, 90, 90, FraudDecision.Reject)]
    [InlineData(70, 70, 69, FraudDecision.Approve)]
    [InlineData(70, 70, 70, FraudDecision.Reject)]
    public void Score_bands_include_their_lower_edge(int review, int reject, int score, FraudDecision expected) =>
        Assert.Equal(expected, new ScoreThresholds(review, reject).Decide(score));

    /// <summary>
    /// With bands 50 and 80, a higher band overrides an APPROVE status, while REVIEW or REJECT is
    /// kept even for a low score of 10.
    /// </summary>
    [Theory]
    [InlineData(VendorStatus.Approve, 10, FraudDecision.Approve)]
    [InlineData(VendorStatus.Approve, 55, FraudDecision.Review)]
    [InlineData(VendorStatus.Approve, 85, FraudDecision.Reject)]
    [InlineData(VendorStatus.Review, 10, FraudDecision.Review)]
    [InlineData(VendorStatus.Reject, 10, FraudDecision.Reject)]
    public void The_stricter_of_vendor_status_and_band_decides(VendorStatus status, int score, FraudDecision expected) =>
        Assert.Equal(expected, VerdictPolicy.Decide(status, score, new ScoreThresholds(50, 80)));

    /// <summary>
    /// The defaults are 50 and 80, values are trimmed, leading zeros are accepted, and an empty
    /// review falls back to its default. A sign, 0, 101, a space or non-ASCII character in the key,
    /// or a review of 90 above the default reject of 80 is refused.
    /// </summary>
    [Theory]
    [InlineData(" key-1 ", null, null, 50, 80, null)]
    [InlineData("key-1", "050", " 70 ", 50, 70, null)]
    [InlineData("key-1", "", "100", 50, 100, null)]
    [InlineData("bad key", null, null, 0, 0, "The 'apiKey' setting is missing or is not a FraudLabs Pro key.")]
    [InlineData("k\u00e9y", null, null, 0, 0, "The 'apiKey' setting is missing or is not a FraudLabs Pro key.")]
    [InlineData("key-1", "0", null, 0, 0, "The 'reviewScore' setting must be a whole number from 1 to 100.")]
    [InlineData("key-1", "+50", null, 0, 0, "The 'reviewScore' setting must be a whole number from 1 to 100.")]
    [InlineData("key-1", null, "101", 0, 0, "The 'rejectScore' setting must be a whole number from 1 to 100.")]
    [InlineData("key-1", "90", null, 0, 0, "The 'rejectScore' setting must not be lower than the 'reviewScore' setting.")]
    public void Settings_are_read_or_refused(string apiKey, string? review, string? reject, int reviewFrom, int rejectFrom, string? refusal)
    {
        IConfiguration configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            [SettingKeys.PathOf(SettingKeys.ApiKey)] = apiKey,
            [SettingKeys.PathOf(SettingKeys.ReviewScore)] = review,
            [SettingKeys.PathOf(SettingKeys.RejectScore)] = reject,
        }).Build();

        if (refusal is not null)
        {
            // A refusal throws with the message meant for the operator, so no settings are
            // produced.
            Assert.Equal(refusal, Assert.Throws<InvalidOperationException>(() => SettingsReader.Read(configuration)).Message);
            return;
        }

        FraudLabsProSettings settings = SettingsReader.Read(configuration);
        Assert.Equal(("key-1", reviewFrom, rejectFrom), (settings.ApiKey, settings.Thresholds.ReviewFrom, settings.Thresholds.RejectFrom));
    }

    [Fact]
    public void An_api_key_longer_than_128_characters_is_refused()
    {
        // 129 characters is one more than the limit in the test's name.
        IConfiguration configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            [SettingKeys.PathOf(SettingKeys.ApiKey)] = new string('k', 129),
        }).Build();

        Assert.Throws<InvalidOperationException>(() => SettingsReader.Read(configuration));
    }
}
