/*
 * Drives the screen for a single challenge moderation case. LoadAsync is called first: it picks
 * the explanation, notice or decision endpoint from the action kind and hands the returned view to
 * the matching Apply overload, which fills the localized display strings and the reply and appeal
 * flags. SubmitAsync then uses IsExplanation, set by those Apply methods, to choose between
 * sending a reply and filing an appeal, and it refreshes the view from the server's answer. IsBusy
 * is raised around each server call, which blocks CanSubmit. Failures go through Fail or
 * SubmissionFailed, which set StatusText and invoke the error callback.
 */
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services;
using SeldeVel.Client.Services.Challenges;

namespace SeldeVel.Client.ViewModels.Challenges;

public partial class ChallengeCaseViewModel : ObservableObject
{
    private readonly IChallengeModerationApi _api;
    private readonly string _actionKind;
    private readonly Guid _entityId;
    private readonly Action<string> _notifySuccess;
    private readonly Action<string> _notifyError;
    /// <summary>
    /// Key sent with an appeal, kept together with the text it was made for in _appealKeyText.
    /// Retrying with the same text sends the same key; editing the text produces a new one.
    /// </summary>
    private string? _appealKey;
    private string? _appealKeyText;
    /// <summary>
    /// Changing IsBusy re-raises CanSubmit, so a bound submit button disables while a request is
    /// running.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanSubmit))] private bool _isBusy;
    [ObservableProperty] private bool _isLoaded;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SubmitText))] private bool _isExplanation;
    [ObservableProperty] private bool _isDecision;
    /// <summary>
    /// CanReply and CanAppeal both feed CanSubmit and CanRespond, so each declares the change
    /// notifications for both.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanSubmit))] [NotifyPropertyChangedFor(nameof(CanRespond))] private bool _canReply;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanSubmit))] [NotifyPropertyChangedFor(nameof(CanRespond))] private bool _canAppeal;
    [ObservableProperty] private string _title = Loc.T("challengeCase.title");
    [ObservableProperty] private string _subtitle = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasMessage))] private string _message = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasReason))] private string _reason = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasEffects))] private string _effects = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasDeadline))] private string _deadline = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasState))] private string _state = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanSubmit))] private string _responseText = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasStatus))] private string _statusText = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasContext))] private string _contextTitle = string.Empty;
    [ObservableProperty] private string _contextLap = string.Empty;

    public ChallengeCaseViewModel(IChallengeModerationApi api, string actionKind, Guid entityId,
        Action<string>? notifySuccess = null, Action<string>? notifyError = null)
    {
        _api = api;
        _actionKind = actionKind;
        _entityId = entityId;
        // Missing callbacks become no-op lambdas, so the rest of the class invokes them without
        // null checks.
        _notifySuccess = notifySuccess ?? (static _ => { });
        _notifyError = notifyError ?? (static _ => { });
    }

    public bool HasContext => ContextTitle.Length > 0;
    public bool HasMessage => Message.Length > 0;
    public bool HasReason => Reason.Length > 0;
    public bool HasEffects => Effects.Length > 0;
    public bool HasDeadline => Deadline.Length > 0;
    public bool HasState => State.Length > 0;
    public bool HasStatus => StatusText.Length > 0;
    public bool CanRespond => CanReply || CanAppeal;
    /// <summary>
    /// Whitespace-only input does not count as text. For example, ResponseText "   " trims to
    /// length 0, so CanSubmit is false even when replying is allowed.
    /// </summary>
    public bool CanSubmit => !IsBusy && ResponseText.Trim().Length > 0 && (CanReply || CanAppeal);
    public string SubmitText => IsExplanation ? Loc.T("challengeCase.sendResponse") : Loc.T("challengeCase.submitAppeal");

    /// <summary>
    /// Returns true only after a view has been applied and IsLoaded set. ConfigureAwait(true)
    /// resumes on the captured context, so the property setters after each await run where the call
    /// started.
    /// </summary>
    public async Task<bool> LoadAsync(CancellationToken cancellationToken = default)
    {
        // An empty id or an unknown action kind reports "unavailable" without calling the API.
        if (_entityId == Guid.Empty || _actionKind is not ("open_explanation" or "open_decision" or "open_notice"))
        {
            StatusText = Loc.T("challengeCase.unavailable");
            _notifyError(StatusText);
            return false;
        }
        IsBusy = true;
        // Clears any earlier message so a retry does not keep showing an old error.
        StatusText = string.Empty;
        try
        {
            if (_actionKind == "open_explanation")
            {
                var result = await _api.ExplanationAsync(_entityId, cancellationToken).ConfigureAwait(true);
                if (!result.Success || result.Data is null) return Fail(result.Code);
                Apply(result.Data); IsLoaded = true; return true;
            }
            if (_actionKind == "open_notice")
            {
                var result = await _api.NoticeAsync(_entityId, cancellationToken).ConfigureAwait(true);
                if (!result.Success || result.Data is null) return Fail(result.Code);
                Apply(result.Data); IsLoaded = true; return true;
            }
            // Because of the guard above, only "open_decision" reaches this point.
            var decision = await _api.DecisionAsync(_entityId, cancellationToken).ConfigureAwait(true);
            if (!decision.Success || decision.Data is null) return Fail(decision.Code);
            Apply(decision.Data); IsLoaded = true; return true;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Turns off both ways to respond. "UNAUTHENTICATED" maps to the sign-in text and every other
    /// code maps to "unavailable".
    /// </summary>
    private bool Fail(string code)
    {
        CanReply = CanAppeal = false;
        StatusText = code == "UNAUTHENTICATED" ? Loc.T("challengeCase.signIn") : Loc.T("challengeCase.unavailable");
        _notifyError(StatusText);
        return false;
    }

    /// <summary>
    /// Only these three codes close the case for responding. Any other code keeps CanReply and
    /// CanAppeal as they are, so the user can try again.
    /// </summary>
    private void SubmissionFailed(string code)
    {
        if (code is "UNAUTHENTICATED" or "NOT_FOUND" or "NOT_AVAILABLE")
        {
            CanReply = CanAppeal = false;
            StatusText = code == "UNAUTHENTICATED" ? Loc.T("challengeCase.signIn") : Loc.T("challengeCase.unavailable");
            _notifyError(StatusText);
            return;
        }
        StatusText = Loc.T("challengeCase.submitFailed");
        _notifyError(StatusText);
    }

    /// <summary>
    /// Converts to local time and formats with "g", the current culture's short date plus short
    /// time.
    /// </summary>
    private static string Date(DateTimeOffset value) => value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    /// <summary>
    /// A null context clears both the title and the lap line, which also turns HasContext off.
    /// </summary>
    private void ApplyContext(ChallengeCaseContextDto? context)
    {
        ContextTitle = context?.ChallengeTitle ?? string.Empty;
        ContextLap = context is null ? string.Empty
            : Loc.T("challengeCase.context.lap", ChallengesViewModel.FormatLap(context.LapTimeMs),
                Date(context.AchievedAtUtc));
    }

    /// <summary>
    /// Only the "pending" state allows a reply. "answered" and "expired" get their own labels, and
    /// any other state shows the pending label with replying still disabled.
    /// </summary>
    private void Apply(ChallengeExplanationView view)
    {
        ApplyContext(view.Context);
        IsExplanation = true; IsDecision = false;
        Title = Loc.T("challengeCase.explanationTitle");
        Subtitle = Loc.T("challengeCase.explanationSubtitle");
        Message = view.Message;
        Reason = string.Empty; Effects = string.Empty;
        Deadline = Loc.T("challengeCase.deadline", Date(view.DueAtUtc));
        State = view.State == "answered" ? Loc.T("challengeCase.answered")
            : view.State == "expired" ? Loc.T("challengeCase.expired") : Loc.T("challengeCase.pending");
        CanReply = view.State == "pending"; CanAppeal = false;
        // A stored answer replaces the input so a reopened case shows what was sent. A null or
        // empty answer leaves the current text alone.
        if (view.Answer is { Length: > 0 }) ResponseText = view.Answer;
    }

    private void Apply(ChallengeDecisionView view)
    {
        ApplyContext(view.Context);
        IsExplanation = false; IsDecision = true;
        Title = Loc.T("challengeCase.decisionTitle"); Subtitle = Loc.T("challengeCase.decisionSubtitle");
        Message = string.Empty; Reason = view.Reason;
        Effects = DecisionEffects(view);
        // The deadline line is shown only when the decision carries a due date.
        Deadline = view.DueAtUtc is { } due ? Loc.T("challengeCase.deadline", Date(due)) : string.Empty;
        State = view.Appeal.State switch
        {
            "submitted" => Loc.T("challengeCase.appealSubmitted"),
            "resolved" => Loc.T("challengeCase.appealResolved", view.Appeal.Resolution ?? string.Empty),
            _ => Loc.T("challengeCase.decisionActive")
        };
        // The correction note is appended after whichever appeal-state label was chosen above.
        if (view.OfficialCorrectionRequired) State = $"{State} {Loc.T("challengeCase.correctionPending")}";
        CanReply = false; CanAppeal = view.CanAppeal;
    }

    /// <summary>
    /// Notices are read-only, so both response flags are cleared. The two appeal kinds return
    /// early. The suspension kinds, and any unrecognized kind, fall through to the shared
    /// suspension wording after the switch.
    /// </summary>
    private void Apply(ChallengeNoticeView view)
    {
        ApplyContext(null);
        IsExplanation = false; IsDecision = true;
        CanReply = CanAppeal = false;
        Message = string.Empty;
        Deadline = string.Empty;
        switch (view.Kind)
        {
            case "moderation.appeal-received":
            {
                // A "resolved" state switches both the subtitle and the effect line to wording for
                // an appeal that has already been answered.
                var alreadyResolved = view.State == "resolved";
                Title = Loc.T("challengeCase.notice.appealReceivedTitle");
                Subtitle = Loc.T(alreadyResolved
                    ? "challengeCase.notice.appealReceivedAnsweredSubtitle"
                    : "challengeCase.notice.appealReceivedSubtitle");
                Reason = string.Empty;
                Effects = Loc.T(alreadyResolved
                    ? "challengeCase.notice.appealAlreadyResolved"
                    : "challengeCase.appealSubmitted");
                State = view.SubmittedAtUtc is { } submittedAt
                    ? Loc.T("challengeCase.notice.submittedAt", Date(submittedAt))
                    : string.Empty;
                return;
            }
            case "moderation.appeal-resolved":
                Title = Loc.T("challengeCase.notice.appealResolvedTitle");
                Subtitle = Loc.T("challengeCase.notice.appealResolvedSubtitle");
                Reason = view.Reason ?? string.Empty;
                Effects = view.Resolution switch
                {
                    "uphold" => Loc.T("challengeCase.notice.resolution.uphold"),
                    "overturn" => Loc.T("challengeCase.notice.resolution.overturn"),
                    "adjust" => Loc.T("challengeCase.notice.resolution.adjust"),
                    "lift" => Loc.T("challengeCase.notice.resolution.lift"),
                    _ => string.Empty
                };
                // Builds "resolved at" plus an optional correction note.
                State = (view.ResolvedAtUtc is { } resolvedAt
                    ? Loc.T("challengeCase.notice.resolvedAt", Date(resolvedAt))
                    : string.Empty) + (view.OfficialCorrectionPending ? $" {Loc.T("challengeCase.correctionPending")}" : string.Empty);
                // Without a resolution time, a pending correction produces " note", and Trim
                // removes that leading space.
                State = State.Trim();
                return;
            case "moderation.suspension-lifted":
                Title = Loc.T("challengeCase.notice.suspensionLiftedTitle");
                break;
            case "moderation.suspension-changed":
                Title = Loc.T("challengeCase.notice.suspensionChangedTitle");
                break;
            // Unrecognized kinds are labelled as an applied suspension.
            default:
                Title = Loc.T("challengeCase.notice.suspensionAppliedTitle");
                break;
        }
        Subtitle = Loc.T("challengeCase.decisionSubtitle");
        Reason = view.Reason ?? string.Empty;
        // Lifted uses the lifted text. A non-permanent notice with an end time gets the "until"
        // wording. Everything else gets the permanent wording, including a non-permanent notice
        // that has no EndsAtUtc.
        Effects = view.Kind == "moderation.suspension-lifted"
            ? Loc.T("challengeCase.effectSuspensionLifted")
            : !view.Permanent && view.EndsAtUtc is { } endsAt
                ? Loc.T(view.Kind == "moderation.suspension-changed"
                    ? "challengeCase.effectSuspensionAdjustedUntil"
                    : "challengeCase.effectSuspendedUntil", Date(endsAt))
                : Loc.T(view.Kind == "moderation.suspension-changed"
                    ? "challengeCase.effectSuspensionAdjustedPermanent"
                    : "challengeCase.effectSuspendedPermanent");
        State = view.EffectiveAtUtc is { } effectiveAt
            ? Loc.T("challengeCase.notice.effectiveAt", Date(effectiveAt))
            : string.Empty;
    }

    /// <summary>
    /// For competitive suspensions the end date is read from the Effects JSON. It must be an object
    /// holding a string "endsAtUtc" that parses under the invariant culture. A value without an
    /// offset is taken as UTC. A missing or unparseable date falls back to the permanent wording.
    /// </summary>
    private static string DecisionEffects(ChallengeDecisionView view)
    {
        if (view.Kind == "competitive_suspension")
        {
            if (view.Action == "lift") return Loc.T("challengeCase.effectSuspensionLifted");
            if (view.Effects.ValueKind == JsonValueKind.Object
                && view.Effects.TryGetProperty("endsAtUtc", out var endsAt) && endsAt.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(endsAt.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var parsed))
                return Loc.T(view.Action == "adjust"
                    ? "challengeCase.effectSuspensionAdjustedUntil"
                    : "challengeCase.effectSuspendedUntil", Date(parsed));
            return Loc.T(view.Action == "adjust"
                ? "challengeCase.effectSuspensionAdjustedPermanent"
                : "challengeCase.effectSuspendedPermanent");
        }
        // Other decision kinds map their action to a fixed text, and an unknown action shows no
        // effects line.
        return view.Action switch
        {
            "exclude" => Loc.T("challengeCase.effectExcluded"),
            "restore" => Loc.T("challengeCase.effectRestored"),
            "maintain" => Loc.T("challengeCase.effectMaintained"),
            _ => string.Empty
        };
    }

    /// <summary>
    /// The generated command is bound to the submit button. Trimmed text over 4000 characters is
    /// silently not sent.
    /// </summary>
    [RelayCommand]
    private async Task SubmitAsync()
    {
        var text = ResponseText.Trim();
        if (!CanSubmit || text.Length > 4000) return;
        IsBusy = true; StatusText = string.Empty;
        try
        {
            // IsExplanation comes from the last Apply, so loading an explanation routes
            // submissions to a reply and anything else routes them to an appeal.
            if (IsExplanation)
            {
                var result = await _api.ReplyExplanationAsync(_entityId, text).ConfigureAwait(true);
                if (!result.Success || result.Data is null) { SubmissionFailed(result.Code); return; }
                // The reply result replaces the whole view, which normally turns the state to
                // answered and disables further replies.
                Apply(result.Data); StatusText = Loc.T("challengeCase.responseSent"); _notifySuccess(StatusText);
            }
            else
            {
                // A fresh key is made on the first attempt or whenever the text differs from the
                // text the current key was made for.
                if (_appealKey is null || !string.Equals(_appealKeyText, text, StringComparison.Ordinal))
                {
                    _appealKey = $"appeal:{Guid.NewGuid():D}";
                    _appealKeyText = text;
                }
                var appeal = await _api.AppealAsync(_entityId, text, _appealKey).ConfigureAwait(true);
                if (!appeal.Success) { SubmissionFailed(appeal.Code); return; }
                // Reloads the decision so the appeal state and CanAppeal reflect the server.
                var decision = await _api.DecisionAsync(_entityId).ConfigureAwait(true);
                // If the reload fails, the appeal itself was still accepted, so the view closes
                // appealing locally and still reports success.
                if (decision.Success && decision.Data is not null) Apply(decision.Data);
                else { CanAppeal = false; State = Loc.T("challengeCase.appealSubmitted"); }
                StatusText = Loc.T("challengeCase.appealSent"); _notifySuccess(StatusText);
            }
        }
        finally { IsBusy = false; }
    }
}
