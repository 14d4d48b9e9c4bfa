using System;
using System.Collections.Generic;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Client.Components;

/// <summary>
/// One lap selectable in the diary's comparison overlay, with its own palette color. <see cref="ColorHex"/> and
/// <see cref="ColorBrush"/> are observable so the chart series, the leaderboard pill, and the toggle tint can all
/// rebind from the same source when the user picks a new color.
/// </summary>
public partial class ComparisonLapEntry : ObservableObject
{
    [ObservableProperty] private string _colorHex;
    [ObservableProperty] private SolidColorBrush _colorBrush;

    public LapDto Lap { get; }
    public Guid? SourceSessionId { get; init; }

    /// <summary>"L{n} {m:ss.fff}" rendered in the pills.</summary>
    public string Label { get; }

    /// <summary>Stable index into the lap-times series so colors and dots map deterministically (set by caller).</summary>
    public int SequenceIndex { get; }

    /// <summary>True when this overlay is a live rival, not one of the player's recorded laps.</summary>
    public bool IsRival { get; }

    /// <summary>
    /// The car index of a rival overlay. Recorded player laps leave it at <c>-1</c>.
    /// </summary>
    public int RivalCarIndex { get; }

    /// <summary>True once attached driver inputs carry real throttle, brake or steering readings.</summary>
    public bool PublishDriverInputs { get; set; }

    /// <summary>Whether the attached inputs carry a real gear; else the gear panel is withheld.</summary>
    public bool HasGear { get; set; }

    /// <summary>What the sent lap carried, for a panel's availability; null with nothing sent.</summary>
    public long? ChannelMask { get; set; }

    /// <summary>The rival lap whose inputs were attached; null until inputs with real readings are attached.</summary>
    public LmuRivalLap? LmuClose { get; set; }

    public ComparisonLapEntry(LapDto lap, string colorHex, string? label = null, int? sequenceIndex = null)
        : this(lap, colorHex, label, sequenceIndex, false, -1)
    {
    }

    public string CarModel { get; set; } = string.Empty;
    public List<TelemetryFrameSlim> Frames { get; set; } = new();

    public ComparisonLapEntry(LapDto lap, string colorHex, string? label, int? sequenceIndex, bool isRival, int rivalCarIndex)
    {
        Lap = lap;
        // An explicit index wins. Otherwise a positive lap.SequenceIndex is used, and zero or
        // negative falls back to LapNumber. For example, SequenceIndex 0 with LapNumber 7 gives 7.
        SequenceIndex = sequenceIndex ?? (lap.SequenceIndex > 0 ? lap.SequenceIndex : lap.LapNumber);
        // A time of zero or less shows "N/D". Otherwise 83456 ms lap 3 gives "L3  1:23.456". The
        // format's m is the minutes component only.
        Label = label ?? (lap.LapTimeMs <= 0
            ? $"L{lap.LapNumber}  N/D"
            : $"L{lap.LapNumber}  {TimeSpan.FromMilliseconds(lap.LapTimeMs):m\\:ss\\.fff}");
        IsRival = isRival;
        RivalCarIndex = rivalCarIndex;
        _colorHex = colorHex;
        _colorBrush = CreateBrush(colorHex);
    }

    /// <summary>
    /// Builds an overlay entry for another driver's best lap straight off a live snapshot, since a rival has no
    /// <see cref="LapDto"/> of their own. The trace comes from the best-lap <see cref="RivalTracePoint"/> line,
    /// together with the best S1/S2/S3 splits. The negative <see cref="LapDto.SequenceIndex"/> keeps a rival
    /// from colliding with the player's own laps.
    /// </summary>
    public static ComparisonLapEntry FromRival(SessionParticipantDto participant, string colorHex)
    {
        // -1 - CarIndex makes every rival index negative and distinct per car. Car 0 gives -1 and
        // car 5 gives -6.
        var lap = new LapDto
        {
            SequenceIndex = -1 - participant.CarIndex,
            // LapNumber reads 0: the player's own lap numbering must not count other cars' laps against it.
            LapNumber = 0,
            LapTimeMs = participant.BestLapTimeMs,
            S1Ms = participant.BestSector1Ms,
            S2Ms = participant.BestSector2Ms,
            S3Ms = participant.BestSector3Ms,
            IsValid = true,
        };
        // A blank name falls back to a 1-based car label, so car 0 shows "Auto 1".
        var name = string.IsNullOrWhiteSpace(participant.Name) ? $"Auto {participant.CarIndex + 1}" : participant.Name.Trim();
        // The lap number 0 makes FormatRivalLabel leave out the "L<n>" segment.
        return new ComparisonLapEntry(lap, colorHex, FormatRivalLabel(name, participant.CarModel, 0, participant.BestLapTimeMs), lap.SequenceIndex, true, participant.CarIndex)
        {
            Frames = RivalTrace.ToSlim(participant.BestLapTrace),
            // A rival has no car telemetry of the player's: mask is 0.
            ChannelMask = 0,
            CarModel = participant.CarModel?.Trim() ?? string.Empty,
        };
    }

    // name · L<n> m:ss.fff · car — no colour cue in the text.
    public static string FormatRivalLabel(string name, string car, int lapNumber, int lapTimeMs)
    {
        var time = lapTimeMs > 0
            ? TimeSpan.FromMilliseconds(lapTimeMs).ToString("m\\:ss\\.fff")
            : "N/D";
        // name must not be null, since Trim is called on it directly. For example ("Driver",
        // "GT3", 0, 83456) gives "Driver  1:23.456  · GT3".
        var label = lapNumber > 0 ? $"{name.Trim()}  L{lapNumber}  {time}" : $"{name.Trim()}  {time}";
        var co = car?.Trim() ?? string.Empty;
        return string.IsNullOrEmpty(co) ? label : $"{label}  · {co}";
    }

    /// <summary>
    /// Copies a rival's driver inputs — throttle, brake, clutch, steering angle and lap time, plus gear and
    /// energy where the lap carries them — onto this overlay's frames, matching each frame to the nearest input
    /// point within 25 m. Inputs never override the overlay's colour. A lap without any real input stays unpublished.
    /// </summary>
    public void AttachDriverInputs(IReadOnlyList<LmuRivalTracePoint> points, LmuRivalLap lap)
    {
        // With no input points or no frames, nothing changes, including the flags and the mask.
        if (points.Count == 0 || Frames.Count == 0) return;
        // The transport's one reading, not a local reimplementation.
        var frames = LmuRivalTrace.Map(points, lap.IsValid);
        var carries = false;
        foreach (var frame in Frames)
        {
            // A frame whose nearest input is more than 25 m away keeps its previous values.
            var sent = NearestInput(frames.Frames, frame.DistanceMeters);
            if (sent is null) continue;
            frame.Throttle = sent.Throttle;
            frame.Brake = sent.Brake;
            frame.Clutch = sent.Clutch;
            frame.SteeringAngle = sent.SteeringAngle;
            frame.CurrentLapTimeMs = sent.CurrentLapTimeMs;
            if (frames.HasGear) frame.Gear = sent.Gear;
            // The energy reading is copied even where the rival sent no gear.
            if (frames.ChannelMask != 0) frame.VirtualEnergy = sent.VirtualEnergy;
            // Readings of 0.02 or below count as idle. A lap whose inputs never exceed that is
            // treated as carrying none.
            if (sent.Throttle > 0.02f || sent.Brake > 0.02f || MathF.Abs(sent.SteeringAngle) > 0.02f)
                carries = true;
        }
        // HasGear is overwritten on every attach. ChannelMask is only replaced by a non-zero mask,
        // so the 0 set by FromRival otherwise stays.
        HasGear = frames.HasGear;
        if (frames.ChannelMask != 0) ChannelMask = frames.ChannelMask;
        if (!carries) return; // brakingZones filter inputs on value > 0 — make unusable laps invisible instead of silently empty
        PublishDriverInputs = true;
        LmuClose = lap;
    }

    /// <summary>
    /// This is a linear scan per call, so attaching costs frames × points. The strict &lt; keeps
    /// the first of equally near points. An empty list leaves best at MaxValue and returns null.
    /// </summary>
    private static TelemetryFrameSlim? NearestInput(IReadOnlyList<TelemetryFrameSlim> points, float distance)
    {
        TelemetryFrameSlim? nearest = null;
        var best = float.MaxValue;
        for (var i = 0; i < points.Count; i++)
        {
            var d = MathF.Abs(points[i].DistanceMeters - distance);
            if (d < best) { best = d; nearest = points[i]; }
        }
        return best > 25f ? null : nearest;
    }

    public void SetColor(string colorHex)
    {
        ColorHex = colorHex;
        ColorBrush = CreateBrush(colorHex);
    }

    private static SolidColorBrush CreateBrush(string hex)
    {
        // ConvertFromString throws on a string it cannot parse. Freezing makes the brush immutable
        // and readable from any thread.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
