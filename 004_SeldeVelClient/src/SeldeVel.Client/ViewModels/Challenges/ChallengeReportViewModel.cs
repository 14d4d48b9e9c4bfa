/*
 * Runs a form for reporting a challenge entry: the user picks a category and writes an
 * explanation, and the submit command sends them through ChallengeReferenceService.ReportAsync
 * with the entry detail and a request key. Each change to the category or explanation creates a
 * new key and re-announces the derived flags and the command's availability. Changes to the
 * sending, sent and unavailable flags re-announce them without a new key. A result either marks
 * the report sent or maps its error code to localized status text, which goes to the optional
 * success or error callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldeVel.Client.Localization;
using SeldeVel.Client.Services.Challenges;

namespace SeldeVel.Client.ViewModels.Challenges;

public sealed record ReportCategoryOption(string Id, string Label);

public partial class ChallengeReportViewModel : ObservableObject
{
    private readonly ChallengeReferenceService _references;
    private readonly EntryDetailDto _detail;
    private readonly Action _revoked;
    private readonly Action _closed;
    private readonly Action<string> _notifySuccess;
    private readonly Action<string> _notifyError;
    /// <summary>
    /// Sent with each report; it stays the same across repeated submits of unchanged input and is
    /// replaced by Edited whenever the category or explanation changes.
    /// </summary>
    private string _key = Guid.NewGuid().ToString("D");

    [ObservableProperty] private string? _selectedCategory;
    [ObservableProperty] private string _explanation = string.Empty;
    [ObservableProperty] private bool _isSending;
    [ObservableProperty] private bool _isSent;
    [ObservableProperty] private bool _isUnavailable;
    [ObservableProperty] private string _statusText = string.Empty;

    public ChallengeReportViewModel(
        ChallengeReferenceService references, EntryDetailDto detail,
        Action revoked, Action closed,
        Action<string>? notifySuccess = null, Action<string>? notifyError = null)
    {
        _references = references;
        _detail = detail;
        _revoked = revoked;
        _closed = closed;
        // No-op defaults let SubmitAsync call both callbacks without null checks.
        _notifySuccess = notifySuccess ?? (_ => { });
        _notifyError = notifyError ?? (_ => { });
        // Labels are localized once here, so the list keeps the text produced at construction.
        Categories = ChallengeReportCategories.All
            .Select(id => new ReportCategoryOption(id, Loc.T(ChallengeReportCategories.LabelKey(id))))
            .ToList()
            .AsReadOnly();
    }

    public IReadOnlyList<ReportCategoryOption> Categories { get; }
    public bool ShowForm => !IsSent && !IsUnavailable;
    public bool ShowClose => !ShowForm;
    public bool CanEdit => !IsSending && !IsSent && !IsUnavailable;

    public bool CanSubmit
    {
        get
        {
            // The trimmed length must be 1 to MaxExplanationLength; for example "  ok  " counts as
            // 2, while whitespace-only text counts as 0 and blocks submission.
            if (!CanEdit || SelectedCategory is null) return false;
            var length = Explanation.Trim().Length;
            return length > 0 && length <= MaxExplanationLength;
        }
    }

    public const int MaxExplanationLength = 4000;

    partial void OnSelectedCategoryChanged(string? value) => Edited();
    partial void OnExplanationChanged(string value) => Edited();
    partial void OnIsSendingChanged(bool value) => Refresh();
    partial void OnIsSentChanged(bool value) => Refresh();
    partial void OnIsUnavailableChanged(bool value) => Refresh();

    private void Edited()
    {
        _key = Guid.NewGuid().ToString("D");
        Refresh();
    }

    /// <summary>
    /// The derived properties have no backing fields, so their changes must be raised here;
    /// NotifyCanExecuteChanged makes SubmitCommand read CanSubmit again.
    /// </summary>
    private void Refresh()
    {
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(ShowForm));
        OnPropertyChanged(nameof(ShowClose));
        OnPropertyChanged(nameof(CanSubmit));
        SubmitCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private async Task SubmitAsync()
    {
        var category = SelectedCategory;
        if (category is null) return;
        // Setting IsSending clears CanEdit and so disables the command until the finally block
        // resets it, which blocks a second concurrent send.
        IsSending = true;
        StatusText = Loc.T("challenges.report.sending");
        try
        {
            var outcome = await _references.ReportAsync(_detail, category, Explanation.Trim(), _key);
            if (outcome.Ok)
            {
                IsSent = true;
                StatusText = Loc.T("challenges.report.received");
                _notifySuccess(StatusText);
                return;
            }
            StatusText = outcome.Code switch
            {
                "NOT_AVAILABLE" => Loc.T("challenges.report.unavailable"),
                "RATE_LIMITED" => outcome.RetryAfterSeconds is > 0 and var s
                    ? Loc.T("challenges.report.rateLimited", s)
                    : Loc.T("challenges.report.rateLimitedNoWait"),
                "EMAIL_VERIFICATION_REQUIRED" => Loc.T("challenges.report.verifyEmail"),
                "UNAUTHENTICATED" => Loc.T("challenges.signInRequired"),
                "NETWORK_ERROR" => Loc.T("challenges.detail.connection"),
                _ => Loc.T("challenges.report.failed"),
            };
            if (outcome.Code == "NOT_AVAILABLE")
            {
                // Setting IsUnavailable hides the form and shows Close for good, and _revoked
                // tells the owner the entry can no longer be reported.
                IsUnavailable = true;
                _revoked();
            }
            _notifyError(StatusText);
        }
        finally
        {
            IsSending = false;
        }
    }

    [RelayCommand]
    private void Close() => _closed();
}
