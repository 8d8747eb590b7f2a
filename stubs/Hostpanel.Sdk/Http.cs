// Stand-in for the Hostpanel plugin SDK (not the real SDK): only the members this plugin calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>An outgoing plugin request failed.</summary>
public sealed class PluginHttpException : Exception
{
    /// <summary>Creates the exception.</summary>
    public PluginHttpException(PluginHttpFault fault, Exception? inner = null)
        : base($"The plugin request failed: {fault}.", inner)
    {
        Fault = fault;
    }

    /// <summary>Gets how the request failed.</summary>
    public PluginHttpFault Fault { get; }
}

/// <summary>Sends a plugin's requests within deadlines measured on the host's clock.</summary>
public sealed class PluginHttp
{
    private const int ChunkBytes = 8192;

    private readonly TimeProvider _time;

    /// <summary>Creates the sender.</summary>
    public PluginHttp(TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        _time = timeProvider;
    }

    /// <summary>Sends a request and gives the response once its headers arrive.</summary>
    /// <exception cref="PluginHttpException">No connection could be made, or the deadline passed.</exception>
    public Task<HttpResponseMessage> SendAsync(
        HttpClient client,
        HttpRequestMessage request,
        TimeSpan timeout,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(request);
        return WithinAsync(
            token => client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token),
            timeout,
            ct);
    }

    /// <summary>Refuses a response whose final request address is not on the origin's host.</summary>
    /// <exception cref="PluginHttpException">The response came from another host.</exception>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri origin)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(origin);
        // A redirect the handler followed leaves the final address on the request message.
        if (response.RequestMessage?.RequestUri is not { } final
            || !string.Equals(final.Host, origin.Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new PluginHttpException(PluginHttpFault.InvalidReply);
        }
    }

    /// <summary>Reads the body within the deadline, refusing one past <paramref name="maxBytes"/>.</summary>
    /// <exception cref="PluginHttpException">The body is too large, or the deadline passed.</exception>
    public Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response,
        int maxBytes,
        TimeSpan timeout,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(response);
        return WithinAsync(
            async token =>
            {
                await using Stream body = await response.Content.ReadAsStreamAsync(token);
                using var kept = new MemoryStream();
                var chunk = new byte[ChunkBytes];
                int read;
                while ((read = await body.ReadAsync(chunk, token)) > 0)
                {
                    // Checked as it arrives, so an oversized body is never held whole.
                    if (kept.Length + read > maxBytes)
                    {
                        throw new PluginHttpException(PluginHttpFault.InvalidReply);
                    }

                    kept.Write(chunk, 0, read);
                }

                return kept.ToArray();
            },
            timeout,
            ct);
    }

    private async Task<T> WithinAsync<T>(Func<CancellationToken, Task<T>> work, TimeSpan timeout, CancellationToken ct)
    {
        using var deadline = new CancellationTokenSource(timeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, deadline.Token);
        try
        {
            return await work(linked.Token);
        }
        // The caller's own cancellation is not a fault of the request, so it passes through as it is.
        catch (OperationCanceledException fault) when (deadline.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut, fault);
        }
        catch (Exception fault) when (fault is HttpRequestException or IOException)
        {
            throw new PluginHttpException(PluginHttpFault.Unreachable, fault);
        }
    }
}
