namespace Alletra.Core;

/// <summary>A way to reach Claude: the person's Claude plan, their API key, or Alletra's own AI.</summary>
public enum ClaudeRoute
{
    Subscription,
    Api,
    Alletra,
    /// <summary>Stored by the credit question: "my own connection"; read back as Subscription.</summary>
    PersonalAccount,
    /// <summary>Stored by the credit question for a team: "our API key"; read back as Api.</summary>
    CompanyConnection,
}

/// <summary>What a Claude failure means for the caller.</summary>
public enum ClaudeErrorKind
{
    Other,
    Auth,
    CreditExhausted,
    RateLimit,
    Overloaded,
    Server,
    BadRequest,
    Timeout,
    Network,
    CutOff,
    StreamEnded,
    InvalidResponse,
    Internal,
    Http,
}

/// <summary>The answer to "how would you like to use Claude?", remembered per person and workspace.</summary>
public enum ClaudeCreditChoice
{
    NotAnswered,
    Credits,
    Connect,
}
