/*
 * Covers the branches behind each route and behind checkout scoring: repeated screening, the holds
 * given when the vendor, the claim or the store fails, the review rules, and input refused before
 * any vendor call. Most tests assert both the reply and FakeVendor.Requests, because whether the
 * vendor was called is itself the behaviour under test. A failure to screen never becomes an error
 * status; it is answered with 200, decision review and a cause naming what went wrong.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Fraud;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Endpoints;
using static Hostpanel.Sdk.Plugins.Enums.PluginRouteMethod;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Tests;

/// <summary>The branches and error paths of screening, review, checkout scoring and routing, through the plugin.</summary>
public sealed class RouteTests
{
    private const string Order = """{"ipAddress":"192.0.2.10","email":"ann@example.com"}""";
    private const string ScreenPath = "/v2/order/screen";
    private const string FeedbackPath = "/v2/order/feedback";

    private readonly FakeVendor _vendor = new();

    /// <summary>
    /// Problem replies carry their machine-readable code in the code property.
    /// </summary>
    private static string Code(System.Text.Json.JsonElement json) => json.GetProperty("code").GetString()!;

    /// <summary>
    /// ToString gives a property's raw text, so a JSON null reads as an empty string and false
    /// reads as False.
    /// </summary>
    private static string Text(System.Text.Json.JsonElement json, string name) => json.GetProperty(name).ToString();

    [Fact]
    public async Task A_second_screen_answers_the_stored_verdict_without_asking_the_vendor()
    {
        _vendor.Replies[ScreenPath] = FakeVendor.Screen(20, "APPROVE");
        var plugin = PluginHost.Create(_vendor);
        var (_, first) = await plugin.CallAsync(Post, PluginRoutes.Screen, body: Order);

        var (_, second) = await plugin.CallAsync(Post, PluginRoutes.Screen, body: Order);

        Assert.Equal(first.ToString(), second.ToString());
        // Only the first screen reached the vendor; the second was answered from the stored
        // verdict.
        Assert.Single(_vendor.Requests);
    }

    /// <summary>
    /// A null reply leaves the screen path unanswered, so the request throws. The error-code reply
    /// is answered but cannot be read as a result.
    /// </summary>
    [Theory]
    [InlineData(null, "notScreened")]
    [InlineData("""{"error":{"error_code":10003}}""", "unscreenable")]
    public async Task A_vendor_failure_holds_the_order(string? reply, string cause)
    {
        if (reply is not null)
        {
            _vendor.Replies[ScreenPath] = reply;
        }

        var plugin = PluginHost.Create(_vendor);
        var (status, json) = await plugin.CallAsync(Post, PluginRoutes.Screen, body: Order);

        // The score is empty because the vendor gave none. The hold is still a 200, not an error
        // status.
        Assert.Equal((200, "review", cause, ""), (status, Text(json, "decision"), Text(json, "cause"), Text(json, "score")));
        // The hold is stored too, so the verdict route reads back the same cause.
        Assert.Equal(cause, Text((await plugin.CallAsync(Get, PluginRoutes.Verdict)).Json, "cause"));
    }

    [Fact]
    public async Task An_order_already_claimed_is_answered_in_progress_without_asking_the_vendor()
    {
        _vendor.Replies[ScreenPath] = FakeVendor.Screen(20, "APPROVE");
        var store = new MemoryPluginStore();
        var plugin = PluginHost.Create(_vendor, store);
        // Seeding the claim key for ORD-1 for one minute makes the order look as if another caller
        // is already screening it.
        await store.SetIfAbsentAsync("claim:ORD-1", "screening", TimeSpan.FromMinutes(1), CancellationToken.None);

        var (_, json) = await plugin.CallAsync(Post, PluginRoutes.Screen, body: Order);

        Assert.Equal(("review", "inProgress"), (Text(json, "decision"), Text(json, "cause")));
        // The vendor is never asked while the claim is held.
        Assert.Empty(_vendor.Requests);
    }

    [Fact]
    public async Task A_full_store_holds_the_order_as_store_unavailable()
    {
        _vendor.Replies[ScreenPath] = FakeVendor.Screen(20, "APPROVE");
        // One entry is room for the claim, and none is left for the verdict.
        var plugin = PluginHost.Create(_vendor, new MemoryPluginStore(capacity: 1));

        var (_, json) = await plugin.CallAsync(Post, PluginRoutes.Screen, body: Order);

        // The vendor's score of 20 is still reported, but because the approve verdict could not be
        // stored, the order is held instead.
        Assert.Equal(("review", "storeUnavailable", "20"), (Text(json, "decision"), Text(json, "cause"), Text(json, "score")));
        // Nothing was stored, so the verdict reads as not found.
        Assert.Equal(404, (await plugin.CallAsync(Get, PluginRoutes.Verdict)).Status);
    }

    [Fact]
    public async Task Only_a_held_order_takes_a_review()
    {
        _vendor.Replies[ScreenPath] = FakeVendor.Screen(20, "APPROVE");
        var plugin = PluginHost.Create(_vendor);
        await plugin.CallAsync(Post, PluginRoutes.Screen, body: Order);

        var (status, json) = await plugin.CallAsync(Post, PluginRoutes.Review, body: """{"decision":"approve"}""");

        // An approved order is not held, so the review is refused with 409 and no feedback goes
        // out.
        Assert.Equal((409, "order_not_held"), (status, Code(json)));
        Assert.DoesNotContain(_vendor.Requests, request => request.StartsWith(FeedbackPath));
    }

    [Fact]
    public async Task A_repeated_review_is_answered_from_the_record_and_another_decision_conflicts()
    {
        // The REVIEW status holds the order, so the review route accepts it.
        _vendor.Replies[ScreenPath] = FakeVendor.Screen(65, "REVIEW");
        _vendor.Replies[FeedbackPath] = """{"fraudlabspro_id":"T-1"}""";
        var plugin = PluginHost.Create(_vendor);
        await plugin.CallAsync(Post, PluginRoutes.Screen, body: Order);
        var (_, first) = await plugin.CallAsync(Post, PluginRoutes.Review, body: """{"decision":"approve"}""");

        var (again, repeated) = await plugin.CallAsync(Post, PluginRoutes.Review, body: """{"decision":"approve"}""");
        var (conflict, problem) = await plugin.CallAsync(Post, PluginRoutes.Review, body: """{"decision":"reject"}""");

        // Repeating the same decision returns the first reply unchanged, while a different
        // decision conflicts.
        Assert.Equal((200, first.ToString()), (again, repeated.ToString()));
        Assert.Equal((409, "review_conflict"), (conflict, Code(problem)));
        // Across all three review calls, feedback reaches the vendor only once.
        Assert.Single(_vendor.Requests, request => request.StartsWith(FeedbackPath));
    }

    [Fact]
    public async Task A_refused_feedback_records_nothing()
    {
        _vendor.Replies[ScreenPath] = FakeVendor.Screen(65, "REVIEW");
        // The feedback reader refuses code 10011, so the review fails with a 502.
        _vendor.Replies[FeedbackPath] = FakeVendor.Error(10011);
        var plugin = PluginHost.Create(_vendor);
        await plugin.CallAsync(Post, PluginRoutes.Screen, body: Order);

        var (status, json) = await plugin.CallAsync(Post, PluginRoutes.Review, body: """{"decision":"reject"}""");

        Assert.Equal((502, "feedback_failed"), (status, Code(json)));
        // The stored verdict gains no review decision; it reads back as empty.
        Assert.Equal("", Text((await plugin.CallAsync(Get, PluginRoutes.Verdict)).Json, "reviewDecision"));
    }

    [Fact]
    public async Task A_held_order_with_no_transaction_is_reviewed_without_feedback()
    {
        // No screen reply is set, so screening fails and the order is held without a transaction
        // id.
        var plugin = PluginHost.Create(_vendor);
        await plugin.CallAsync(Post, PluginRoutes.Screen, body: Order);

        var (status, json) = await plugin.CallAsync(Post, PluginRoutes.Review, body: """{"decision":"approve"}""");

        // The review is recorded, but feedbackSent is false because there is no transaction to
        // send feedback for.
        Assert.Equal((200, "approve", "False"), (status, Text(json, "reviewDecision"), Text(json, "feedbackSent")));
        // The only request is the failed screen; no feedback was tried.
        Assert.Single(_vendor.Requests);
    }

    /// <summary>
    /// A missing value, a bare number and an IPv6 address with a zone index are each unusable as a
    /// checkout IP.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("12345")]
    [InlineData("fe80::1%eth0")]
    public async Task A_checkout_with_no_usable_ip_gets_no_score_and_no_vendor_call(string? ipAddress)
    {
        var plugin = PluginHost.Create(_vendor);

        // A null score, not an exception, tells the host that no score could be made.
        Assert.Null(await plugin.ScoreAsync(new FraudScoringContext(ipAddress, "example.com", "GB"), CancellationToken.None));
        Assert.Empty(_vendor.Requests);
    }

    /// <summary>
    /// No screen reply is set, so the vendor call fails and scoring yields null instead of
    /// throwing.
    /// </summary>
    [Fact]
    public async Task A_checkout_the_vendor_cannot_score_gets_no_score() =>
        Assert.Null(await PluginHost.Create(_vendor).ScoreAsync(new FraudScoringContext("192.0.2.1", null, null), CancellationToken.None));

    /// <summary>
    /// A padded, mixed-case domain and a two-letter country are normalised. A single-label host, a
    /// three-letter code, an address with an @ or a country containing a digit is dropped, which
    /// leaves ip as the last field sent.
    /// </summary>
    [Theory]
    [InlineData(" Example.COM ", "gb", "\"email_domain\":\"example.com\",\"bill_country\":\"GB\"")]
    [InlineData("localhost", "GBR", "\"ip\":\"192.0.2.1\"}")]
    [InlineData("a@example.com", "g1", "\"ip\":\"192.0.2.1\"}")]
    public async Task Checkout_domain_and_country_are_kept_or_dropped(string domain, string country, string sent)
    {
        _vendor.Replies[ScreenPath] = FakeVendor.Screen(20, "APPROVE");
        await PluginHost.Create(_vendor).ScoreAsync(new FraudScoringContext("192.0.2.1", domain, country), CancellationToken.None);

        Assert.Contains(sent, _vendor.Requests.Single());
    }

    /// <summary>
    /// The same score of 70 gives different reasons, so reasons come from the status and the proxy
    /// flag: APPROVE gives none, REJECT gives HighRiskScore, and a proxy gives ProxyDetected even
    /// under REVIEW.
    /// </summary>
    [Theory]
    [InlineData("APPROVE", false, new FraudScoreReason[0])]
    [InlineData("REVIEW", true, new[] { FraudScoreReason.ProxyDetected })]
    [InlineData("REJECT", false, new[] { FraudScoreReason.HighRiskScore })]
    public async Task Checkout_reasons_follow_the_vendor_status_and_proxy_flag(string status, bool proxy, FraudScoreReason[] reasons)
    {
        _vendor.Replies[ScreenPath] = FakeVendor.Screen(70, status, proxy: proxy);

        FraudScore? score = await PluginHost.Create(_vendor).ScoreAsync(new FraudScoringContext("192.0.2.1", null, null), CancellationToken.None);

        Assert.Equal(reasons, score!.Reasons);
    }

    /// <summary>
    /// The client area has none of these routes, and a wrong method or unknown path is not found. A
    /// body that is empty, cut off or the JSON null is invalid. A ref with a dot, the
    /// sixteen-character ref or an empty ref is refused, and so is a decision in the wrong case.
    /// </summary>
    [Theory]
    [InlineData(PluginArea.ClientArea, Get, "/connection", "ORD-1", null, 404, "route_not_found")]
    [InlineData(PluginArea.Backoffice, Get, "/orders/{orderRef}/screen", "ORD-1", null, 404, "route_not_found")]
    [InlineData(PluginArea.Backoffice, Post, "/orders/{orderRef}", "ORD-1", null, 404, "route_not_found")]
    [InlineData(PluginArea.Backoffice, Post, "/orders/{orderRef}/screen", "ORD-1", "", 400, "body_invalid")]
    [InlineData(PluginArea.Backoffice, Post, "/orders/{orderRef}/screen", "ORD-1", "{\"ipAddress\":", 400, "body_invalid")]
    [InlineData(PluginArea.Backoffice, Post, "/orders/{orderRef}/screen", "ORD-1", "null", 400, "body_invalid")]
    [InlineData(PluginArea.Backoffice, Post, "/orders/{orderRef}/screen", "ORD.1", Order, 400, "order_ref_invalid")]
    [InlineData(PluginArea.Backoffice, Get, "/orders/{orderRef}/verdict", "ORDER-0123456789", null, 400, "order_ref_invalid")]
    [InlineData(PluginArea.Backoffice, Post, "/orders/{orderRef}/review", "", "{\"decision\":\"x\"}", 400, "order_ref_invalid")]
    [InlineData(PluginArea.Backoffice, Post, "/orders/{orderRef}/review", "ORD-1", "{\"decision\":\"Approve\"}", 400, "decision_invalid")]
    public async Task Calls_that_name_no_route_or_carry_bad_input_are_refused(
        PluginArea area, PluginRouteMethod method, string route, string orderRef, string? body, int status, string code)
    {
        var (actual, json) = await PluginHost.Create(_vendor).CallAsync(method, route, orderRef, body, area);

        Assert.Equal((status, code), (actual, Code(json)));
        // Every refusal happens before any vendor call.
        Assert.Empty(_vendor.Requests);
    }
}
