// The start: does the hosting panel's part. It loads the plugin with its configuration, an
// IHttpClientFactory and loggers, then reads one call per line from standard input and prints the answer.
//   status
//   score <event> <ip> <emailDomain> <country>
//   <area> <GET|POST> <route template> [name=value ...]
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Fraud;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Store;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Renrelia.Plugins.MinFraud;
using Renrelia.Plugins.MinFraud.Screening;

// A key given on the command line overrides the same key from appsettings.json, which is read from
// beside the binary.
var configuration = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
    .AddCommandLine(args)
    .Build();

// Every request of the plugin's client, whatever its host, is connected to the vendor's stand-in,
// whose self-signed certificate is trusted when it is made out to the host asked for.
var standIn = IPEndPoint.Parse(configuration["vendorStandIn"]!);
// Both console calls configure the one console logger. With a Trace threshold every level goes to
// standard error, so standard output holds only the answers printed below. HttpClient's own
// request logs are cut to warnings.
var services = new ServiceCollection()
    .AddLogging(logging => logging
        .AddFilter("System.Net.Http", LogLevel.Warning)
        .AddSimpleConsole(console => console.SingleLine = true)
        .AddConsole(console => console.LogToStandardErrorThreshold = LogLevel.Trace));
// The handler is used only by clients created under the name MinFraudPlugin.PluginId. Its
// certificate check forgives only chain errors, which a self-signed certificate gives. A name
// mismatch or a missing certificate still refuses the connection.
services.AddHttpClient(MinFraudPlugin.PluginId).ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
{
    ConnectCallback = async (_, ct) =>
    {
        // The endpoint that was asked for is ignored, and every connection dials the configured
        // endpoint instead. TLS still runs against the requested host name, which is what the name
        // check above compares.
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(standIn, ct);
            // With ownsSocket, disposing the connection's stream also closes the socket.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            // A failed or cancelled connect has no stream that owns the socket yet, so it is
            // disposed here before the error goes on.
            socket.Dispose();
            throw;
        }
    },
    SslOptions = { RemoteCertificateValidationCallback = (_, _, _, errors) =>
        (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None },
});
using var provider = services.BuildServiceProvider();

var plugin = new MinFraudPlugin(
    configuration,
    provider.GetRequiredService<IHttpClientFactory>(),
    provider.GetRequiredService<ILogger<OrderScreener>>(),
    provider.GetRequiredService<ILogger<MinFraudPlugin>>());

// Each invoice needs id, total and currency, and a missing id or total throws here at startup.
// Invariant culture reads a total like 12.50 the same on any machine.
var invoices = configuration.GetSection("panel:invoices").GetChildren()
    .Select(invoice => new PluginInvoice(
        int.Parse(invoice["id"]!, CultureInfo.InvariantCulture),
        decimal.Parse(invoice["total"]!, CultureInfo.InvariantCulture),
        invoice["currency"]!))
    .ToArray();
// One host and one store serve every line, so a screening stored by one call is seen by later
// calls in the same run.
var host = new InMemoryPluginHost(invoices, new PluginProfile(configuration["panel:profile:email"]));
var store = new InMemoryPluginStore(TimeProvider.System);

while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }

    try
    {
        if (words is ["status"])
        {
            var report = await plugin.GetStatusAsync(CancellationToken.None);
            Console.WriteLine($"{report.Health}: {report.Message}");
        }
        else if (words is ["score", var scoredEvent, var ip, var emailDomain, var country])
        {
            var context = new FraudScoringContext(Enum.Parse<FraudScoringEvent>(scoredEvent, ignoreCase: true), ip, emailDomain, country);
            var score = await plugin.ScoreAsync(context, CancellationToken.None);
            Console.WriteLine(score is null
                ? "no score"
                : $"score {score.Score}, reasons [{string.Join(", ", score.Reasons)}], country {score.Country ?? "-"}");
        }
        else if (words.Length >= 3)
        {
            // A score line with the wrong number of words also arrives here, so its first word is
            // parsed as a PluginArea. Later words are split at the first '=' only: 'note=a=b'
            // gives note → 'a=b', and a word without '=' gives an empty value. A repeated name
            // makes ToDictionary throw ArgumentException.
            var routeValues = words.Skip(3).Select(pair => pair.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair.ElementAtOrDefault(1) ?? "");
            var call = new PluginCall(
                Enum.Parse<PluginArea>(words[0], ignoreCase: true),
                Enum.Parse<PluginRouteMethod>(words[1], ignoreCase: true),
                words[2],
                routeValues,
                host,
                store);
            var reply = await plugin.HandleAsync(call, CancellationToken.None);
            Console.WriteLine($"{reply.StatusCode} {reply.Body}");
        }
        else
        {
            Console.WriteLine("unknown call: status | score <event> <ip> <emailDomain> <country> | <area> <GET|POST> <route> [name=value ...]");
        }
    }
    catch (ArgumentException unknown)
    {
        // Unknown enum names and repeated route names are reported, and reading goes on. Any other
        // exception ends the run.
        Console.WriteLine(unknown.Message);
    }
}
