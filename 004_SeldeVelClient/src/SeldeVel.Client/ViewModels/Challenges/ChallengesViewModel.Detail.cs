/*
 * Drives the leaderboard entry card. Opening a row loads the entry detail through the reference
 * service and then starts a lap preview. The loaded card can then import the lap into analysis,
 * fetch and show a setup copy, save that copy, apply the saved copy, or open a report form. Every
 * async step copies _detailVersion first and drops its result if CloseDetail or a newer open has
 * bumped the counter meanwhile, so a slow answer never lands on another card. Each state change
 * ends in NotifyDetailState, because the flags below are computed and raise no change events of
 * their own.
 */
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services.Challenges;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Telemetry;

namespace SeldeVel.Client.ViewModels.Challenges;

/// <summary>Card detail: previews of lap and setup, saving and applying both, report.</summary>
public partial class ChallengesViewModel
{
    public string DetailTitle =>
        Detail is null ? string.Empty : Loc.T("challenges.detail.title", Detail.Result.Nickname);

    public bool IsDetailAnonymized => Detail?.Result.Anonymized == true;

    /// <summary>
    /// A lap is offered only when a detail is loaded, actions are not revoked, and
    /// ChallengeReferenceService.OffersTelemetry accepts the detail.
    /// </summary>
    public bool OffersLap =>
        Detail is { } detail && !ActionsRevoked
        && ChallengeReferenceService.OffersTelemetry(detail);

    public bool OffersSetup =>
        Detail is { } detail && !ActionsRevoked && ChallengeReferenceService.OffersSetup(detail);

    /// <summary>
    /// Also waits for IsPreviewLoading to turn false, because OpenAnalysisAsync reuses the lap that
    /// the preview load stores in _importedLap when one is there.
    /// </summary>
    public bool CanOpenAnalysis =>
        OffersLap && _openInAnalysis is not null && _references is not null
        && !IsDetailBusy && !IsPreviewLoading;

    public bool CanViewSetup =>
        OffersSetup && _references is not null && !IsDetailBusy;

    /// <summary>
    /// Saving is allowed once per shown copy. After a successful save, _savedSetup is set and this
    /// stays false until CloseDetail clears it.
    /// </summary>
    public bool CanSaveSetup =>
        SetupPreview is not null && _savedSetup is null && !ActionsRevoked && !IsDetailBusy;

    /// <summary>
    /// Depends only on a saved copy and not on ActionsRevoked, so a copy saved before a revoke can
    /// still be applied.
    /// </summary>
    public bool CanApplySetup => _savedSetup is not null && !IsDetailBusy;

    public bool ShowApplyHint => SetupPreview is not null && _savedSetup is null;

    /// <summary>
    /// True for a loaded, non-anonymized, non-revoked card that offers neither a lap nor a setup.
    /// </summary>
    public bool ShowNoFiles => Detail is not null && !IsDetailAnonymized && !OffersLap
        && !OffersSetup && !ActionsRevoked;

    /// <summary>
    /// Joins with a space the notice for each part whose Reason is "incomplete_capture". If only
    /// the setup is incomplete, only the setup text appears; if neither is, the result is an empty
    /// string.
    /// </summary>
    public string DataQualityNotice =>
        Detail is { } detail && !IsDetailAnonymized && !ActionsRevoked
            ? string.Join(
                " ",
                new[]
                {
                    detail.Telemetry.Reason == "incomplete_capture"
                        ? Loc.T("challenges.detail.telemetryIncomplete")
                        : null,
                    detail.Setup.Reason == "incomplete_capture"
                        ? Loc.T("challenges.detail.setupIncomplete")
                        : null,
                }.Where(text => text is not null))
            : string.Empty;

    public bool HasSetupPreview => SetupPreview is not null;

    public bool HasHistory => SetupHistoryLines.Count > 0;

    /// <summary>
    /// Report availability is decided by the reference service for this detail. It is hidden once
    /// actions are revoked.
    /// </summary>
    public bool OffersReport =>
        Detail is not null && !ActionsRevoked
        && _references is not null && _references.OffersReport(Detail);

    public bool CanOpenReport => OffersReport && ReportForm is null && !IsDetailBusy;

    public bool HasReportForm => ReportForm is not null;

    private void NotifyDetailState()
    {
        // Every computed property that reads Detail, IsDetailBusy, ActionsRevoked, SetupPreview,
        // _savedSetup or ReportForm must be in this list. A property left out would keep a stale
        // value in the view.
        foreach (var name in new[]
                 {
                     nameof(DetailTitle), nameof(IsDetailAnonymized), nameof(OffersLap),
                     nameof(OffersSetup), nameof(CanOpenAnalysis), nameof(CanViewSetup),
                     nameof(CanSaveSetup), nameof(CanApplySetup), nameof(ShowApplyHint), nameof(ShowNoFiles),
                     nameof(HasSetupPreview), nameof(HasHistory),
                     nameof(OffersReport), nameof(CanOpenReport), nameof(HasReportForm),
                     nameof(ShowNoSetupHint), nameof(CanOpenSavedSetup), nameof(DataQualityNotice),
                 })
        {
            OnPropertyChanged(name);
        }

        // NotifyExtras re-raises the comparison, mark-navigation and setup-field flags, which
        // depend on the same detail state.
        NotifyExtras();
        OpenSavedSetupCommand.NotifyCanExecuteChanged();
        OpenAnalysisCommand.NotifyCanExecuteChanged();
        ViewSetupCommand.NotifyCanExecuteChanged();
        SaveSetupCommand.NotifyCanExecuteChanged();
        ApplySetupCommand.NotifyCanExecuteChanged();
        OpenReportCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsDetailOpenChanged(bool value) => OnPropertyChanged(nameof(CanNavigateBack));

    partial void OnIsDetailBusyChanged(bool value) => NotifyDetailState();

    partial void OnDetailChanged(EntryDetailDto? value)
    {
        // Sector rows are rebuilt before the flags are raised, so the view reads them already
        // filled.
        RebuildDetailSummary();
        NotifyDetailState();
    }

    partial void OnActionsRevokedChanged(bool value) => NotifyDetailState();

    partial void OnSetupPreviewChanged(ChallengeSetupCopy? value)
    {
        if (value is null)
        {
            // A cleared preview also empties the grouped fields. A non-null copy leaves them
            // alone, because ShowSetup refills them through FillSetupFields right after assigning
            // the copy.
            SetupFieldGroups.Clear();
        }

        NotifyDetailState();
    }

    partial void OnReportFormChanged(ChallengeReportViewModel? value) => NotifyDetailState();

    public bool CanNavigateBack => IsDetailOpen || HasSelection;

    /// <summary>Backs one level at a time: an open card first, then the selection.</summary>
    public bool TryNavigateBack()
    {
        // Returns true when a level was closed. An open card is closed first, and the selection
        // only on a later call.
        if (IsDetailOpen)
        {
            CloseDetail();
            return true;
        }

        if (!HasSelection)
        {
            return false;
        }

        // ClearSelectionAsync does all its work synchronously and returns a completed task, so
        // discarding it loses nothing.
        _ = ClearSelectionAsync();
        return true;
    }

    public void CloseDetail()
    {
        // Bumped first so that every in-flight load, import or comparison for the old card sees a
        // mismatch and discards its result.
        _detailVersion++;
        ResetPreview();
        IsDetailOpen = false;
        IsDetailBusy = false;
        Detail = null;
        DetailStatusText = string.Empty;
        ActionsRevoked = false;
        SetupPreview = null;
        SetupCopyNotice = string.Empty;
        SetupHistoryLines.Clear();
        // _savedSetup is a plain field with no change event. The NotifyDetailState call below
        // refreshes CanApplySetup and CanOpenSavedSetup for it.
        _savedSetup = null;
        ReportForm = null;
        NotifyDetailState();
    }

    [RelayCommand]
    private async Task OpenDetailAsync(LeaderboardRowItem? row)
    {
        // Needs a row, a selected challenge that is not cancelled, and a reference service;
        // otherwise the call is ignored.
        if (row is null || SelectedChallenge is not { IsCancelled: false } challenge || _references is null)
        {
            return;
        }

        // CloseDetail resets the card and bumps the version. The version is captured after that
        // call, so this open becomes the current one.
        CloseDetail();
        var version = _detailVersion;
        IsDetailOpen = true;
        IsDetailBusy = true;
        DetailStatusText = Loc.T("challenges.detail.loading");
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI context, because bound
            // properties are set right after.
            var outcome = await _references.LoadAsync(challenge.Id, row.Row.EntryVersionId).ConfigureAwait(true);
            if (version != _detailVersion)
            {
                return;
            }

            if (!outcome.Ok || outcome.Value is null)
            {
                DetailStatusText = DetailFailure(outcome.Code);
                _notifyError(DetailStatusText);
                // Only NOT_AVAILABLE revokes the actions. Other codes leave them and just show the
                // failure text.
                ActionsRevoked = outcome.Code == "NOT_AVAILABLE";
                return;
            }

            Detail = outcome.Value;
            DetailStatusText = IsDetailAnonymized ? Loc.T("challenges.detail.anonymized") : string.Empty;
        }
        finally
        {
            // Busy is cleared only while this open is still current; a newer open owns the flag
            // otherwise.
            if (version == _detailVersion)
            {
                IsDetailBusy = false;
            }
        }

        // Active artifact detail first; measurement availability and lap preview
        // preparation may still follow instead of delaying it.
        if (version == _detailVersion && Detail is { } loaded)
        {
            // The preview starts only after IsDetailBusy is cleared, so card actions are usable
            // while the lap is still downloading.
            await LoadPreviewAsync(version, loaded).ConfigureAwait(true);
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenReport))]
    private void OpenReport()
    {
        if (Detail is null || _references is null)
        {
            return;
        }

        // The form gets two callbacks: one sets ActionsRevoked, the other closes the form by
        // setting ReportForm to null. It also gets the shared notifiers.
        ReportForm = new ChallengeReportViewModel(
            _references,
            Detail,
            () => ActionsRevoked = true,
            () => ReportForm = null,
            _notifySuccess,
            _notifyError);
    }

    [RelayCommand(CanExecute = nameof(CanOpenAnalysis))]
    private async Task OpenAnalysisAsync()
    {
        if (Detail is null || _references is null || _openInAnalysis is null)
        {
            return;
        }

        var version = _detailVersion;
        IsDetailBusy = true;
        DetailStatusText = Loc.T("challenges.detail.loading");
        try
        {
            // Reuses the lap already imported by the preview and imports it only when no preview
            // lap exists.
            var reference = _importedLap is not null
                ? new ChallengeReferenceResult<ImportedChallengeLap>(true, _importedLap, null)
                : await _references.ImportLapAsync(Detail).ConfigureAwait(true);
            if (version != _detailVersion)
            {
                return;
            }

            if (!reference.Ok || reference.Value is null)
            {
                // Fail shows the mapped message and, for NOT_AVAILABLE, revokes the actions.
                Fail(reference.Code);
                return;
            }

            DetailStatusText = string.Empty;
            // The status is cleared before the host callback is awaited, so the card does not keep
            // showing the loading text while analysis opens.
            await _openInAnalysis(reference.Value).ConfigureAwait(true);
        }
        finally
        {
            if (version == _detailVersion)
            {
                IsDetailBusy = false;
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanViewSetup))]
    private async Task ViewSetupAsync()
    {
        if (Detail is null || _references is null)
        {
            return;
        }

        var version = _detailVersion;
        IsDetailBusy = true;
        DetailStatusText = Loc.T("challenges.detail.loading");
        try
        {
            var outcome = await _references.OpenSetupAsync(Detail).ConfigureAwait(true);
            if (version != _detailVersion)
            {
                return;
            }

            if (!outcome.Ok || outcome.Value is null)
            {
                Fail(outcome.Code);
                return;
            }

            // ShowSetup fills the history lines, the notice and the grouped fields before the
            // status is cleared.
            ShowSetup(outcome.Value);
            DetailStatusText = string.Empty;
        }
        finally
        {
            if (version == _detailVersion)
            {
                IsDetailBusy = false;
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanSaveSetup))]
    private void SaveSetup()
    {
        if (SetupPreview is null || _references is null)
        {
            return;
        }

        // Saving is synchronous, so this command has no version check and no busy flag.
        var outcome = _references.SaveSetup(SetupPreview);
        if (!outcome.Ok || outcome.Value is null)
        {
            DetailStatusText = Loc.T("challenges.detail.saveFailed");
            _notifyError(DetailStatusText);
            return;
        }

        // This field has no change event, so NotifyDetailState below is what turns Save off and
        // Apply on.
        _savedSetup = outcome.Value;
        DetailStatusText = Loc.T("challenges.detail.setupSaved", outcome.Value.Name);
        _notifySuccess(DetailStatusText);
        NotifyDetailState();
    }

    [RelayCommand(CanExecute = nameof(CanApplySetup))]
    private void ApplySetup()
    {
        if (_savedSetup is null || _references is null)
        {
            return;
        }

        var outcome = _references.ApplySetup(_savedSetup);
        // Only the listed codes get their own text; any other failure gets the generic apply
        // failure. NEEDS_OVERWRITE_CONFIRM only shows its text here.
        DetailStatusText = outcome switch
        {
            { Ok: true } => Loc.T("challenges.detail.setupApplied"),
            { Code: "CAR_ON_TRACK" } => Loc.T("challenges.detail.carOnTrack"),
            { Code: "CONNECTOR_UNAVAILABLE" } => Loc.T("challenges.detail.connectorUnavailable"),
            { Code: "NEEDS_OVERWRITE_CONFIRM" } => Loc.T("challenges.detail.overwrite"),
            _ => Loc.T("challenges.detail.applyFailed"),
        };
        // Every failure keeps the saved setup and all measured files usable.
        if (outcome.Ok)
        {
            _notifySuccess(DetailStatusText);
        }
        else
        {
            _notifyError(DetailStatusText);
        }
    }

    private void ShowSetup(ChallengeSetupCopy copy)
    {
        SetupHistoryLines.Clear();
        // Changes are listed in Sequence order. A change without a Previous value uses the
        // firstValue text in place of the old value.
        foreach (var change in copy.History.Changes.OrderBy(item => item.Sequence))
        {
            SetupHistoryLines.Add(Loc.T(
                "challenges.detail.historyItem",
                change.Sequence,
                change.PropertyId,
                change.Previous is { } previous ? Show(previous) : Loc.T("challenges.detail.firstValue"),
                Show(change.Current)));
        }

        // Any omitted changes add one trailing line, not one line per omitted change.
        if (copy.History.OmittedChanges > 0)
        {
            SetupHistoryLines.Add(Loc.T("challenges.detail.omitted"));
        }

        // States an empty list explains itself; both texts are
        // running copy only, not payload data.
        SetupCopyNotice = (copy.History.Changes.Count > 0
            ? Loc.T("challenges.setup.hadChanges", copy.History.Changes.Count)
            : copy.History.HadChanges
                ? Loc.T("challenges.setup.hadUnlistedChanges")
                : Loc.T("challenges.setup.noChanges"))
            + " " + Loc.T("challenges.setup.staticCopy");
        // The notice above reads, for example, hadChanges with a count of 3 when three changes are
        // listed. With none listed it reads hadUnlistedChanges if HadChanges is set, and noChanges
        // otherwise. The staticCopy sentence is always appended.
        SetupPreview = copy;
        FillSetupFields(copy);
        NotifyDetailState();
    }

    /// <summary>
    /// JSON strings are shown without quotes, so "soft" shows as soft. Every other kind shows its
    /// raw JSON text, so the number 12.5 shows as 12.5 and an object shows in braces.
    /// </summary>
    private static string Show(System.Text.Json.JsonElement value) =>
        value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : value.GetRawText();

    private void Fail(string code)
    {
        DetailStatusText = DetailFailure(code);
        _notifyError(DetailStatusText);
        if (code == "NOT_AVAILABLE")
        {
            ActionsRevoked = true;
        }

        // The integrity codes and NOT_AVAILABLE also drop the shown copy, which through
        // OnSetupPreviewChanged empties the grouped fields. Any other code leaves the copy on
        // screen.
        if (code is "NOT_AVAILABLE" or "DIGEST_MISMATCH" or "SIZE_MISMATCH" or "INVALID_ARTIFACT"
            or "NOT_A_COMPETITIVE_COPY" or "TOO_LARGE")
        {
            SetupPreview = null;
        }
    }

    /// <summary>
    /// Any code not listed, NOT_AVAILABLE included, falls through to the revoked text.
    /// </summary>
    private static string DetailFailure(string code) => code switch
    {
        "NETWORK_ERROR" => Loc.T("challenges.detail.connection"),
        "UNAUTHENTICATED" => Loc.T("challenges.signInRequired"),
        "SIZE_MISMATCH" or "DIGEST_MISMATCH" or "INVALID_ARTIFACT" or "NOT_A_COMPETITIVE_COPY"
            or "TOO_LARGE" => Loc.T("challenges.detail.invalidFile"),
        _ => Loc.T("challenges.detail.revoked"),
    };
}
