/*
 * Builds the display label for a Pista Motorsport session's manual phase. An explicit phase
 * annotation takes precedence; otherwise the label comes from the session's captured signals. An
 * Unknown session type with no usable signals shows the Unspecified label. Sessions from other
 * simulators get null.
 */
using SeldeVel.Client.Localization;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.Services;

internal static class PistaSessionPresentation
{
    internal static string? DisplayLabel(
        SessionSummaryDto? session,
        SeldeVel.Shared.LocalApp.PistaManualPhase? annotation)
    {
        if (annotation is { } phase && SimulatorIdMap.ToCatalogId(session?.SimulatorId) == "pista_motorsport")
            return phase == SeldeVel.Shared.LocalApp.PistaManualPhase.Unspecified
                ? Loc.T("pista.manual.phase.Unspecified")
                : Loc.T("pista.manual.phaseLabel", Loc.T($"pista.manual.phase.{phase}"));

        string? sessionTruth = ManualLabel(session);
        if (sessionTruth is null
            && SimulatorIdMap.ToCatalogId(session?.SimulatorId) == "pista_motorsport"
            && string.Equals(session?.SessionType, "Unknown", StringComparison.OrdinalIgnoreCase))
            return Loc.T("pista.manual.phase.Unspecified");
        return sessionTruth;
    }

    internal static string? ManualLabel(SessionSummaryDto? session)
    {
        if (SimulatorIdMap.ToCatalogId(session?.SimulatorId) != "pista_motorsport"
            || session?.Capture?.PresentSignals is not { } signals
            || !signals.Contains("session-type:manual", StringComparer.Ordinal)) return null;
        // Exactly one distinct phase signal must be present; no phase signal, or two different
        // phases such as Heat and Final together, gives null.
        string[] phases = signals
            .Where(signal => signal.StartsWith("pista-manual-phase:", StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal).ToArray();
        if (phases.Length != 1) return null;
        string? phase = phases[0] switch
        {
            "pista-manual-phase:Practice" => "Practice",
            "pista-manual-phase:Qualifying" => "Qualifying",
            "pista-manual-phase:Heat" => "Heat",
            "pista-manual-phase:Final" => "Final",
            _ => null
        };
        // The phase must agree with the recorded session type, compared ignoring case, with Heat
        // and Final both counting as Race. For example, a Heat signal with SessionType "race"
        // gives the Heat label, while the same signal with "Qualifying" gives null.
        string? expected = phase switch
        {
            "Practice" => "Practice",
            "Qualifying" => "Qualifying",
            "Heat" or "Final" => "Race",
            _ => null
        };
        if (expected is null || !string.Equals(session.SessionType, expected, StringComparison.OrdinalIgnoreCase))
            return null;
        return Loc.T("pista.manual.phaseLabel", Loc.T($"pista.manual.phase.{phase}"));
    }
}
