namespace Renrelia.Plugins.MinFraud;

using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Fraud;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Renrelia.Plugins.MinFraud.Endpoints;
using Renrelia.Plugins.MinFraud.Screening;
using Renrelia.Plugins.MinFraud.Settings;
using Renrelia.Plugins.MinFraud.Vendor;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

/// <summary>
/// <c>maxmind-minfraud</c>: MaxMind minFraud Services as an order screener. It is both an endpoints
/// plugin and a fraud-scoring plugin.
/// </summary>
/// <remarks>
/// Routes: the admin screenings view, the manual screen action, and the connection test. Every route
/// requires the admin call area; a call from any other area is rejected.
/// </remarks>
public sealed class MinFraudPlugin :
    IPluginEndpoints,
    IPluginStatus,
    IFraudScoringPlugin
{
    /// <summary>The plugin id.</summary>
    public const string PluginId = "maxmind-minfraud";

    /// <summary>The admin list route.</summary>
    internal const string ScreeningsRoute = "/screenings";

    /// <summary>The admin manual-screen route.</summary>
    internal const string ScreenRoute = "/invoices/{invoiceId}/screen";

    /// <summary>The connection-test route.</summary>
    internal const string ConnectionTestRoute = "/connection/test";

    private const string InvoiceIdParameter = "invoiceId";

    private const int BadRequest = 400;
    private const int Forbidden = 403;
    private const int NotFound = 404;
    private const int Conflict = 409;

    private readonly IConfiguration _configuration;
    private readonly IMinFraudClient _client;
    private readonly OrderScreener _screener;
    private readonly ILogger<MinFraudPlugin> _logger;

    /// <summary>Initializes a new instance of the <see cref="MinFraudPlugin"/> class.</summary>
    public MinFraudPlugin(
        IConfiguration configuration,
        IHttpClientFactory httpClients,
        ILogger<OrderScreener> screenerLogger,
        ILogger<MinFraudPlugin> logger)
        : this(configuration, new MinFraudClient(
                () => httpClients.CreateClient(PluginId),
                new Hostpanel.Sdk.Plugins.Http.PluginHttp(TimeProvider.System),
                MinFraudClient.ProductionAddress), TimeProvider.System, screenerLogger, logger)
    {
        // The factory is only dereferenced inside the lambda when a client is created, so this
        // check still fails before any request is made.
        ArgumentNullException.ThrowIfNull(httpClients);
    }

    /// <summary>Initializes a new instance of the <see cref="MinFraudPlugin"/> class for a test.</summary>
    internal MinFraudPlugin(
        IConfiguration configuration,
        IMinFraudClient client,
        TimeProvider time,
        ILogger<OrderScreener> screenerLogger,
        ILogger<MinFraudPlugin> logger)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(logger);

        _configuration = configuration;
        _client = client;
        _screener = new OrderScreener(client, time, screenerLogger);
        _logger = logger;
    }

    /// <inheritdoc/>
    /// <remarks>Cancellation propagates to the host.</remarks>
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);
        // The area is checked before routing, so a non-admin call gets 403 even for a route that
        // does not exist.
        if (call.Area != PluginArea.Admin)
        {
            return PluginReply.Problem(Forbidden, "admin_only");
        }

        // The routes are matched as literal strings, so call.Route must carry the template
        // ("/invoices/{invoiceId}/screen"), not the concrete path; the id comes from RouteValues.
        return (call.Method, call.Route) switch
        {
            (PluginRouteMethod.Get, ScreeningsRoute) => await ListScreeningsAsync(call, ct),
            (PluginRouteMethod.Post, ScreenRoute) => await ScreenInvoiceAsync(call, ct),
            (PluginRouteMethod.Post, ConnectionTestRoute) => await TestConnectionAsync(ct),
            _ => PluginReply.Problem(NotFound, "route_unknown"),
        };
    }

    /// <inheritdoc/>
    public Task<PluginStatusReport> GetStatusAsync(CancellationToken ct)
    {
        // Working only means the settings read without a problem; the credentials are not
        // contacted here.
        var read = MinFraudSettingsReader.Read(_configuration, PluginId);
        return Task.FromResult(read.Problem == default
            ? new PluginStatusReport(PluginHealth.Working, "Settings are complete. Use the connection test to check the credentials.")
            : new PluginStatusReport(PluginHealth.Error, $"Settings are not usable: {read.Problem}. Orders are held for review."));
    }

    /// <inheritdoc/>
    /// <remarks>
    /// Never blocks checkout on an outage: incomplete settings, a vendor failure, or host cancellation
    /// → <c>null</c> (the host decides without the score).
    /// </remarks>
    public async Task<FraudScore?> ScoreAsync(FraudScoringContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        var read = MinFraudSettingsReader.Read(_configuration, PluginId);
        var settings = read.Settings;
        if (settings is null)
        {
            _logger.LogWarning("minFraud settings are not usable ({Problem}); no score was asked for", read.Problem);
            return null;
        }

        // The flag is true only for the registration event, sent as an account creation; every
        // other event, a new order among them, is sent as a purchase.
        var check = new SignalCheck(
            context.Event == FraudScoringEvent.Registration,
            context.IpAddress,
            context.EmailDomain,
            context.BillingCountry);
        try
        {
            // Only MinFraudException is turned into «no score» here; any other exception from the
            // client reaches the host.
            return ToScore(await _client.ScoreSignalsAsync(settings, check, ct));
        }
        catch (MinFraudException failure)
        {
            _logger.LogWarning("minFraud score failed ({Failure}); the host decides without it", failure.Failure);
            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A host-side cancellation is answered as «no score», not left to propagate.
            _logger.LogWarning("minFraud score was cancelled by the host; the host decides without it");
            return null;
        }
    }

    /// <summary>Maps an assessment to the host's common score (the ceiling of the risk score, the reasons, the country).</summary>
    internal static FraudScore ToScore(MinFraudAnswer answer)
    {
        ArgumentNullException.ThrowIfNull(answer);

        // The ceiling never rounds a risky answer down: 0.01 → 1, 98.2 → 99, 99 → 99. The clamp
        // holds an answer built outside the reader to 0–100.
        int score = (int)Math.Clamp(Math.Ceiling(answer.RiskScore), 0m, 100m);
        var reasons = new List<FraudScoreReason>();
        // Accept, Test and None add no reason, so a score-only answer can carry an empty reason
        // list.
        if (answer.Disposition is VendorDisposition.Reject or VendorDisposition.ManualReview)
        {
            reasons.Add(FraudScoreReason.RulesMatched);
        }

        if (answer.IsAnonymousIp)
        {
            reasons.Add(FraudScoreReason.Anonymizer);
        }

        // IpCountry is null when the answer had no usable two-letter code.
        return FraudScore.Create(score, reasons, answer.IpCountry);
    }

    private static async Task<PluginReply> ListScreeningsAsync(PluginCall call, CancellationToken ct)
    {
        // The screenings are exactly the invoices bearing a record row.
        var invoices = await call.Host.ListInvoicesAsync(ct);
        var rows = new List<ScreeningRow>();
        // Each invoice costs one store read; an invoice with no record row is left out, and no
        // rows give an empty JSON array.
        foreach (var invoice in invoices)
        {
            var result = await ScreeningRecords.ReadAsync(call.Store, invoice.Id, ct);
            if (result is not null)
            {
                rows.Add(ScreeningRow.From(result));
            }
        }

        return PluginReply.Json(rows);
    }

    private async Task<PluginReply> ScreenInvoiceAsync(PluginCall call, CancellationToken ct)
    {
        // NumberStyles.None rejects a sign, whitespace and separators ("+5", " 5", "1,000"); an
        // overflowing value fails TryParse; 0 is rejected by the < 1 test. Each gives 400.
        if (!call.RouteValues.TryGetValue(InvoiceIdParameter, out var raw) ||
            !int.TryParse(raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var invoiceId) ||
            invoiceId < 1)
        {
            return PluginReply.Problem(BadRequest, "invoice_id_invalid");
        }

        // The invoice is looked up before the settings are read, so an unknown id gives 404 even
        // when the settings are broken. The order of answers is 400, 404, 409.
        var invoices = await call.Host.ListInvoicesAsync(ct);
        var invoice = invoices.FirstOrDefault(candidate => candidate.Id == invoiceId);
        if (invoice is null)
        {
            return PluginReply.Problem(NotFound, "invoice_not_found");
        }

        var read = MinFraudSettingsReader.Read(_configuration, PluginId);
        if (read.Settings is not { } settings)
        {
            _logger.LogWarning("minFraud settings are not usable ({Problem}); invoice {InvoiceId} was not screened", read.Problem, invoiceId);
            return PluginReply.Problem(Conflict, "settings_invalid");
        }

        var profile = await call.Host.GetProfileAsync(ct);
        // A missing profile leaves the email null; the order is still screened.
        var order = new ScreeningOrder(invoiceId, profile?.Email, null, null, invoice.Total, invoice.Currency);
        var result = await _screener.ScreenAsync(settings, order, call.Store, ct);
        return PluginReply.Json(ScreeningRow.From(result));
    }

    private async Task<PluginReply> TestConnectionAsync(CancellationToken ct)
    {
        var read = MinFraudSettingsReader.Read(_configuration, PluginId);
        if (read.Settings is not { } settings)
        {
            // Unlike the screen route, bad settings here are a 200 reply with ok = false, so the
            // admin view can show the word.
            return PluginReply.Json(new ConnectionTestReply(false, "settings_invalid"));
        }

        try
        {
            await _client.TestConnectionAsync(settings, ct);
            return PluginReply.Json(new ConnectionTestReply(true, "ok"));
        }
        catch (MinFraudException failure)
        {
            _logger.LogWarning("minFraud connection test failed ({Failure})", failure.Failure);
            return PluginReply.Json(new ConnectionTestReply(false, ToWord(failure.Failure)));
        }
    }

    /// <summary>
    /// The default arm covers ServiceError and any failure not listed.
    /// </summary>
    private static string ToWord(MinFraudFailure failure) => failure switch
    {
        MinFraudFailure.Unreachable => "unreachable",
        MinFraudFailure.TimedOut => "timed_out",
        MinFraudFailure.Unauthorized => "unauthorized",
        MinFraudFailure.InsufficientFunds => "insufficient_funds",
        MinFraudFailure.PermissionRequired => "permission_required",
        MinFraudFailure.RequestInvalid => "request_invalid",
        MinFraudFailure.InvalidAnswer => "invalid_answer",
        _ => "service_error",
    };
}
