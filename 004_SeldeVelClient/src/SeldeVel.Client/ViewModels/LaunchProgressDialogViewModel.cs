using CommunityToolkit.Mvvm.ComponentModel;

namespace SeldeVel.Client.ViewModels;

/// <summary>
/// Dialog de progresso do lançamento de um programa. A mensagem cita
/// <see cref="DisplayName"/> pelo nome.
/// </summary>
public partial class LaunchProgressDialogViewModel : ObservableObject
{
    public LaunchProgressDialogViewModel(string displayName)
    {
        DisplayName = displayName;
        // The field initializer runs first, so this replaces the preparing text.
        StatusText = SeldeVel.Client.Localization.Loc.T("hub.launchingStatus", displayName);
    }

    public string DisplayName { get; }

    /// <summary>
    /// Changing the phase refreshes the derived properties but not StatusText. Each Set method
    /// assigns both.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLaunching), nameof(ShowConfirm),
        nameof(Title), nameof(Glyph), nameof(ConfirmText))]
    private LaunchProgressPhase _phase;

    [ObservableProperty]
    private string _statusText = SeldeVel.Client.Localization.Loc.T("hub.preparing");

    /// <summary>Progress visível durante o lançamento.</summary>
    public bool IsLaunching => Phase == LaunchProgressPhase.Launching;

    /// <summary>O botão única-ação aparece fora de
    /// <see cref="LaunchProgressPhase.Launching"/>.</summary>
    public bool ShowConfirm => Phase != LaunchProgressPhase.Launching;

    /// <summary>
    /// Launching and any other phase use the launching title.
    /// </summary>
    public string Title => Phase switch
    {
        LaunchProgressPhase.Ready => SeldeVel.Client.Localization.Loc.T("hub.readyTitle", DisplayName),
        LaunchProgressPhase.Failed => SeldeVel.Client.Localization.Loc.T("hub.launchFailed"),
        LaunchProgressPhase.TimedOut => SeldeVel.Client.Localization.Loc.T("hub.stillOpening"),
        _ => SeldeVel.Client.Localization.Loc.T("hub.launchingTitle", DisplayName),
    };

    public string Glyph => Phase switch
    {
        LaunchProgressPhase.Ready => "\uE73E",     // CheckMark
        LaunchProgressPhase.Failed => "\uEA39",    // ErrorBadge
        LaunchProgressPhase.TimedOut => "\uE916",  // Stopwatch
        _ => "\uE768",                             // Play
    };

    /// <summary>
    /// Only Ready gets the ready label. Failed and TimedOut show an acknowledgement instead.
    /// </summary>
    public string ConfirmText =>
        Phase == LaunchProgressPhase.Ready ? SeldeVel.Client.Localization.Loc.T("common.ready") : SeldeVel.Client.Localization.Loc.T("hub.understood");

    /// <summary>Volta ao lançamento com a mensagem dada.</summary>
    public void SetLaunching(string status)
    {
        Phase = LaunchProgressPhase.Launching;
        StatusText = status;
    }

    /// <summary>O programa abriu.</summary>
    public void SetReady()
    {
        Phase = LaunchProgressPhase.Ready;
        // The status names the brand, while the title names DisplayName.
        StatusText = SeldeVel.Client.Localization.Loc.T("hub.readyStatus", SeldeVel.Client.Localization.Loc.T("brand.name"));
    }

    /// <summary>O lançamento falhou; <paramref name="detail"/> vira a mensagem.</summary>
    public void SetFailed(string detail)
    {
        Phase = LaunchProgressPhase.Failed;
        StatusText = detail;
    }

    /// <summary>A espera se esgotou sem confirmação.</summary>
    public void SetTimedOut()
    {
        // A timeout is its own phase, distinct from Failed.
        Phase = LaunchProgressPhase.TimedOut;
        StatusText = SeldeVel.Client.Localization.Loc.T("hub.timedOutStatus", DisplayName);
    }
}
