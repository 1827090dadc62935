namespace Renrelia.Plugins.MinFraud.Screening;

/// <summary>The verdict itself, folded by the administrator's thresholds and capped by the vendor's own
/// words.</summary>
public enum Verdict
{
    /// <summary>Let the invoice through.</summary>
    Approve = 1,
    /// <summary>Hold it for a person.</summary>
    Review = 2,
    /// <summary>Refuse the order.</summary>
    Reject = 3
}

/// <summary>Why the verdict reads as it does.</summary>
public enum VerdictReason
{
    /// <summary>The vendor's risk score decided it, against the administrator's thresholds.</summary>
    RiskScore = 1,
    /// <summary>The vendor's disposition stood above the thresholds - a recognised rule-set rejection.</summary>
    VendorRule = 2,
    /// <summary>The vendor could not be reached, or answered too slowly.</summary>
    VendorUnreachable = 3,
    /// <summary>The vendor refused the credentials, ran out of funds, or withheld the service.</summary>
    VendorRefused = 4,
    /// <summary>The vendor refused the request itself - fixing the license does not help.</summary>
    RequestInvalid = 5,
    /// <summary>The vendor failed internally.</summary>
    VendorError = 6,
    /// <summary>The vendor answered, but not with what was asked.</summary>
    InvalidAnswer = 7,
    /// <summary>The stored screening could not be read back.</summary>
    StoredRecordUnreadable = 8,
    /// <summary>The screening has not finished yet.</summary>
    InProgress = 9
}
