/*
 * Stands in for the host. FakeVendor is both the HttpMessageHandler behind the plugin's HttpClient
 * and the transport given to the plugin; it answers each request path from a reply dictionary and
 * logs what was sent. PluginHost builds the plugin from in-memory configuration, a memory store
 * and that transport. It then turns a route call into a PluginCall and turns the reply body back
 * into JSON for assertions.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Store;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Settings;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Tests;

/// <summary>
/// The host's transport, answering the vendor's paths with the JSON replies a test writes; a path with
/// no reply cannot be reached.
/// </summary>
internal sealed class FakeVendor : HttpMessageHandler, IPanelTransport
{
    /// <summary>
    /// Keyed by the request's absolute path without its query string. A path with no entry makes
    /// the request throw as a connection failure.
    /// </summary>
    public Dictionary<string, string> Replies { get; } = new();

    /// <summary>
    /// One status applies to every reply, whatever the path.
    /// </summary>
    public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;

    /// <summary>Each request as "path body", in order.</summary>
    public List<string> Requests { get; } = new();

    /// <summary>
    /// Setting disposeHandler to false means that disposing a client leaves this handler alive, so
    /// Replies and Requests stay intact across calls.
    /// </summary>
    public HttpClient CreateClient() => new(this, disposeHandler: false);

    public static string Screen(int score, string status, string id = "T-1", string country = "US", bool proxy = false) =>
        $$$"""{"fraudlabspro_id":"{{{id}}}","fraudlabspro_score":{{{score}}},"fraudlabspro_status":"{{{status}}}","ip_geolocation":{"country_code":"{{{country}}}","is_proxy":{{{(proxy ? "true" : "false")}}}}}""";

    public static string Error(int code) => $$$"""{"error":{"error_code":{{{code}}}}}""";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        string path = request.RequestUri!.AbsolutePath;
        // A request with no content, such as the connection check, is logged with its query string
        // instead of a body.
        Requests.Add(path + " " + (request.Content is null ? request.RequestUri.Query : await request.Content.ReadAsStringAsync(ct)));
        if (!Replies.TryGetValue(path, out string? json))
        {
            throw new HttpRequestException("connection refused");
        }

        return new HttpResponseMessage(Status) { Content = new StringContent(json), RequestMessage = request };
    }
}

/// <summary>Creates the plugin as a host does and calls its routes as a host does.</summary>
internal static class PluginHost
{
    public static FraudLabsProPlugin Create(FakeVendor vendor, IPluginStore? store = null, params (string Key, string? Value)[] settings)
    {
        // Every plugin starts with a well-formed key. A setting passed by a test overrides it, and
        // a null value clears it.
        var values = new Dictionary<string, string?> { [SettingKeys.PathOf(SettingKeys.ApiKey)] = "test-key" };
        foreach ((string key, string? value) in settings)
        {
            values[SettingKeys.PathOf(key)] = value;
        }

        IConfiguration configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        // Each plugin gets a new MemoryPluginStore unless a test passes one in to seed it or limit
        // its size.
        return new FraudLabsProPlugin(configuration, store ?? new MemoryPluginStore(), vendor, NullLogger<FraudLabsProPlugin>.Instance);
    }

    public static async Task<(int Status, JsonElement Json)> CallAsync(
        this FraudLabsProPlugin plugin,
        PluginRouteMethod method,
        string route,
        string orderRef = "ORD-1",
        string? body = null,
        PluginArea area = PluginArea.Backoffice)
    {
        var call = new PluginCall(
            area,
            method,
            route,
            new Dictionary<string, string> { ["orderRef"] = orderRef },
            Encoding.UTF8.GetBytes(body ?? string.Empty));
        // orderRef always goes into the route values. A null body becomes zero bytes, which the
        // screen route refuses as body_invalid.
        PluginReply reply = await plugin.HandleAsync(call, CancellationToken.None);
        // Clone detaches the element from its JsonDocument, so the element stays usable after the
        // call returns.
        return (reply.Status, JsonDocument.Parse(reply.Body).RootElement.Clone());
    }
}
