namespace SeldeVel.Agent.Telemetry.Providers.Pista;

/// <summary>The packet status the game writes when a sample is live and complete.</summary>
internal static class PistaPacketStatus
{
    public const int Accepted = 2;
}

/// <summary>Why no lap distance could be given for a packet.</summary>
internal enum PistaDistanceFailure
{
    None,
    AwaitingLapBoundary,
    Discontinuity,
    Duplicate,
    IdentityMismatch,
    SourceUnavailable,
}

/// <summary>Why a packet's car and track could not be matched to the verified catalog.</summary>
internal enum PistaIdentityFailure
{
    None,
    UnknownTrack,
    UnknownVehicle,
}

/// <summary>Why driving-mode verification broke the capture.</summary>
internal enum PistaModeDiscontinuityReason
{
    UnreadableBeforeCopy,
    UnreadableAfterCopy,
    ChangedDuringCopy,
    ExplicitTrackwalk,
    ExplicitReplay,
    AnyNonDriving,
}

/// <summary>How the PISTA poll loop waits between reads.</summary>
internal enum PistaWaitStrategy
{
    TaskDelayFallback,
    NativeHighResolutionTimer,
    NativeWaitableTimer = NativeHighResolutionTimer,
}

/// <summary>The loss-diagnostics counters. A few are spelled both ways by their callers: each pair is one counter.</summary>
internal enum PistaLossCounter
{
    ReaderAttempts,
    ReaderNotConnected,
    ReaderAbandoned,
    ReaderMutexBusy,
    ReaderCopyFailure,
    ReaderException,
    ReaderDecodeInvalid,
    ReaderStale,
    ReaderFuture,
    ReaderSuccess,
    ProviderConnects,
    ProviderDuplicate,
    ProviderUnique,
    ProviderSequenceGapEvents,
    ProviderSequenceGapPackets,
    ProviderSequenceRegression,
    ProviderSequenceRegressions = ProviderSequenceRegression,
    ProviderContextReset,
    ProviderContextResets = ProviderContextReset,
    ProviderContextGeneration,
    ProviderContextGenerations = ProviderContextGeneration,
    ProviderSourceReset,
    ModeUnverifiedBeforeCopy,
    ModeUnverifiedAfterCopy,
    ModeChangedDuringCopy,
    ModeTrackwalk,
    ModeReplay,
    ModeNonDriving,
}

/// <summary>The timed phases of the PISTA loop.</summary>
internal enum PistaLossPhase
{
    SourceGuard,
    PublishContext,
    ReadSelection,
    LoopReadFrame,
    LoopRecorderSignals,
    LoopWsAwait,
    LoopWork,
    DelayRequested,
    DelayObserved,
    DelayOvershoot,
}

/// <summary>A high-resolution timer the PISTA waiter can arm.</summary>
internal interface IPistaWaitTimerBackend
{
    bool TryCreate(out WaitHandle? timer, out int error);
    bool TrySet(WaitHandle timer, long relativeDueTime100ns, out int error);
}
