/*
 * Wraps a GlobalToolShortcut for binding and passes its Id, Name and Path through as read-only
 * properties that never raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SeldeVel.Client.Services.Launcher;

namespace SeldeVel.Client.ViewModels;

public class GlobalToolItemViewModel : ObservableObject
{
    public GlobalToolShortcut Model { get; }
    public string Id => Model.Id;
    public string Name => Model.Name;
    public string Path => Model.Path;

    public GlobalToolItemViewModel(GlobalToolShortcut model)
    {
        Model = model;
    }
}
