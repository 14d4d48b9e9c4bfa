/*
 * Holds one observable status line for loading, starting with the localized starting message.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SeldeVel.Client.ViewModels;

public partial class LoadingViewModel : ObservableObject
{
    [ObservableProperty]
    private string _statusText = SeldeVel.Client.Localization.Loc.T("loading.starting");
}
