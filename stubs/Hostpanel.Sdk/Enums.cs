// Stand-in for the hosting panel's plugin SDK: the enums a plugin reads and returns.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>The part of the panel a call comes from.</summary>
public enum PluginArea { Admin, Client }

/// <summary>The HTTP method of a plugin route.</summary>
public enum PluginRouteMethod { Get, Post }

/// <summary>A plugin's own word on its health.</summary>
public enum PluginHealth { Working, Error }

/// <summary>What the panel is scoring.</summary>
public enum FraudScoringEvent { Registration, OrderCreated }

/// <summary>Why a fraud score reads as it does.</summary>
public enum FraudScoreReason { RulesMatched, Anonymizer }

/// <summary>Why an outbound call through PluginHttp failed.</summary>
public enum PluginHttpFault
{
    /// <summary>No answer inside the timeout.</summary>
    TimedOut,
    /// <summary>No connection could be made.</summary>
    Unreachable,
    /// <summary>The answer came from another scheme, host or port than the one asked.</summary>
    HostChanged,
    /// <summary>The answer's body was longer than allowed.</summary>
    BodyTooLarge,
}
