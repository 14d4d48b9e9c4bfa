/*
 * Holds small bindable items for the telemetry analysis view: telemetry channels the user can
 * tick, laps that can be overlaid, and past sessions offered as a personal reference. Channel and
 * lap items raise change notifications for their IsSelected flag. The session item is an immutable
 * record whose label is built from the session data.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using SeldeVel.Client.Localization;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry.Analysis;

namespace SeldeVel.Client.ViewModels;

public partial class ChannelPickItem : ObservableObject
{
    public ChannelId Id { get; }
    public string DisplayName { get; }
    public string Group { get; }

    [ObservableProperty]
    private bool _isSelected;

    public ChannelPickItem(TelemetryChannelDef def)
    {
        Id = def.Id;
        DisplayName = def.DisplayName;
        Group = def.Group;
        // Speed, throttle, brake and rpm start ticked, so a default set of traces is shown; every
        // other channel starts unticked.
        IsSelected = def.Id is ChannelId.SpeedKmh or ChannelId.Throttle or ChannelId.Brake
            or ChannelId.Rpm;
    }
}

public partial class LapOverlayItem : ObservableObject
{
    public SeldeVel.Shared.DTOs.LapDto Lap { get; }

    public string Label
    {
        get
        {
            // A lap time of zero or below shows the localized not-available text. For example,
            // 83456 ms formats as "1:23.456".
            var time = Lap.LapTimeMs > 0
                ? TimeSpan.FromMilliseconds(Lap.LapTimeMs).ToString(@"m\:ss\.fff")
                : Loc.T("analysis.na");
            var invalid = Lap.IsValid ? "" : Loc.T("analysis.invalidLap");
            return $"L{Lap.LapNumber}  {time}{invalid}";
        }
    }

    [ObservableProperty]
    private bool _isSelected;

    public LapOverlayItem(SeldeVel.Shared.DTOs.LapDto lap)
    {
        Lap = lap;
    }

    /// <summary>
    /// Label is computed on every read and also depends on localized text, so bindings only refresh
    /// it when this is called.
    /// </summary>
    public void NotifyLabelChanged() => OnPropertyChanged(nameof(Label));
}

public sealed record OwnReferenceSessionItem(SessionSummaryDto Session)
{
    public string Label => $"{Session.StartedAt.ToLocalTime():g} · {Session.SessionType}";
}
