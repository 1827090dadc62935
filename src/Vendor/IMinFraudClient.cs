using System.Threading;
using System.Threading.Tasks;
using Renrelia.Plugins.MinFraud;
using Renrelia.Plugins.MinFraud.Screening;
using Renrelia.Plugins.MinFraud.Settings;

namespace Renrelia.Plugins.MinFraud.Vendor;

/// <summary>The vendor boundary the screener and the console test-connection path cross.</summary>
public interface IMinFraudClient
{
    /// <summary>Asks the vendor about one order.</summary>
    Task<MinFraudAnswer> ScreenAsync(MinFraudSettings settings, ScreeningOrder order, CancellationToken ct);

    /// <summary>Asks the vendor about one signup.</summary>
    Task<MinFraudAnswer> ScoreSignalsAsync(MinFraudSettings settings, SignalCheck check, CancellationToken ct);

    /// <summary>Checks the saved keys and service against the vendor - the console's "test the connection"
    /// action.</summary>
    Task<MinFraudAnswer> TestConnectionAsync(MinFraudSettings settings, CancellationToken ct);
}

/// <summary>What the vendor said, in the web service's own framing. The screener folds it.</summary>
public enum VendorDisposition
{
    /// <summary>No disposition given.</summary>
    None,
    /// <summary>The order is good.</summary>
    Accept,
    /// <summary>The order is refused by a recognised rule.</summary>
    Reject,
    /// <summary>The vendor wants a person to look.</summary>
    ManualReview,
    /// <summary>A test answer rather than a real assessment.</summary>
    Test
}

/// <summary>Why a query could not be answered.</summary>
public enum MinFraudFailure
{
    /// <summary>The vendor could not be reached at all.</summary>
    Unreachable = 1,
    /// <summary>The vendor did not answer inside the configured timeout.</summary>
    TimedOut = 2,
    /// <summary>The vendor refused the credentials.</summary>
    Unauthorized = 3,
    /// <summary>The account cannot pay for the query.</summary>
    InsufficientFunds = 4,
    /// <summary>The service was never granted, or the plan withholds it.</summary>
    PermissionRequired = 5,
    /// <summary>The request was refused as invalid.</summary>
    RequestInvalid = 6,
    /// <summary>The vendor failed internally.</summary>
    ServiceError = 7,
    /// <summary>The vendor answered, but not in the web service's own framing.</summary>
    InvalidAnswer = 8
}
