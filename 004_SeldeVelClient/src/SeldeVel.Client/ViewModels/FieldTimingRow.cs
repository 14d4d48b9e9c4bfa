/*
 * Turns one session participant into display strings for a field leaderboard, all computed once in
 * the constructor from the participant and the leader's best lap. Missing values show as "—", and
 * the matching sort keys become int.MaxValue, so ascending sorts put unranked or lapless cars
 * last. The caller must pass the leader's best lap in milliseconds; zero or less blanks every gap
 * cell.
 */
using SeldeVel.Client.Components;
using SeldeVel.Client.Localization;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.ViewModels
{
    /// <summary>
    /// Display row for the session field leaderboard.
    /// </summary>
    public sealed class FieldTimingRow
    {
        public SessionParticipantDto Participant { get; }

        public int CarIndex => Participant.CarIndex;
        public bool IsPlayer => Participant.IsPlayer;

        /// <summary>True when a sampled lap trace or LMU laps are available for this participant.</summary>
        public bool HasTrace =>
            (Participant.BestLapTrace?.Count ?? 0) >= 8 ||
            (Participant.LmuLaps != null && Participant.LmuLaps.Count > 0);

        public string Position { get; }
        public int PositionOrder { get; }
        public int LapsOrder { get; }

        public string Name { get; }
        public string Car { get; }
        public string Best { get; }
        public string Last { get; }
        public string S1 { get; }
        public string S2 { get; }
        public string S3 { get; }
        public string Laps { get; }
        public string Gap { get; }

        /// <summary>Label for the lap comparison picker.</summary>
        public string CompareLabel { get; }

        public FieldTimingRow(SessionParticipantDto participant, int leaderBestMs)
        {
            Participant = participant;

            // A position of zero or less means unranked. It shows "—", and PositionOrder of
            // int.MaxValue keeps such rows below every ranked car.
            Position = participant.LeaderboardPosition > 0
                ? participant.LeaderboardPosition.ToString()
                : "—";
            PositionOrder = participant.LeaderboardPosition > 0
                ? participant.LeaderboardPosition
                : int.MaxValue;

            // The player row always gets the localized "you" marking, with or without a name.
            // Other unnamed cars get a 1-based label, e.g. CarIndex 4 is shown as car 5.
            if (participant.IsPlayer)
            {
                Name = string.IsNullOrWhiteSpace(participant.Name)
                    ? Loc.T("diary.you")
                    : Loc.T("diary.youSuffix", participant.Name.Trim());
            }
            else if (!string.IsNullOrWhiteSpace(participant.Name))
            {
                Name = participant.Name.Trim();
            }
            else
            {
                Name = Loc.T("diary.carIndex", participant.CarIndex + 1);
            }

            Car = string.IsNullOrWhiteSpace(participant.CarModel) ? "—" : participant.CarModel.Trim();

            Best = FormatTime(participant.BestLapTimeMs);
            Last = FormatTime(participant.LastLapTimeMs);
            S1 = FormatTime(participant.BestSector1Ms);
            S2 = FormatTime(participant.BestSector2Ms);
            S3 = FormatTime(participant.BestSector3Ms);

            // LapsCompleted wins when positive. Otherwise the number of recorded lap times is
            // used, and a null list counts as zero, which shows "—".
            var lapsDisplay = participant.LapsCompleted > 0
                ? participant.LapsCompleted
                : participant.LapTimesMs?.Count ?? 0;
            Laps = lapsDisplay > 0 ? lapsDisplay.ToString() : "—";
            LapsOrder = lapsDisplay > 0 ? lapsDisplay : int.MaxValue;

            Gap = FormatGap(participant.BestLapTimeMs, leaderBestMs);
            // Passes the already resolved Name, so the picker label carries the same player
            // marking and fallback name as the row itself.
            CompareLabel = ComparisonLapEntry.FormatRivalLabel(
                Name,
                participant.CarModel,
                lapNumber: 0,
                Participant.BestLapTimeMs);
        }

        private static string FormatTime(int ms)
        {
            // Zero or negative means no time was set. Example: 83456 ms gives "01:23.456".
            if (ms <= 0) return "—";
            var t = System.TimeSpan.FromMilliseconds(ms);
            return $"{t.Minutes:D2}:{t.Seconds:D2}.{t.Milliseconds:D3}";
        }

        private static string FormatGap(int bestMs, int leaderMs)
        {
            // Either time missing gives "—", and an exact match marks the leader. Example: best
            // 84000 and leader 83456 give a delta of 0.544, shown as "+0.544".
            if (bestMs <= 0 || leaderMs <= 0) return "—";
            if (bestMs == leaderMs) return Loc.T("diary.leader");
            var deltaSec = (bestMs - leaderMs) / 1000.0;
            return $"+{deltaSec:0.000}";
        }
    }
}
