// Stand-in for the hosting panel's plugin SDK: the helpers a plugin sends its outbound requests with.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>An outbound call that failed, with why.</summary>
public sealed class PluginHttpException(PluginHttpFault fault)
    : Exception($"The outbound call failed: {fault}.")
{
    /// <summary>Why the call failed.</summary>
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>Sends and reads with timeouts counted on the given clock.</summary>
public sealed class PluginHttp(TimeProvider time)
{
    private const int BufferBytes = 16 * 1024;

    /// <summary>Sends the request and returns once the headers are in.</summary>
    /// <exception cref="PluginHttpException">TimedOut past the timeout; Unreachable on a connection failure.</exception>
    public async Task<HttpResponseMessage> SendAsync(
        HttpClient client, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(client);
        using var budget = new CancellationTokenSource(timeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, budget.Token);
        try
        {
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut);
        }
        catch (HttpRequestException)
        {
            throw new PluginHttpException(PluginHttpFault.Unreachable);
        }
    }

    /// <summary>Refuses a response whose final request left the address's scheme, host or port.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri address)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(address);
        var final = response.RequestMessage?.RequestUri ?? address;
        if (Uri.Compare(final, address, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
        {
            throw new PluginHttpException(PluginHttpFault.HostChanged);
        }
    }

    /// <summary>Reads the body, refusing one longer than maxBytes.</summary>
    /// <exception cref="PluginHttpException">BodyTooLarge past maxBytes; TimedOut past the timeout.</exception>
    public async Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(response);
        using var budget = new CancellationTokenSource(timeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, budget.Token);
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(linked.Token);
            using var body = new MemoryStream();
            var buffer = new byte[BufferBytes];
            int read;
            while ((read = await stream.ReadAsync(buffer, linked.Token)) > 0)
            {
                if (body.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.BodyTooLarge);
                }

                body.Write(buffer, 0, read);
            }

            return body.ToArray();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut);
        }
    }
}
