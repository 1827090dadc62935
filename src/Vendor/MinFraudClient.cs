/*
 * Sends every minFraud request and turns each reply into a MinFraudAnswer or a MinFraudException.
 * The three public calls differ only in the JSON body that MinFraudRequestWriter builds. Each one
 * goes through PostAsync, which picks the score or insights path from the settings, attaches Basic
 * credentials and sends the request within a time budget. PostAsync rejects any status other than
 * 200 and hands a bounded body to MinFraudAnswerReader. Transport faults from PluginHttp are
 * folded into the coarse MinFraudFailure values that the plugin reports.
 */
namespace Renrelia.Plugins.MinFraud.Vendor;

using System.Net.Http.Headers;
using System.Text;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Plugins.MinFraud.Screening;
using Renrelia.Plugins.MinFraud.Settings;

/// <summary>
/// The only class in the plugin that sends a request: POST https://minfraud.maxmind.com/minfraud/v2.0/
/// {score|insights}, Basic auth (the saved account id + license key), JSON both ways, a bounded body
/// read, and a ten-second budget for the send and another for the bounded read.
/// </summary>
public sealed class MinFraudClient : IMinFraudClient
{
    /// <summary>The production service address.</summary>
    public static readonly Uri ProductionAddress = new("https://minfraud.maxmind.com/");

    private const string ScorePath = "minfraud/v2.0/score";
    private const string InsightsPath = "minfraud/v2.0/insights";
    private const string JsonMediaType = "application/json";
    private const string BasicScheme = "Basic";
    /// <summary>
    /// The cap handed to ReadBoundedAsync is 256 × 1024 = 262,144 bytes.
    /// </summary>
    private const int MaxAnswerBytes = 256 * 1024;

    /// <summary>
    /// The send and the bounded read each get their own ten seconds, so one post can take about
    /// twenty seconds in all.
    /// </summary>
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(10);

    private readonly Func<HttpClient> _clients;
    private readonly PluginHttp _http;
    private readonly Uri _baseAddress;

    /// <param name="clients">The outbound client source.</param>
    /// <param name="http">The plugin's HTTP helpers.</param>
    /// <param name="baseAddress">The service address (production = <see cref="ProductionAddress"/>).</param>
    public MinFraudClient(Func<HttpClient> clients, PluginHttp http, Uri baseAddress)
    {
        ArgumentNullException.ThrowIfNull(clients);
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(baseAddress);
        if (!baseAddress.IsAbsoluteUri)
        {
            throw new ArgumentException("The service address must be absolute.", nameof(baseAddress));
        }

        _clients = clients;
        _http = http;
        _baseAddress = baseAddress;
    }

    /// <inheritdoc/>
    public Task<MinFraudAnswer> ScreenAsync(MinFraudSettings settings, ScreeningOrder order, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(order);

        return PostAsync(settings, MinFraudRequestWriter.WriteOrder(order, settings.HashEmail), ct);
    }

    /// <inheritdoc/>
    public Task<MinFraudAnswer> ScoreSignalsAsync(MinFraudSettings settings, SignalCheck check, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(check);

        return PostAsync(settings, MinFraudRequestWriter.WriteSignals(check), ct);
    }

    /// <inheritdoc/>
    public Task<MinFraudAnswer> TestConnectionAsync(MinFraudSettings settings, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // The probe's reply is still parsed, so a connection test also fails with InvalidAnswer
        // when the reply is unusable.
        return PostAsync(settings, MinFraudRequestWriter.WriteProbe(), ct);
    }

    private async Task<MinFraudAnswer> PostAsync(MinFraudSettings settings, byte[] body, CancellationToken ct)
    {
        // Insights is used only when the settings ask for it; any other service value falls back
        // to the score path.
        var address = new Uri(_baseAddress, settings.Service == MinFraudService.Insights ? InsightsPath : ScorePath);
        using var request = new HttpRequestMessage(HttpMethod.Post, address);
        request.Content = new ByteArrayContent(body);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(JsonMediaType) { CharSet = Encoding.UTF8.WebName };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));
        request.Headers.Authorization = BasicAuthorization(settings);

        try
        {
            using var response = await _http.SendAsync(_clients(), request, SendTimeout, ct);
            PluginHttp.EnsureFinalHost(response, address);
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                // Only 200 counts as success. This MinFraudException is not caught by the
                // PluginHttpException handler below, so it reaches the caller with the failure
                // from FailureFor.
                throw new MinFraudException(FailureFor(response.StatusCode));
            }

            var content = await _http.ReadBoundedAsync(response, MaxAnswerBytes, ReadTimeout, ct);
            return MinFraudAnswerReader.Read(content);
        }
        catch (PluginHttpException cause)
        {
            // Only timeouts and unreachable hosts keep their own failure; every other transport
            // fault is reported as InvalidAnswer.
            throw new MinFraudException(
                cause.Fault switch
                {
                    PluginHttpFault.TimedOut => MinFraudFailure.TimedOut,
                    PluginHttpFault.Unreachable => MinFraudFailure.Unreachable,
                    _ => MinFraudFailure.InvalidAnswer,
                });
        }
    }

    /// <summary>Maps a non-200 status to the coarse failure.</summary>
    internal static MinFraudFailure FailureFor(System.Net.HttpStatusCode status) => status switch
    {
        System.Net.HttpStatusCode.Unauthorized => MinFraudFailure.Unauthorized,
        System.Net.HttpStatusCode.PaymentRequired => MinFraudFailure.InsufficientFunds,
        System.Net.HttpStatusCode.Forbidden => MinFraudFailure.PermissionRequired,
        System.Net.HttpStatusCode.BadRequest => MinFraudFailure.RequestInvalid,
        System.Net.HttpStatusCode.RequestEntityTooLarge => MinFraudFailure.RequestInvalid,
        _ => MinFraudFailure.ServiceError, // 429, 5xx, unknown
    };

    /// <summary>The Basic auth header: the saved account id + license key.</summary>
    private static AuthenticationHeaderValue BasicAuthorization(MinFraudSettings settings)
    {
        // The token is Base64 of the UTF-8 text accountId:licenseKey, the form HTTP Basic auth
        // expects.
        var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.AccountId + ":" + settings.LicenseKey));
        return new AuthenticationHeaderValue(BasicScheme, token);
    }
}
