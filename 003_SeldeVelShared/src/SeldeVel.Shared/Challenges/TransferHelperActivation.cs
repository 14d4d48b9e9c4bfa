namespace SeldeVel.Shared.Challenges;

/// <summary>
/// Local actuation result for the machine-wide transfer helper. Scheduling does
/// not affect either the decoupled upload loop or the 1 Hz telemetry writer.
/// </summary>
public enum TransferHelperActivation
{
    /// <summary>
    /// NotDue is the zero default, so new members belong at the end.
    /// </summary>
    NotDue,
    Started,
    AlreadyRunningOrBusy
}
