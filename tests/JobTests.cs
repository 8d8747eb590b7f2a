/*
 * Runs each job of the plugin from start to finish. Each test gives a FakeVendor canned replies
 * keyed by request path, creates the plugin through PluginHost as a host would, and then drives it
 * through its routes or through the host-facing ScoreAsync and GetStatusAsync calls. The vendor's
 * recorded requests show what was sent, and later reads of the verdict route show what was stored.
 * xUnit builds a new class instance for every test, so each test gets its own FakeVendor from the
 * field initializer, and replies and requests never carry over between tests.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Fraud;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Endpoints;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Settings;
using static Hostpanel.Sdk.Plugins.Enums.PluginRouteMethod;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Tests;

/// <summary>One test for each job the plugin does, through the plugin as a host creates it.</summary>
public sealed class JobTests
{
    /// <summary>
    /// This is the screening body shared by these tests. The lowercase billCountry lets the screen
    /// test check that it reaches the vendor uppercased, and the email lets it check that the full
    /// address is not sent.
    /// </summary>
    private const string Order = """{"ipAddress":"192.0.2.10","email":"ann@example.com","billCountry":"us"}""";

    private readonly FakeVendor _vendor = new();

    [Fact]
    public async Task Loads_with_valid_settings_and_refuses_a_missing_api_key()
    {
        // The connection check reads the result path, and the key check reads an error reply with
        // code 10011 as valid, so the loaded plugin reports valid instead of failing.
        _vendor.Replies["/v2/order/result"] = FakeVendor.Error(10011);
        // Custom thresholds of 40 and 90 show that a plugin with its own bands still loads; the
        // default test key from PluginHost is kept.
        var plugin = PluginHost.Create(_vendor, null, (SettingKeys.ReviewScore, "40"), (SettingKeys.RejectScore, "90"));
        Assert.Equal("valid", (await plugin.CallAsync(Get, PluginRoutes.Connection)).Json.GetProperty("result").GetString());

        // A null value overrides the default key and makes construction itself throw, so no plugin
        // exists without a key.
        var refused = Assert.Throws<InvalidOperationException>(() => PluginHost.Create(_vendor, null, (SettingKeys.ApiKey, null)));
        Assert.Equal("The 'apiKey' setting is missing or is not a FraudLabs Pro key.", refused.Message);
    }

    [Fact]
    public async Task Screens_an_order_and_stores_the_verdict()
    {
        _vendor.Replies["/v2/order/screen"] = FakeVendor.Screen(20, "APPROVE");
        var plugin = PluginHost.Create(_vendor);

        var (status, json) = await plugin.CallAsync(Post, PluginRoutes.Screen, body: Order);

        Assert.Equal(200, status);
        Assert.Equal("approve", json.GetProperty("decision").GetString());
        Assert.Equal("screened", json.GetProperty("cause").GetString());
        Assert.Equal(20, json.GetProperty("score").GetInt32());
        // The route's orderRef, ORD-1 by default in CallAsync, is sent as the vendor's order id.
        // Single also proves that exactly one vendor call was made.
        Assert.Contains("\"user_order_id\":\"ORD-1\"", _vendor.Requests.Single());
        Assert.Contains("\"bill_country\":\"US\"", _vendor.Requests.Single());
        Assert.DoesNotContain("ann@example.com", _vendor.Requests.Single());
        // Reading the verdict afterwards shows that the transaction id from FakeVendor.Screen's
        // default reply was stored with the verdict.
        Assert.Equal("T-1", (await plugin.CallAsync(Get, PluginRoutes.Verdict)).Json.GetProperty("transactionId").GetString());
    }

    [Fact]
    public async Task Reads_an_orders_verdict_or_answers_not_found()
    {
        _vendor.Replies["/v2/order/screen"] = FakeVendor.Screen(90, "REJECT");
        var plugin = PluginHost.Create(_vendor);
        var (_, screened) = await plugin.CallAsync(Post, PluginRoutes.Screen, body: Order);

        var (status, json) = await plugin.CallAsync(Get, PluginRoutes.Verdict);

        Assert.Equal(200, status);
        // The stored verdict reads back exactly as the screen route answered it, field for field.
        Assert.Equal(screened.ToString(), json.ToString());
        Assert.Equal("reject", json.GetProperty("vendorStatus").GetString());
        // An order ref with nothing stored gets a 404 with a problem code instead of an empty
        // verdict.
        var (missing, problem) = await plugin.CallAsync(Get, PluginRoutes.Verdict, orderRef: "ORD-2");
        Assert.Equal((404, "verdict_not_found"), (missing, problem.GetProperty("code").GetString()));
    }

    [Fact]
    public async Task Reviews_a_held_order_and_tells_the_vendor()
    {
        // Vendor status REVIEW holds the order, which the review route requires. T-7 is the
        // transaction id that the feedback must carry.
        _vendor.Replies["/v2/order/screen"] = FakeVendor.Screen(65, "REVIEW", id: "T-7");
        _vendor.Replies["/v2/order/feedback"] = """{"fraudlabspro_id":"T-7"}""";
        var plugin = PluginHost.Create(_vendor);
        await plugin.CallAsync(Post, PluginRoutes.Screen, body: Order);

        var (status, json) = await plugin.CallAsync(Post, PluginRoutes.Review, body: """{"decision":"reject"}""");

        Assert.Equal(200, status);
        Assert.Equal("reject", json.GetProperty("reviewDecision").GetString());
        Assert.True(json.GetProperty("feedbackSent").GetBoolean());
        // Feedback is the last request, made after the screen. It names the stored transaction and
        // sends the decision uppercased.
        Assert.Contains("\"id\":\"T-7\",\"action\":\"REJECT\"", _vendor.Requests.Last());
        Assert.Equal("reject", (await plugin.CallAsync(Get, PluginRoutes.Verdict)).Json.GetProperty("reviewDecision").GetString());
    }

    [Fact]
    public async Task Tests_the_connection_to_the_vendor()
    {
        // The key check reads code 10001 as an invalid key; the route still answers 200 and
        // reports the outcome in its body.
        _vendor.Replies["/v2/order/result"] = FakeVendor.Error(10001);
        var plugin = PluginHost.Create(_vendor);

        var (status, json) = await plugin.CallAsync(Get, PluginRoutes.Connection);

        Assert.Equal(200, status);
        Assert.Equal("invalidKey", json.GetProperty("result").GetString());
        // The key is sent in the query string, which FakeVendor records because the request has no
        // body.
        Assert.Contains("key=test-key", _vendor.Requests.Single());
    }

    [Fact]
    public async Task Reports_its_health_to_the_host()
    {
        _vendor.Replies["/v2/order/result"] = FakeVendor.Error(10011);
        var plugin = PluginHost.Create(_vendor);

        // Health follows the same key check against the result path.
        Assert.Equal(PluginHealth.Operational, (await plugin.GetStatusAsync(CancellationToken.None)).Health);

        // With no replies, every path throws as unreachable, and the status reports this as
        // Unavailable with the fault name in its message.
        _vendor.Replies.Clear();
        var unreachable = await plugin.GetStatusAsync(CancellationToken.None);
        Assert.Equal(PluginHealth.Unavailable, unreachable.Health);
        Assert.Equal("FraudLabs Pro could not be reached (Unreachable).", unreachable.Message);
    }

    [Fact]
    public async Task Scores_a_checkouts_signals()
    {
        _vendor.Replies["/v2/order/screen"] = FakeVendor.Screen(95, "REJECT", country: "DE", proxy: true);
        var plugin = PluginHost.Create(_vendor);

        // The signals arrive padded and in mixed case to prove they are trimmed and normalised
        // before sending.
        FraudScore? score = await plugin.ScoreAsync(new FraudScoringContext(" 198.51.100.7 ", "Example.COM", "gb"), CancellationToken.None);

        Assert.NotNull(score);
        Assert.Equal((95, "DE"), (score.Score, score.IpCountry));
        // The reasons come in a fixed order: the risk reason from the REJECT status comes before
        // the proxy reason.
        Assert.Equal([FraudScoreReason.HighRiskScore, FraudScoreReason.ProxyDetected], score.Reasons);
        Assert.Contains("\"ip\":\"198.51.100.7\",\"email_domain\":\"example.com\",\"bill_country\":\"GB\"", _vendor.Requests.Single());
    }
}
