/*
 * Tests VendorReplyReader directly on raw reply bytes. It covers how a screen reply becomes a
 * VendorScreenResult or a FraudLabsProException carrying a VendorFault, how feedback replies
 * become an outcome, and how the key check sorts the answers from the result path. Each case is
 * just a status code and a body, wrapped by Reply.
 */
using System.Text;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Domain;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Vendor;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Tests;

/// <summary>How the vendor's replies are read, refused and classified.</summary>
public sealed class VendorReplyReaderTests
{
    /// <summary>
    /// The status defaults to 200, so most cases vary only the body.
    /// </summary>
    private static VendorReply Reply(string body, int status = 200) => new(status, Encoding.UTF8.GetBytes(body));

    /// <summary>
    /// An error object wins over the result fields, and a non-2xx status with a good body is an
    /// error answer. Scores outside 1 to 100, string or fractional scores, a lowercase status, a
    /// dotted id or a top-level array are invalid. Unparsable text on a 200 is an error answer,
    /// while a non-JSON 502 is Rejected.
    /// </summary>
    [Theory]
    [InlineData(200, """{"error":{"error_code":10003},"fraudlabspro_id":"T-1","fraudlabspro_score":5,"fraudlabspro_status":"APPROVE"}""", VendorFault.ErrorAnswer)]
    [InlineData(500, """{"fraudlabspro_id":"T-1","fraudlabspro_score":5,"fraudlabspro_status":"APPROVE"}""", VendorFault.ErrorAnswer)]
    [InlineData(200, """{"fraudlabspro_id":"T-1","fraudlabspro_score":0,"fraudlabspro_status":"APPROVE"}""", VendorFault.InvalidReply)]
    [InlineData(200, """{"fraudlabspro_id":"T-1","fraudlabspro_score":101,"fraudlabspro_status":"APPROVE"}""", VendorFault.InvalidReply)]
    [InlineData(200, """{"fraudlabspro_id":"T-1","fraudlabspro_score":"50","fraudlabspro_status":"APPROVE"}""", VendorFault.InvalidReply)]
    [InlineData(200, """{"fraudlabspro_id":"T-1","fraudlabspro_score":50.5,"fraudlabspro_status":"APPROVE"}""", VendorFault.InvalidReply)]
    [InlineData(200, """{"fraudlabspro_id":"T-1","fraudlabspro_score":5,"fraudlabspro_status":"approve"}""", VendorFault.InvalidReply)]
    [InlineData(200, """{"fraudlabspro_id":"T.1","fraudlabspro_score":5,"fraudlabspro_status":"APPROVE"}""", VendorFault.InvalidReply)]
    [InlineData(200, """[{"fraudlabspro_id":"T-1"}]""", VendorFault.InvalidReply)]
    [InlineData(200, "not json", VendorFault.ErrorAnswer)]
    [InlineData(502, "<html>Bad gateway</html>", VendorFault.Rejected)]
    public void A_screen_reply_that_cannot_be_a_result_is_refused(int status, string body, VendorFault fault) =>
        Assert.Equal(fault, Assert.Throws<FraudLabsProException>(() => VendorReplyReader.ReadScreen(Reply(body, status))).Fault);

    /// <summary>
    /// A lowercase two-letter country is uppercased. A three-letter code is dropped and a string
    /// proxy flag counts as false. A null geolocation gives neither value.
    /// </summary>
    [Theory]
    [InlineData("""{"country_code":"de","is_proxy":true}""", "DE", true)]
    [InlineData("""{"country_code":"DEU","is_proxy":"true"}""", null, false)]
    [InlineData("null", null, false)]
    public void A_screen_reply_gives_the_ip_country_and_proxy_flag(string geolocation, string? country, bool proxy)
    {
        VendorScreenResult result = VendorReplyReader.ReadScreen(Reply(
            $$"""{"fraudlabspro_id":"abc-123_X","fraudlabspro_score":100,"fraudlabspro_status":"REVIEW","ip_geolocation":{{geolocation}}}"""));

        Assert.Equal(new VendorScreenResult("abc-123_X", 100, VendorStatus.Review) { IpCountry = country, IsProxy = proxy }, result);
    }

    /// <summary>
    /// Error code 10012 paired with approve, and 10013 even as a string paired with reject, read as
    /// already recorded. 10012 paired with reject, any other code, or a reply with neither an error
    /// nor a transaction id throws.
    /// </summary>
    [Theory]
    [InlineData("""{"error":{"error_code":10012}}""", ReviewDecision.Approve, FeedbackOutcome.AlreadyRecorded)]
    [InlineData("""{"error":{"error_code":"10013"}}""", ReviewDecision.Reject, FeedbackOutcome.AlreadyRecorded)]
    [InlineData("""{"fraudlabspro_id":"T-1"}""", ReviewDecision.Reject, FeedbackOutcome.Recorded)]
    [InlineData("""{"error":{"error_code":10012}}""", ReviewDecision.Reject, null)]
    [InlineData("""{"error":{"error_code":10011}}""", ReviewDecision.Approve, null)]
    [InlineData("""{"status":"ok"}""", ReviewDecision.Approve, null)]
    public void Feedback_already_recorded_is_told_from_a_refusal(string body, ReviewDecision decision, FeedbackOutcome? expected)
    {
        if (expected is null)
        {
            Assert.Throws<FraudLabsProException>(() => VendorReplyReader.ReadFeedback(Reply(body), decision));
            return;
        }

        Assert.Equal(expected, VendorReplyReader.ReadFeedback(Reply(body), decision));
    }

    /// <summary>
    /// Code 10001, and 10006 as a string on a 401, mean an invalid key. Code 10011 and a normal
    /// result mean valid. A 500, other codes, an array or non-JSON give Unknown instead of
    /// throwing.
    /// </summary>
    [Theory]
    [InlineData(200, """{"error":{"error_code":10001}}""", KeyCheck.InvalidKey)]
    [InlineData(401, """{"error":{"error_code":"10006"}}""", KeyCheck.InvalidKey)]
    [InlineData(200, """{"error":{"error_code":10011}}""", KeyCheck.Valid)]
    [InlineData(200, """{"fraudlabspro_id":"T-1"}""", KeyCheck.Valid)]
    [InlineData(500, "{}", KeyCheck.Unknown)]
    [InlineData(200, """{"error":{"error_code":10004}}""", KeyCheck.Unknown)]
    [InlineData(200, "[]", KeyCheck.Unknown)]
    [InlineData(200, "not json", KeyCheck.Unknown)]
    public void The_key_check_reads_the_vendors_code(int status, string body, KeyCheck expected) =>
        Assert.Equal(expected, VendorReplyReader.ReadKeyCheck(Reply(body, status)));
}
