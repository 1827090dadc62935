using System;
using Renrelia.Plugins.MinFraud.Settings;
using Renrelia.Plugins.MinFraud.Vendor;

namespace Renrelia.Plugins.MinFraud.Screening;

/// <summary>Folds the vendor's answer into a verdict and its reason.</summary>
public static class VerdictPolicy
{
    /// <summary>Scores the answer against the thresholds; the vendor's own ruling wins when it is stricter.</summary>
    public static (Verdict, VerdictReason) Decide(MinFraudAnswer answer, RiskThresholds thresholds)
    {
        ArgumentNullException.ThrowIfNull(answer);
        ArgumentNullException.ThrowIfNull(thresholds);

        // Thresholds are inclusive and Reject is tested first: with Review 20 and Reject 60, a
        // score of 60 rejects, 59 reviews and 19 approves.
        var scored = answer.RiskScore >= thresholds.Reject ? Verdict.Reject
            : answer.RiskScore >= thresholds.Review ? Verdict.Review
            : Verdict.Approve;

        // Accept, Test and None give no ruling, so the score alone decides.
        Verdict? ruled = answer.Disposition switch
        {
            VendorDisposition.Reject => Verdict.Reject,
            VendorDisposition.ManualReview => Verdict.Review,
            _ => null
        };

        // This relies on the order Approve < Review < Reject. The vendor wins only when stricter,
        // so a tie is reported as RiskScore.
        return ruled is { } vendor && vendor > scored
            ? (vendor, VerdictReason.VendorRule)
            : (scored, VerdictReason.RiskScore);
    }

    /// <summary>The reason word a failed query is reported under.</summary>
    public static VerdictReason ReasonFor(MinFraudFailure failure) => failure switch
    {
        MinFraudFailure.Unreachable or MinFraudFailure.TimedOut => VerdictReason.VendorUnreachable,
        MinFraudFailure.Unauthorized or MinFraudFailure.InsufficientFunds or MinFraudFailure.PermissionRequired
            => VerdictReason.VendorRefused,
        MinFraudFailure.RequestInvalid => VerdictReason.RequestInvalid,
        MinFraudFailure.InvalidAnswer => VerdictReason.InvalidAnswer,
        _ => VerdictReason.VendorError
    };
}
