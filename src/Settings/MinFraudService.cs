namespace Renrelia.Plugins.MinFraud.Settings;

/// <summary>Which minFraud service answers the query - each prices and checks differently, so a merchant
/// picks deliberately.</summary>
public enum MinFraudService
{
    /// <summary>minFraud Score - a fast pre-authorisation risk score.</summary>
    Score = 1,
    /// <summary>minFraud Insights - the same question, answered with more of the vendor's rule set.</summary>
    Insights = 2
}
