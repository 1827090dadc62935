namespace Renrelia.Plugins.MinFraud.Vendor;

/// <summary>
/// A request to MaxMind failed, for a reason we can explain to an operator.
/// </summary>
public sealed class MinFraudException : Exception
{
    public MinFraudException(MinFraudFailure failure)
        : base($"The minFraud call failed: {failure}.")
    {
        Failure = failure;
    }

    /// <summary>
    /// Carried separately from the message so callers can branch on the reason without parsing
    /// text.
    /// </summary>
    public MinFraudFailure Failure { get; }
}
