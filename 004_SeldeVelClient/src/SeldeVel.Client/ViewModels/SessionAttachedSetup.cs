/*
 * Wraps a setup attached to a session for a selectable list, deriving title, date, badge and
 * reason text from the entry's Source and the local-only flags. Badge and Reason are read through
 * Loc again on every access, so the language handler only has to raise change notifications for
 * them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SeldeVel.Client.Localization;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Client.ViewModels;

public partial class SessionAttachedSetup : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// When true, a local-only entry can be removed and its reason switches to the local-only note.
    /// </summary>
    private readonly bool _canRemoveLocal;
    public SessionSetupEntry Entry { get; }
    public SessionAttachedSetup(SessionSetupEntry entry, bool isLocalOnly = false, bool canRemoveLocal = false)
    {
        Entry = entry;
        _canRemoveLocal = canRemoveLocal;
        IsLocalOnly = isLocalOnly;
        // Refresca los derivados de texto (Badge/Reason) al cambiar el
        // idioma en caliente; la identidad (Id/Title/Source/WhenLabel) no
        // varía con el idioma.
        Loc.Instance.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Badge));
            OnPropertyChanged(nameof(Reason));
        };
    }
    public bool IsLocalOnly { get; }
    public Guid Id => Entry.Id;
    public string Source => Entry.Source ?? string.Empty;
    public string Title => !string.IsNullOrWhiteSpace(Entry.Label) ? Entry.Label : "Setup";
    /// <summary>
    /// An unset attach time gives an empty label; otherwise the time is converted to local time and
    /// shown as day/month/year hours:minutes.
    /// </summary>
    public string WhenLabel => Entry.AttachedAt == default ? string.Empty : Entry.AttachedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
    public string Badge => Source switch
    {
        "Auto" => Loc.T("setups.badgeAuto"),
        "Match" => Loc.T("setups.badgeMatch"),
        "Library" => Loc.T("setups.library"),
        "Live" => Loc.T("setups.badgeLive"),
        "Estimated" => Loc.T("setups.badgeEstimated"),
        _ => Loc.T("setups.badgeFile")
    };
    public string Reason => _canRemoveLocal && IsLocalOnly
        ? Loc.T("diary.pista.localOnly")
        : Source switch
        {
            "Auto" => Loc.T("setups.reasonAuto"),
            "Match" => Loc.T("setups.reasonMatch"),
            "Library" => Loc.T("setups.reasonLibrary"),
            "Live" => Loc.T("setups.reasonLive"),
            "Estimated" => Loc.T("setups.reasonEstimated"),
            _ => Loc.T("setups.reasonFile")
        };
    /// <summary>
    /// Estimated setups can never be removed, and local-only ones only when _canRemoveLocal was
    /// passed true.
    /// </summary>
    public bool CanRemove => (!IsLocalOnly || _canRemoveLocal) && Source != "Estimated";
    public SetupSnapshot Snapshot => Entry.Snapshot;
}
