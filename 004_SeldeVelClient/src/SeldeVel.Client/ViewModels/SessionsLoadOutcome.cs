namespace SeldeVel.Client.ViewModels;

/// <summary>How a read of the diary's session page ended.</summary>
public enum SessionsLoadOutcome
{
    /// <summary>The page was read and shown.</summary>
    Loaded,

    /// <summary>The service could not give the page; the list kept what it showed.</summary>
    Failed,

    /// <summary>A newer read replaced this one before it ended.</summary>
    Superseded,
}
