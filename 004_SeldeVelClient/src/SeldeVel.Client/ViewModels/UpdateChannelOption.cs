/*
 * Holds an update channel's code and display label, both empty by default.
 */
namespace SeldeVel.Client.ViewModels;

public sealed class UpdateChannelOption
{
    public string Code { get; init; } = "";
    public string Label { get; init; } = "";
}
