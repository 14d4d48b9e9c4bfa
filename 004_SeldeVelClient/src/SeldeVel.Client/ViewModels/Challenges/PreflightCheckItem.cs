/*
 * Holds one preflight check row whose text and state raise change notifications for binding, while
 * its key stays fixed.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SeldeVel.Client.ViewModels.Challenges;

public sealed partial class PreflightCheckItem : ObservableObject
{
    public PreflightCheckItem(string key, string text, PreflightCheckState state = PreflightCheckState.Waiting)
    {
        Key = key;
        // Assigning the backing fields directly skips change notifications during construction.
        _text = text;
        _state = state;
    }

    public string Key { get; }

    [ObservableProperty]
    private string _text;

    [ObservableProperty]
    private PreflightCheckState _state;
}
