/*
 * Builds the session filter dialog's choices in two steps. The series list comes from the global
 * options. Car and track lists are reloaded for each series through the optional loader. A version
 * counter and a per-load CancellationTokenSource make sure only the latest load updates the lists,
 * the error and the loading flag.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Localization;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Setups;
using SeldeVel.Shared.Telemetry.Analysis;

namespace SeldeVel.Client.ViewModels;

public sealed record AnalysisSessionFilterChoice(string Value, string Label);

/// <summary>
/// A session filter is two continuations: Series narrows the option source,
/// then Car/Track are selected from that source's actual measured sessions.
/// Applying the full three-level categories therefore cannot mint pairings.
/// </summary>
public partial class AnalysisSessionFiltersViewModel : ObservableObject
{
    private readonly SessionFiltersDto _global;
    /// <summary>
    /// Returning null signals that a series scope is unavailable, and it is shown as an error.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<SessionFiltersDto?>>? _loadScope;
    private int _optionsVersion;
    private CancellationTokenSource? _optionsCancellation;

    public AnalysisSessionFiltersViewModel(
        AnalysisSessionFilter current, SessionFiltersDto options,
        Func<string, CancellationToken, Task<SessionFiltersDto?>>? loadScope = null)
    {
        _global = options;
        _loadScope = loadScope;
        _search = current.Search;
        _simulatorId = current.SimulatorId;
        _carModel = current.CarModel;
        _trackName = current.TrackName;

        Simulators = Choices(options.Simulators, current.SimulatorId,
            SimulatorIdMap.ToDisplayName);
        // A preselected simulator leaves these holding only the All entry until
        // RefreshOptionsAsync runs. Assigning the backing fields does not fire
        // OnSimulatorIdChanged.
        _cars = Choices(current.SimulatorId.Length == 0 ? options.CarModels : [],
            "", v => v);
        _tracks = Choices(current.SimulatorId.Length == 0 ? options.TrackNames : [],
            "", v => v);
    }

    [ObservableProperty]
    private string _search;
    [ObservableProperty]
    private string _simulatorId;
    [ObservableProperty]
    private string _carModel;
    [ObservableProperty]
    private string _trackName;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApply))]
    private bool _isOptionsLoading;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApply))]
    private string _optionsError = "";
    [ObservableProperty]
    private IReadOnlyList<AnalysisSessionFilterChoice> _cars = [];
    [ObservableProperty]
    private IReadOnlyList<AnalysisSessionFilterChoice> _tracks = [];

    public IReadOnlyList<AnalysisSessionFilterChoice> Simulators { get; }
    public bool CanApply => !IsOptionsLoading && OptionsError.Length == 0;

    /// <summary>
    /// Every SimulatorId change starts a reload, and the returned task is discarded.
    /// </summary>
    partial void OnSimulatorIdChanged(string value) => RefreshOptionsAsync();

    /// <summary>
    /// Serialized continuation. Old scope materialisation and old completion
    /// are cancelled first; the version check remains the final edge against
    /// the pathological race where a Regular load ignores cancellation.
    /// </summary>
    [RelayCommand]
    public async Task RefreshOptionsAsync()
    {
        // Cancelling the previous load's token and taking a new version number means an older load
        // can no longer write lists or errors.
        _optionsCancellation?.Cancel();
        var lifetime = new CancellationTokenSource();
        _optionsCancellation = lifetime;
        var version = ++_optionsVersion;
        var series = SimulatorId ?? "";
        // The chosen car and track are captured before clearing, so they can be kept if the new
        // scope still lists them.
        var car = CarModel;
        var track = TrackName;
        IsOptionsLoading = true;
        OptionsError = "";
        CarModel = TrackName = "";
        Cars = Choices([], "", v => v);
        Tracks = Choices([], "", v => v);
        try
        {
            // An empty series uses the global options without awaiting. A series with no loader
            // set gives null, which becomes the unavailable error.
            var scoped = series.Length == 0
                ? _global
                : _loadScope is null ? null : await _loadScope(series, lifetime.Token);
            if (version != _optionsVersion || lifetime.IsCancellationRequested)
                return;
            if (scoped is null)
            {
                OptionsError = Loc.T("analysis.browse.unavailable");
                return;
            }
            Cars = Choices(scoped.CarModels, "", v => v);
            Tracks = Choices(scoped.TrackNames, "", v => v);
            // The match ignores case but keeps the user's own spelling, so "gt3" stays selected
            // when the scope lists "GT3".
            CarModel = scoped.CarModels.Contains(car, StringComparer.OrdinalIgnoreCase)
                ? car : "";
            TrackName = scoped.TrackNames.Contains(track, StringComparer.OrdinalIgnoreCase)
                ? track : "";
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch
        {
            // A failure in a superseded load is dropped, so it cannot mark the newer load as
            // failed.
            if (version == _optionsVersion)
                OptionsError = Loc.T("analysis.browse.unavailable");
        }
        finally
        {
            // Only the latest load may clear the loading flag and the shared token field. An older
            // load still disposes its own source.
            if (version == _optionsVersion)
            {
                IsOptionsLoading = false;
                _optionsCancellation = null;
            }
            lifetime.Dispose();
        }
    }

    public void CancelPendingOptions()
    {
        // Bumping the version makes any in-flight load ignore its result and error when it
        // completes.
        _optionsVersion++;
        _optionsCancellation?.Cancel();
        _optionsCancellation = null;
    }

    /// <summary>
    /// "All" with value "" always comes first, and the current value is merged in. For example,
    /// ["b","A","a"] with current "" gives All, A, b, because blanks are dropped, duplicates are
    /// removed ignoring case with the first one kept, and the rest are sorted by label.
    /// </summary>
    private static IReadOnlyList<AnalysisSessionFilterChoice> Choices(
        IEnumerable<string> values, string current, Func<string, string> label)
        => new[] { new AnalysisSessionFilterChoice("", Loc.T("diary.all")) }
            .Concat(values.Append(current)
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(label, StringComparer.CurrentCultureIgnoreCase)
                .Select(v => new AnalysisSessionFilterChoice(v, label(v))))
            .ToArray();

    /// <summary>
    /// Only Search is trimmed, and null selections become "".
    /// </summary>
    public AnalysisSessionFilter ToFilter() => new(
        Search: Search.Trim(),
        SimulatorId: SimulatorId ?? "", CarModel: CarModel ?? "",
        TrackName: TrackName ?? "");

    [RelayCommand]
    private void Clear()
    {
        // Car and track are cleared before the simulator, so the reload triggered by SimulatorId
        // captures empty selections.
        Search = CarModel = TrackName = "";
        SimulatorId = "";
    }
}
