/*
 * Builds the vendor requests for full order screening, signal-only scoring, review feedback and
 * the API-key probe. All of them go through one send path that applies the timeout, checks the
 * response host against the origin and bounds the reply size. Screening and feedback post a JSON
 * dictionary that always carries the key and format and adds optional fields only when they have a
 * value; the key probe is a GET with the key in the query string. Each reply reaches
 * VendorReplyReader as a status code plus raw bytes, and transport faults become
 * FraudLabsProException with a vendor fault kind.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Domain;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Screening;

namespace Renrelia.Hostpanel.Plugins.FraudLabsPro.Vendor;

/// <summary>
/// Talks to FraudLabs Pro. FraudLabs Pro is a small JSON HTTP API with a shared
/// API key, so the plugin calls it directly through the host-provided transport
/// rather than adding any third-party package.
/// </summary>
public sealed class FraudLabsProClient : IFraudLabsProClient
{
    /// <summary>The production service address.</summary>
    public static readonly Uri ProductionOrigin = new("https://api.fraudlabspro.com/");

    /// <summary>Long enough for a screening check, short enough not to stall a checkout.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// This 64 KiB cap on the reply body is handed to the bounded read.
    /// </summary>
    private const int MaxReplyBytes = 65_536;
    private const string ScreenPath = "v2/order/screen";
    private const string FeedbackPath = "v2/order/feedback";
    private const string ResultPath = "v2/order/result";
    /// <summary>
    /// This fixed transaction id is used only by the key probe, and its reply is read as a key
    /// check, not as an order result.
    /// </summary>
    private const string ProbeTransactionId = "hostpanel.probe";
    private const string JsonMediaType = "application/json";

    private readonly IPanelTransport _transport;
    private readonly string _apiKey;
    private readonly Uri _origin;
    private readonly TimeSpan _timeout;
    /// <summary>
    /// Built from the injected clock, so the send and read timeouts follow that clock.
    /// </summary>
    private readonly PluginHttp _http;

    public FraudLabsProClient(
        IPanelTransport transport,
        string apiKey,
        Uri origin,
        TimeSpan timeout,
        TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(timeProvider);
        // A zero or negative timeout is refused before anything is stored.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout, TimeSpan.Zero);
        // A relative origin is refused because every request address is formed by resolving a
        // relative path against it.
        if (!origin.IsAbsoluteUri)
        {
            throw new ArgumentException("The origin must be an absolute address.", nameof(origin));
        }

        _transport = transport;
        _apiKey = apiKey;
        _origin = origin;
        _timeout = timeout;
        _http = new PluginHttp(timeProvider);
    }

    /// <inheritdoc />
    public async Task<VendorScreenResult> ScreenAsync(OrderDetails order, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(order);
        // Using object values lets a numeric field such as amount serialize as a JSON number while
        // text fields stay strings.
        var payload = new Dictionary<string, object>
        {
            ["key"] = _apiKey,
            ["format"] = "json",
            ["ip"] = order.IpAddress,
            ["user_order_id"] = order.OrderRef,
        };
        // FraudLabs Pro matches past signups on a hash of the e-mail address,
        // never on the cleartext address itself.
        if (!string.IsNullOrEmpty(order.Email))
        {
            payload["email_hash"] = FraudLabsProHash.Compute(order.Email);
        }

        // Each optional field is sent only when non-empty, so null and an empty string are treated
        // alike and the vendor never receives a blank value.
        AddIfPresent(payload, "bill_country", order.BillCountry);
        AddIfPresent(payload, "bill_addr", order.BillAddress);
        AddIfPresent(payload, "bill_city", order.BillCity);
        AddIfPresent(payload, "bill_state", order.BillState);
        AddIfPresent(payload, "bill_zip_code", order.BillZipCode);
        AddIfPresent(payload, "currency", order.Currency);
        AddIfPresent(payload, "payment_mode", order.PaymentMode);
        AddIfPresent(payload, "bin_no", order.BinNumber);
        // The amount is left out only when null; a zero amount is still sent.
        if (order.Amount is { } amount)
        {
            payload["amount"] = amount;
        }

        VendorReply reply = await PostAsync(ScreenPath, payload, ct);
        return VendorReplyReader.ReadScreen(reply);
    }

    /// <inheritdoc />
    public async Task<VendorScreenResult> ScoreSignalsAsync(SignalCheck check, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(check);
        // Signal-only scoring posts to the same screen endpoint, but sends only the IP plus, when
        // present, the e-mail domain and billing country, with no order id.
        var payload = new Dictionary<string, object>
        {
            ["key"] = _apiKey,
            ["format"] = "json",
            ["ip"] = check.IpAddress,
        };
        AddIfPresent(payload, "email_domain", check.EmailDomain);
        AddIfPresent(payload, "bill_country", check.BillingCountry);

        VendorReply reply = await PostAsync(ScreenPath, payload, ct);
        return VendorReplyReader.ReadScreen(reply);
    }

    /// <inheritdoc />
    public async Task<FeedbackOutcome> SendFeedbackAsync(
        string transactionId,
        ReviewDecision decision,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(transactionId);
        // Any value other than Approve or Reject throws before a request is built.
        string action = decision switch
        {
            ReviewDecision.Approve => "APPROVE",
            ReviewDecision.Reject => "REJECT",
            _ => throw new ArgumentOutOfRangeException(nameof(decision), decision, "Unknown review decision."),
        };
        var payload = new Dictionary<string, object>
        {
            ["key"] = _apiKey,
            ["format"] = "json",
            ["id"] = transactionId,
            ["action"] = action,
        };
        VendorReply reply = await PostAsync(FeedbackPath, payload, ct);
        return VendorReplyReader.ReadFeedback(reply, decision);
    }

    /// <inheritdoc />
    public async Task<KeyCheck> CheckKeyAsync(CancellationToken ct)
    {
        // The probe is a GET, so the key travels in the query string. Both the key and the probe
        // id are percent-escaped, and the string is formatted with the invariant culture.
        string path = string.Create(
            CultureInfo.InvariantCulture,
            $"{ResultPath}?key={Uri.EscapeDataString(_apiKey)}&format=json&id={Uri.EscapeDataString(ProbeTransactionId)}");
        // A relative path resolves against the origin, so a path segment in the origin survives
        // only if the origin ends with a slash.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_origin, path));
        VendorReply reply = await SendAsync(request, ct);
        return VendorReplyReader.ReadKeyCheck(reply);
    }

    private static void AddIfPresent(Dictionary<string, object> payload, string name, string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            payload[name] = value;
        }
    }

    private async Task<VendorReply> PostAsync(
        string path,
        Dictionary<string, object> payload,
        CancellationToken ct)
    {
        // Default serializer options keep the dictionary keys exactly as spelled above.
        string body = JsonSerializer.Serialize(payload);
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_origin, path))
        {
            Content = new StringContent(body, Encoding.UTF8, JsonMediaType),
        };
        request.Headers.Accept.Add(
            new MediaTypeWithQualityHeaderValue(JsonMediaType));
        return await SendAsync(request, ct);
    }

    /// <summary>
    /// Shared by every vendor call. It takes a fresh HttpClient from the transport for each request
    /// and disposes it afterwards, and applies the same timeout to the send and to the body read.
    /// It returns the status code and raw bytes without judging them, leaving the reply reader to
    /// decide what a non-success status means.
    /// </summary>
    private async Task<VendorReply> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        using HttpClient client = _transport.CreateClient();
        try
        {
            using HttpResponseMessage response = await _http.SendAsync(client, request, _timeout, ct);
            // The host check runs before the body is read, with the configured origin as the
            // expected host.
            PluginHttp.EnsureFinalHost(response, _origin);
            byte[] content = await _http.ReadBoundedAsync(
                response, MaxReplyBytes, _timeout, ct);
            return new VendorReply((int)response.StatusCode, content);
        }
        catch (PluginHttpException fault)
        {
            // InvalidReply and TimedOut keep their meaning, and every other helper fault is
            // reported as Unreachable; exceptions other than PluginHttpException pass through
            // unchanged.
            VendorFault kind = fault.Fault == PluginHttpFault.InvalidReply
                ? VendorFault.InvalidReply
                : fault.Fault == PluginHttpFault.TimedOut
                    ? VendorFault.TimedOut
                    : VendorFault.Unreachable;
            throw new FraudLabsProException(kind);
        }
    }
}
