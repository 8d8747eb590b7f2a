// The example host: a short program that does the host's part for the plugin and no more; it is not Hostpanel.
// It creates the plugin once at start, through its public constructor, with the whole configuration, the
// in-memory store of the SDK stand-in and a transport that dials the vendor stand-in, then serves the plugin's
// routes, its health and the checkout score.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Fraud;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.FraudLabsPro;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Endpoints;
using Renrelia.Hostpanel.Plugins.FraudLabsPro.Settings;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(json => json.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
var app = builder.Build();

// A bad setting throws here, with the plugin's own message, and so stops the start.
var plugin = new FraudLabsProPlugin(
    app.Configuration,
    new MemoryPluginStore(),
    new EndpointTransport(IPEndPoint.Parse(app.Configuration["Transport:Endpoint"] ?? throw new InvalidOperationException("Transport:Endpoint is not set."))),
    app.Services.GetRequiredService<ILogger<FraudLabsProPlugin>>());

foreach (string template in new[] { PluginRoutes.Screen, PluginRoutes.Verdict, PluginRoutes.Review, PluginRoutes.Connection })
{
    app.MapMethods($"/plugins/{SettingKeys.PluginId}{template}", ["GET", "POST"], async (HttpContext context) =>
    {
        using var body = new MemoryStream();
        await context.Request.Body.CopyToAsync(body, context.RequestAborted);
        var call = new PluginCall(
            PluginArea.Backoffice,
            HttpMethods.IsPost(context.Request.Method) ? PluginRouteMethod.Post : PluginRouteMethod.Get,
            template,
            context.Request.RouteValues.ToDictionary(value => value.Key, value => value.Value?.ToString() ?? string.Empty),
            body.ToArray());
        PluginReply reply = await plugin.HandleAsync(call, context.RequestAborted);
        return Results.Content(reply.Body, "application/json", statusCode: reply.Status);
    });
}

app.MapGet("/status", (CancellationToken ct) => plugin.GetStatusAsync(ct));
// No score is answered as JSON null, which Results.Json would leave as an empty body.
app.MapPost("/checkout/score", async (FraudScoringContext context, CancellationToken ct) =>
    await plugin.ScoreAsync(context, ct) is { } score ? Results.Json(score) : Results.Content("null", "application/json"));

app.Run();

/// <summary>
/// The host's transport: the plugin's request addresses stay as they are, but every connection is dialled to one
/// endpoint, and the vendor stand-in's self-signed certificate is accepted for the name it is made for.
/// </summary>
internal sealed class EndpointTransport(IPEndPoint endpoint) : IPanelTransport
{
    private readonly SocketsHttpHandler _handler = new()
    {
        ConnectCallback = async (_, ct) =>
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                await socket.ConnectAsync(endpoint, ct);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        },
        SslOptions = { RemoteCertificateValidationCallback = (_, _, _, errors) => (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == 0 },
    };

    /// <inheritdoc />
    public HttpClient CreateClient() => new(_handler, disposeHandler: false);
}
