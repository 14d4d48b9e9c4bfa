/*
 * Defines the email outbox category and state enums, plus string constant sets for session
 * deletion reasons, states and codes, and for cleanup policy states, sources and batch states.
 * Both enums pin explicit numbers and name their own System.Text.Json converter, so those
 * converter types, not the default encoding, decide their JSON form. The static classes hold only
 * constant strings whose exact text is the value; editing one changes every place the constant is
 * used.
 */
namespace SeldeVel.Shared.DTOs;

using System.Text.Json.Serialization;

[JsonConverter(typeof(EmailOutboxCategoryJsonConverter))]
public enum EmailOutboxCategory
{
    Transactional = 0,
    ChallengeInformation = 1,
    Newsletter = 2
}

/// <summary>
/// Explicit values 0-5 fix each state's number independent of member order.
/// </summary>
[JsonConverter(typeof(EmailOutboxStateJsonConverter))]
public enum EmailOutboxState
{
    Pending = 0,
    Leased = 1,
    Sent = 2,
    Retry = 3,
    Failed = 4,
    Suppressed = 5
}

public static class SessionDeletionReasons
{
    public const string Manual = "manual";
    public const string Automatic = "automatic";
}

public static class SessionDeletionStates
{
    public const string Pending = "pending";
    public const string Complete = "complete";
}

public static class SessionDeletionCodes
{
    /// <summary>
    /// These codes are upper snake case, unlike the lowercase and camelCase strings in the
    /// neighbouring classes.
    /// </summary>
    public const string SessionDeleted = "SESSION_DELETED";
    public const string InvalidRequest = "INVALID_REQUEST";
    public const string OperationConflict = "OPERATION_CONFLICT";
    public const string AutomaticDeletionUnavailable = "AUTOMATIC_DELETION_UNAVAILABLE";
    public const string AutomaticNotEligible = "AUTOMATIC_NOT_ELIGIBLE";
    public const string SourceIdentityUnknown = "SOURCE_IDENTITY_UNKNOWN";
    public const string SessionDeletePending = "SESSION_DELETE_PENDING";
}

public static class SessionCleanupPolicyStates
{
    public const string PendingChoice = "pendingChoice";
    public const string Enabled = "enabled";
    public const string Disabled = "disabled";
}

public static class SessionCleanupPolicySources
{
    public const string FirstInstall = "firstInstall";
    public const string Choice = "choice";
}

/// <summary>
/// Ready is the only batch state defined here.
/// </summary>
public static class SessionCleanupBatchStates
{
    public const string Ready = "ready";
}
