namespace SeldeVel.Client.ViewModels.Social;

/// <summary>One choice of who may send the pilot friend requests: the stored value and its label.</summary>
public sealed record FriendRequestOption(string Value, string Label);
