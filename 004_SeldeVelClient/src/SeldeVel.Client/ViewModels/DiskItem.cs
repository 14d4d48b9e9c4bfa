/*
 * Wraps a disk name in an observable property, so bindings refresh when it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SeldeVel.Client.ViewModels;

public partial class DiskItem : ObservableObject
{
    [ObservableProperty]
    string _name = string.Empty;

    public DiskItem() { }

    public DiskItem(string name)
    {
        Name = name;
    }
}
